/*
 * Runs a borderless, always-on-top control panel that drives one Overlay window per screen and
 * holds the drawing state those overlays read: tool, mode, effect, ink, width, pressure, the mark
 * list and the selection. Buttons, sliders and keys caught by the application-wide message filter
 * change that state, then call Sync, RefreshUI or RenderAll so the panel and every overlay show
 * it. Edits first snapshot the whole mark list onto bounded undo/redo stacks. Dialogs run through
 * RunDialog, which hides the overlays and sets the modal flag that pauses both timers and all
 * shortcuts. A 40 ms timer repaints overlays under a moving spotlight or lens, and a 15 s timer
 * asks Access.Tick whether the trial has ended, then offers a save and closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ScreenInk
{
    /// <summary>
    /// As an IMessageFilter, it sees key messages in PreFilterMessage before any window of this
    /// application handles them.
    /// </summary>
    internal sealed class Studio : Form, IMessageFilter
    {
        public Tool tool = Tool.pen;
        public Mode mode = Mode.Draw;
        public Effect effect = Effect.Off;
        /// <summary>
        /// Zoom keeps zoom within 1.5–6 in 0.5 steps and spotSize within 25–400 in steps of 25; dim
        /// stays 0–95, width 1–24 and pressure 1–100 through the sliders and Read.
        /// </summary>
        public float zoom = 2.0f;
        public int spotSize = 100;
        public int dim = 63;
        public int width = 5;
        public int pressure = 36;
        /// <summary>
        /// placing means the next click sets the spotlight position; updating mutes slider
        /// callbacks while RefreshUI writes values; sliding makes one slider drag cost a single
        /// undo snapshot; modal pauses timers and shortcuts; expired skips the save prompt on
        /// close.
        /// </summary>
        public bool placing, compact, dirty, updating, sliding, expired, modal;
        public Color ink = colors[2];
        /// <summary>
        /// Fixed spotlight centre in screen coordinates; null means the effect follows the cursor.
        /// </summary>
        public Point? pin = null;
        public List<Mark> items = new List<Mark>();
        public Mark selected = null;
        /// <summary>
        /// Each entry is a full deep copy of the mark list made by Push, so restoring one never
        /// shares marks with the live list.
        /// </summary>
        readonly List<List<Mark>> undo = new List<List<Mark>>();
        readonly List<List<Mark>> redo = new List<List<Mark>>();
        readonly List<Overlay> boards = new List<Overlay>();
        readonly List<Button> tools = new List<Button>(), modes = new List<Button>(), swatches = new List<Button>();
        public Label status;
        Label strength, thickness, amount, dimLabel;
        Button spot, lens, pinBtn, compactBtn, edit;
        TrackBar thick, opacity, shade;
        /// <summary>
        /// Six distinct letters whose positions map to the actions in labels and to the cases in
        /// PreFilterMessage.
        /// </summary>
        string letters = "PMBDCF";
        Timer tick = new Timer { Interval = 40 };
        /// <summary>
        /// Starts far outside any screen, so the first tick differs from it and no overlay contains
        /// it.
        /// </summary>
        Point previous = new Point(-99999, -99999);
        static readonly Color[] colors =
        {
            Color.Black, Color.White,
            Color.FromArgb(255, 59, 48), Color.Orange, Color.Gold,
            Color.MediumSeaGreen, Color.DodgerBlue, Color.MediumPurple
        };
        readonly Color bg = Color.FromArgb(24, 28, 40), surface = Color.FromArgb(43, 48, 64), mint = Color.FromArgb(121, 242, 204);
        readonly string[] labels = { "Spotlight", "Lens", "Compact", "Draw", "Clear", "Pin / follow" };

        public Studio()
        {
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            BackColor = bg;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 14, GraphicsUnit.Pixel);
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(312, 592);
            // 334 is the 312-pixel width plus a 22-pixel margin; with a working area ending at x
            // 1920 the panel spans 1586 to 1898.
            Rectangle usable = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(usable.Right - 334, usable.Top + 16);
            Text = "ScreenInk";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Text += " Trial";
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\ScreenInk\\Settings"))
            {
                letters = (string)k.GetValue("keys", letters);
                // A stored value of the wrong length or with a repeated letter reverts to the
                // defaults, so every action keeps its own key.
                if (letters.Length != 6 || letters.Distinct().Count() != 6) letters = "PMBDCF";
                // Read clamps each stored number, so a stored spot of 500 loads as 400.
                spotSize = Read(k, "spot", 100, 25, 400);
                dim = Read(k, "dim", 63, 0, 95);
                pressure = Read(k, "pressure", 36, 1, 100);
            }

            PictureBox logo = new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(12, 11, 32, 32) };
            Controls.Add(logo);
            Label title = LabelAt(Text, 50, 9, 136, 35);
            title.Font = new Font("Segoe UI", 16, FontStyle.Bold, GraphicsUnit.Pixel);
            title.MouseDown += DragTitle; logo.MouseDown += DragTitle; MouseDown += DragTitle;
            Btn("Keys", 186, 10, 48, 32, Shortcuts);
            compactBtn = Btn("−", 238, 10, 29, 32, Compact);
            Btn("×", 271, 10, 29, 32, Close);
            // Each iteration captures its own m, so every button keeps its mode; the list index
            // equals (int)Mode, which RefreshUI relies on.
            for (int i = 0; i < 3; i++) { Mode m = (Mode)i; modes.Add(Btn(m.ToString(), 12 + 97 * i, 52, 94, 35, () => Change(m))); }
            spot = Btn("Spotlight", 12, 98, 85, 34, () => EffectMode(Effect.Spotlight));
            lens = Btn("Lens", 101, 98, 60, 34, () => EffectMode(Effect.Lens));
            Btn("−", 165, 98, 35, 34, () => Zoom(-1));
            amount = LabelAt("", 202, 98, 58, 34);
            Btn("+", 264, 98, 36, 34, () => Zoom(1));
            dimLabel = LabelAt("", 12, 137, 78, 30);
            shade = Slider(90, 137, 112, 0, 95, v => { dim = v; RefreshUI(); RenderAll(); });
            pinBtn = Btn("Pin", 207, 136, 55, 32, PinAction);
            // Restores the three effect defaults without touching the current effect or pin.
            Btn("↺", 266, 136, 34, 32, () => { spotSize = 100; dim = 63; zoom = 2; RefreshUI(); RenderAll(); });

            string[] icons = { "Pen", "Highlight", "Arrow", "Box", "Oval", "Text", "Image", "Move", "Erase" };
            for (int i = 0; i < icons.Length; i++)
            {
                Tool t = (Tool)i;
                // Five buttons per row, 58 px apart, rows 43 px apart: i = 7 gives column 2, row
                // 1, so x 128 and y 222. Picking a tool also switches to Draw, which clears the
                // selection.
                Button b = Btn(icons[i], 12 + i % 5 * 58, 179 + i / 5 * 43, 55, 39, () => { tool = t; Change(Mode.Draw); });
                b.Font = new Font("Segoe UI", i == 1 ? 10 : 12, GraphicsUnit.Pixel);
                tools.Add(b);
            }
            Btn("Delete", 244, 222, 55, 39, () => Remove(selected));
            for (int i = 0; i < colors.Length; i++)
            {
                Color c = colors[i];
                Button b = Btn("", 13 + 36 * i, 275, 28, 28, () =>
                {
                    ink = c;
                    // Recolouring a selected mark takes an undo snapshot first; image marks keep
                    // their colour.
                    if (selected != null && selected.tool != Tool.image) { Record(); selected.color = c; RenderAll(); }
                    RefreshUI();
                });
                b.BackColor = c; swatches.Add(b);
            }
            thickness = LabelAt("", 12, 315, 103, 31);
            strength = LabelAt("", 12, 349, 103, 31);
            thick = Slider(117, 315, 180, 1, 24, v => StyleValue(v, false));
            opacity = Slider(117, 349, 180, 1, 100, v => StyleValue(v, true));
            Btn("Undo", 12, 391, 69, 35, () => History(undo, redo));
            Btn("Redo", 85, 391, 69, 35, () => History(redo, undo));
            Btn("Copy", 158, 391, 69, 35, Duplicate);
            Btn("Clear", 231, 391, 69, 35, ClearMarks);
            Btn("Open", 12, 433, 89, 35, OpenSession);
            Btn("Save session", 105, 433, 107, 35, () => SaveSession());
            edit = Btn("Edit text", 216, 433, 84, 35, EditText);
            Button save = Btn("Save screenshot", 12, 475, 288, 38, Screenshot);
            save.BackColor = mint; save.ForeColor = bg;
            status = LabelAt("", 10, 517, 292, 33);
            status.ForeColor = mint;
            LabelAt("Esc  Interact    ·    Space  Hide / show", 8, 549, 296, 29).ForeColor = Color.LightGray;

            Application.AddMessageFilter(this);
            SystemEvents.DisplaySettingsChanged += DisplayChanged;
            // Only overlays containing the current or previous point are repainted, so an effect
            // leaving a screen is also erased from it. The spotlight skips unchanged points; the
            // lens repaints on every tick.
            tick.Tick += delegate
            {
                if (effect == Effect.Off || modal) return;
                Point p = pin ?? Cursor.Position;
                if (effect == Effect.Spotlight && p == previous) return;
                foreach (Overlay b in boards)
                    if (b.Bounds.Contains(p) || b.Bounds.Contains(previous)) b.Render();
                previous = p;
            };
            // Overlays are created only after the panel is shown, then the timer starts.
            Shown += delegate { Rebuild(); tick.Start(); };
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // Before expiry an unsaved session can cancel the close; after expiry the monitor
                // handler has already offered a save.
                if (!expired && !ConfirmSave()) { e.Cancel = true; return; }
                tick.Stop();
                SystemEvents.DisplaySettingsChanged -= DisplayChanged;
                Application.RemoveMessageFilter(this);
                // Only the shortcut letters, dim, spot size and pressure persist; zoom, width and
                // ink start from their defaults each run.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\ScreenInk\\Settings"))
                {
                    k.SetValue("keys", letters);
                    k.SetValue("dim", dim); k.SetValue("spot", spotSize); k.SetValue("pressure", pressure);
                }
                foreach (Overlay b in boards) b.Dispose();
            };
            Timer monitor = new Timer { Interval = 15000 };
            // The checks repeat after the await because the panel may have been disposed or a
            // dialog opened while Access.Tick ran.
            monitor.Tick += async delegate
            {
                if (modal || expired) return;
                string reason = await Access.Tick();
                if (IsDisposed || reason == "" || modal || expired) return;
                monitor.Stop();
                expired = true;
                Change(Mode.Interact);
                MessageBox.Show(this, reason + " Save your annotations before closing.", "ScreenInk");
                // Keeps offering a save until one succeeds or the user agrees to discard; nothing
                // is asked when no unsaved marks exist.
                while (dirty && items.Count > 0 && !SaveSession())
                    if (MessageBox.Show(this, "Discard unsaved marks?", "ScreenInk Trial", MessageBoxButtons.YesNo) == DialogResult.Yes) break;
                Access.Offer(reason);
                Close();
            };
            monitor.Start();
            RefreshUI();
        }
        /// <summary>
        /// Convert.ToInt32 accepts the stored value as a number or string, then the result is
        /// clamped to min..max.
        /// </summary>
        static int Read(RegistryKey k, string name, int value, int min, int max) { return Math.Min(max, Math.Max(min, Convert.ToInt32(k.GetValue(name, value)))); }
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION after releasing capture lets Windows move the
        /// borderless panel as if its caption were dragged.
        /// </summary>
        void DragTitle(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); } }
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        /// <summary>
        /// Screenshot calls DwmFlush after hiding the panel so composition catches up before the
        /// screen is copied.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")] static extern int DwmFlush();
        /// <summary>
        /// Buttons under 60 px wide and the two longer labels get a 12-pixel font to fit; clicks
        /// run the given action.
        /// </summary>
        Button Btn(string text, int x, int y, int w, int h, Action action) { Button b = new Button { Text = text, Bounds = new Rectangle(x, y, w, h), BackColor = surface, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, TabStop = false, Cursor = Cursors.Hand }; if (w < 60 || text == "Spotlight" || text == "Save session") b.Font = new Font("Segoe UI", 12, GraphicsUnit.Pixel); b.FlatAppearance.BorderSize = 0; b.Click += (s, e) => action(); Controls.Add(b); return b; }
        Label LabelAt(string text, int x, int y, int w, int h) { Label l = new Label { Text = text, Bounds = new Rectangle(x, y, w, h), TextAlign = ContentAlignment.MiddleCenter }; Controls.Add(l); return l; }
        /// <summary>
        /// ValueChanged is ignored while updating, so values RefreshUI writes never reach
        /// StyleValue or Record; releasing the mouse or key ends the sliding group.
        /// </summary>
        TrackBar Slider(int x, int y, int w, int min, int max, Action<int> changed) { TrackBar t = new TrackBar { AutoSize = false, Minimum = min, Maximum = max, Bounds = new Rectangle(x, y, w, 31), TickStyle = TickStyle.None, TabStop = false }; t.ValueChanged += (s, e) => { if (!updating) changed(t.Value); }; t.MouseUp += (s, e) => { sliding = false; }; t.KeyUp += (s, e) => { sliding = false; }; Controls.Add(t); return t; }
        /// <summary>
        /// Width always follows its slider; the default pressure changes only with nothing
        /// selected. With a selection, the first change of a drag records one snapshot, so dragging
        /// width from 5 to 12 is undone in one step.
        /// </summary>
        void StyleValue(int value, bool isPressure) { if (isPressure && selected == null) pressure = value; if (!isPressure) width = value; if (selected != null) { if (!sliding) { Record(); sliding = true; } if (isPressure) selected.opacity = value; else selected.width = value; RenderAll(); } RefreshUI(); }
        void SetButton(Button b, bool on) { b.BackColor = on ? mint : surface; b.ForeColor = on ? bg : Color.White; }
        /// <summary>
        /// Rewrites every control from the fields; updating stays set throughout so the sliders'
        /// handlers ignore these changes.
        /// </summary>
        void RefreshUI()
        {
            updating = true;
            for (int i = 0; i < modes.Count; i++) SetButton(modes[i], i == (int)mode);
            for (int i = 0; i < tools.Count; i++) SetButton(tools[i], i == (int)tool);
            foreach (Button b in swatches) { b.FlatAppearance.BorderSize = b.BackColor.ToArgb() == ink.ToArgb() ? 3 : 0; b.FlatAppearance.BorderColor = mint; }
            SetButton(spot, effect == Effect.Spotlight); SetButton(lens, effect == Effect.Lens);
            // Shows the spot size as a percentage with Spotlight on, otherwise the zoom, e.g. 2
            // shows as "2.0×".
            amount.Text = effect == Effect.Spotlight ? spotSize + "%" : zoom.ToString("0.0") + "×";
            dimLabel.Text = "Dim " + dim + "%"; shade.Value = dim; shade.Enabled = effect == Effect.Spotlight;
            pinBtn.Text = placing ? "Stop" : pin == null ? "Pin" : "Free";
            thick.Value = width; thick.Enabled = selected == null || selected.tool != Tool.image; thickness.Text = (selected != null && selected.tool == Tool.text ? "Size " : "Width ") + width;
            // The slider shows the selected mark's opacity only for a marker selection, otherwise
            // the default pressure, and is enabled only when the selected mark or, with none, the
            // active tool is a marker.
            opacity.Value = selected != null && selected.tool == Tool.marker ? selected.opacity : pressure; opacity.Enabled = (selected == null ? tool : selected.tool) == Tool.marker;
            strength.Text = "Pressure " + opacity.Value + "%";
            edit.Enabled = selected != null && selected.tool == Tool.text;
            // The first matching condition wins: placing, then pin, then selection, then mode.
            status.Text = placing ? "Click to position Spotlight" : pin != null ? "Spotlight pinned · Free to follow" : selected != null ? "Drag to move · Ctrl+D to duplicate" : mode == Mode.Interact ? "Clicks pass through to your desktop" : mode == Mode.Hide ? "Marks hidden" : "Draw on any screen";
            updating = false;
        }
        /// <summary>
        /// The event can be raised off the UI thread; BeginInvoke runs Rebuild on the panel's
        /// thread.
        /// </summary>
        void DisplayChanged(object sender, EventArgs e) { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(Rebuild)); }
        /// <summary>
        /// Replaces every overlay with a new one per current screen, passing its index and bounds,
        /// and resets effect, placing and pin since old coordinates may no longer match.
        /// </summary>
        void Rebuild()
        {
            foreach (Overlay b in boards) b.Dispose();
            boards.Clear(); effect = Effect.Off; placing = false; pin = null;
            Screen[] screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++) { Overlay b = new Overlay(this, i, screens[i].Bounds); boards.Add(b); b.Show(); }
            // Probe point (40, 22) lies in the title bar; if no working area contains it, the
            // panel jumps to the primary screen.
            if (!screens.Any(s => s.WorkingArea.Contains(new Point(Left + 40, Top + 22)))) Location = Screen.PrimaryScreen.WorkingArea.Location;
            Sync(); BringToFront(); Activate();
        }
        public void Sync() { foreach (Overlay b in boards) b.Sync(); RefreshUI(); BringToFront(); }
        void RenderAll() { foreach (Overlay b in boards) b.Render(); }
        /// <summary>
        /// Compact height 94 keeps the title row and mode buttons; Top is clamped so the panel
        /// stays on screen, e.g. a bottom at 1040 and Top 600 becomes 448 when expanding to 592.
        /// </summary>
        void Compact() { compact = !compact; ClientSize = new Size(312, compact ? 94 : 592); compactBtn.Text = compact ? "+" : "−"; Rectangle screen = Screen.FromControl(this).WorkingArea; Top = Math.Max(screen.Top, Math.Min(Top, screen.Bottom - Height)); }
        /// <summary>
        /// Any mode change drops placing and the selection; Hide also switches off effects and the
        /// pin.
        /// </summary>
        void Change(Mode next) { mode = next; placing = false; selected = null; if (mode == Mode.Hide) { effect = Effect.Off; pin = null; } Sync(); }
        /// <summary>
        /// Pressing the active effect again turns it off. After Sync, Lens is rolled back if any
        /// overlay has excluded false, and the status explains why.
        /// </summary>
        public void EffectMode(Effect e) { effect = effect == e ? Effect.Off : e; placing = false; pin = null; if (effect != Effect.Off && mode == Mode.Hide) mode = Mode.Interact; Sync(); if (effect == Effect.Lens && boards.Any(b => !b.excluded)) { effect = Effect.Off; Sync(); status.Text = "Lens requires Windows 10 2004 or newer."; } }
        /// <summary>
        /// Spotlight steps size by 25 (100 to 125); otherwise zoom steps by 0.5 (2.0 to 2.5).
        /// </summary>
        public void Zoom(int delta) { if (effect == Effect.Spotlight) spotSize = Math.Min(400, Math.Max(25, spotSize + 25 * delta)); else zoom = Math.Min(6, Math.Max(1.5f, zoom + 0.5f * delta)); RefreshUI(); RenderAll(); }
        /// <summary>
        /// Turns Spotlight on when needed, which also clears the pin; a set pin is freed, otherwise
        /// click-to-place mode toggles.
        /// </summary>
        void PinAction() { if (effect != Effect.Spotlight) EffectMode(Effect.Spotlight); if (pin != null) pin = null; else placing = !placing; Sync(); }
        /// <summary>
        /// Adopting the mark's colour and width lets the sliders and swatches show it; image marks
        /// leave ink and width unchanged.
        /// </summary>
        public void SelectMark(Mark m) { selected = m; sliding = false; if (m != null && m.tool != Tool.image) { ink = m.color; width = m.width; } RefreshUI(); RenderAll(); }
        /// <summary>
        /// Copies every mark; beyond 80 snapshots the oldest is dropped.
        /// </summary>
        static void Push(List<List<Mark>> stack, List<Mark> list) { stack.Add(list.Select(m => m.Copy()).ToList()); if (stack.Count > 80) stack.RemoveAt(0); }
        /// <summary>
        /// A new edit invalidates the redo stack and marks the session unsaved.
        /// </summary>
        public void Record() { Push(undo, items); redo.Clear(); dirty = true; }
        /// <summary>
        /// Each overlay finishes its current work before the list is snapshotted or replaced;
        /// resetting sliding makes the next slider drag record again.
        /// </summary>
        void Finish() { foreach (Overlay b in boards) b.Finish(); sliding = false; }
        /// <summary>
        /// The live list goes onto the opposite stack and the popped snapshot becomes the live
        /// list; the selection is cleared since it pointed into the old list.
        /// </summary>
        void History(List<List<Mark>> from, List<List<Mark>> to) { if (from.Count == 0) return; Finish(); Push(to, items); items = from.Last(); from.RemoveAt(from.Count - 1); dirty = true; SelectMark(null); }
        public void Remove(Mark m) { if (m == null) return; Finish(); Record(); items.Remove(m); SelectMark(null); }
        void ClearMarks() { if (items.Count == 0) return; Finish(); Record(); items.Clear(); SelectMark(null); }
        void Duplicate() { if (selected == null) return; Finish(); Record(); Mark copy = selected.Copy(); copy.Offset(20, 20); items.Add(copy); SelectMark(copy); }
        /// <summary>
        /// Overlays are hidden and modal set while the dialog runs; exceptions show as a message
        /// box, and the finally block always restores overlays and state.
        /// </summary>
        void RunDialog(Action run) { modal = true; foreach (Overlay b in boards) b.Hide(); try { run(); } catch (Exception e) { MessageBox.Show(this, e.Message, "ScreenInk"); } finally { modal = false; foreach (Overlay b in boards) b.Show(); Sync(); } }
        /// <summary>
        /// Returns null when the dialog is closed without Apply.
        /// </summary>
        public string AskText(string value) { string answer = null; RunDialog(() => { using (Form d = new Form { Text = "ScreenInk • Text", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(346, 102), TopMost = true, FormBorderStyle = FormBorderStyle.FixedDialog }) { TextBox b = new TextBox { Text = value, Bounds = new Rectangle(12, 14, 320, 28), Font = Font }; Button ok = new Button { Text = "Apply", Bounds = new Rectangle(232, 55, 100, 33), DialogResult = DialogResult.OK }; d.Controls.AddRange(new Control[] { b, ok }); d.AcceptButton = ok; if (d.ShowDialog(this) == DialogResult.OK) answer = b.Text; } }); return answer; }
        /// <summary>
        /// Blank or unchanged text takes no snapshot and changes nothing.
        /// </summary>
        public void EditText() { Mark m = selected; if (m == null || m.tool != Tool.text) return; string t = AskText(m.text); if (!String.IsNullOrWhiteSpace(t) && t != m.text) { Record(); m.text = t; RenderAll(); } }
        /// <summary>
        /// Copying into a new Bitmap lets the loaded file be released when original is disposed.
        /// </summary>
        public Image GetImage() { Image answer = null; RunDialog(() => { using (OpenFileDialog d = new OpenFileDialog { Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" }) if (d.ShowDialog(this) == DialogResult.OK) using (Image original = Image.FromFile(d.FileName)) answer = new Bitmap(original); }); return answer; }
        /// <summary>
        /// Returns true only after a file was chosen and written; only then is the session marked
        /// clean.
        /// </summary>
        bool SaveSession() { bool ok = false; RunDialog(() => { using (SaveFileDialog d = new SaveFileDialog { Filter = "ScreenInk session|*.screenink", FileName = "Annotations.screenink" }) if (d.ShowDialog(this) == DialogResult.OK) { Session.Save(d.FileName, items); dirty = false; ok = true; } }); return ok; }
        /// <summary>
        /// True when nothing would be lost, on No, or on Yes with a successful save; Cancel or an
        /// aborted save returns false.
        /// </summary>
        bool ConfirmSave() { if (!dirty || items.Count == 0) return true; DialogResult answer = MessageBox.Show(this, "Save changes to this session?", "ScreenInk", MessageBoxButtons.YesNoCancel); return answer == DialogResult.No || (answer == DialogResult.Yes && SaveSession()); }
        /// <summary>
        /// Recording first lets an opened session be undone back to the previous marks.
        /// </summary>
        void OpenSession() { if (!ConfirmSave()) return; RunDialog(() => { using (OpenFileDialog d = new OpenFileDialog { Filter = "ScreenInk session|*.screenink" }) if (d.ShowDialog(this) == DialogResult.OK) { List<Mark> loaded = Session.Load(d.FileName, boards.Count); Record(); items = loaded; dirty = false; selected = null; mode = Mode.Draw; } }); }
        /// <summary>
        /// Captures the screen holding the panel using the overlay with identical bounds; RunDialog
        /// hides the overlays and Opacity 0 hides the panel, so the desktop is copied and the marks
        /// and effect are painted over it.
        /// </summary>
        void Screenshot()
        {
            Rectangle area = Screen.FromControl(this).Bounds;
            Overlay board = boards.FirstOrDefault(b => b.Bounds == area);
            if (board == null) return;
            RunDialog(() =>
            {
                using (Bitmap image = new Bitmap(area.Width, area.Height))
                {
                    try
                    {
                        Opacity = 0; DwmFlush();
                        using (Graphics g = Graphics.FromImage(image)) { g.CopyFromScreen(area.Location, Point.Empty, area.Size); board.PaintMarks(g, false); board.PaintFocus(g); }
                    }
                    finally { Opacity = 1; }
                    using (SaveFileDialog d = new SaveFileDialog { Filter = "PNG image|*.png", FileName = "ScreenInk.png" }) if (d.ShowDialog(this) == DialogResult.OK) image.Save(d.FileName, System.Drawing.Imaging.ImageFormat.Png);
                }
            });
        }
        /// <summary>
        /// Each combo picks one letter; Save rejects duplicates and keeps the dialog open, and the
        /// letters reach the registry only when the panel closes.
        /// </summary>
        void Shortcuts() { RunDialog(() => { using (Form f = new Form { Text = "ScreenInk • Shortcuts", TopMost = true, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(280, 310), FormBorderStyle = FormBorderStyle.FixedDialog }) { ComboBox[] boxes = new ComboBox[6]; for (int i = 0; i < 6; i++) { f.Controls.Add(new Label { Text = labels[i], Bounds = new Rectangle(20, 18 + i * 40, 150, 28) }); ComboBox c = new ComboBox { Bounds = new Rectangle(181, 15 + i * 40, 75, 28), DropDownStyle = ComboBoxStyle.DropDownList }; foreach (char item in "ABCDEFGHIJKLMNOPQRSTUVWXYZ") c.Items.Add(item); c.SelectedItem = letters[i]; boxes[i] = c; f.Controls.Add(c); } Button save = new Button { Text = "Save", Bounds = new Rectangle(165, 264, 90, 32) }; save.Click += (s2, e2) => { string chosen = new string(boxes.Select(b => (char)b.SelectedItem).ToArray()); if (chosen.Distinct().Count() != 6) { MessageBox.Show(f, "Use a different letter for each action."); return; } letters = chosen; f.Close(); }; f.Controls.Add(save); f.ShowDialog(this); } }); }
        /// <summary>
        /// 0x100 and 0x104 are WM_KEYDOWN and WM_SYSKEYDOWN; returning true consumes the key, false
        /// lets it through.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (modal || (m.Msg != 0x100 && m.Msg != 0x104)) return false;
            Keys key = (Keys)(int)(long)m.WParam;
            if ((ModifierKeys & Keys.Control) != 0)
            {
                switch (key)
                {
                    // Ctrl+S saves a screenshot and Ctrl+Shift+S a session; Ctrl+Shift+Z redoes
                    // like Ctrl+Y.
                    case Keys.S: if ((ModifierKeys & Keys.Shift) != 0) SaveSession(); else Screenshot(); break;
                    case Keys.O: OpenSession(); break; case Keys.Z: if ((ModifierKeys & Keys.Shift) != 0) History(redo, undo); else History(undo, redo); break;
                    case Keys.Y: History(redo, undo); break; case Keys.D: Duplicate(); break;
                    case Keys.Q: Close(); break; default: return false;
                }
                return true;
            }
            // Other Alt combinations pass through untouched.
            if ((ModifierKeys & Keys.Alt) != 0) return false;
            if (key == Keys.Escape) { effect = Effect.Off; pin = null; Change(Mode.Interact); return true; }
            // Deletes the selection, or else the mark under the cursor on the overlay beneath it.
            if (key == Keys.Delete || key == Keys.Back) { Overlay focus = boards.FirstOrDefault(b => b.Bounds.Contains(Cursor.Position)); Mark target = selected ?? (focus == null ? null : focus.Hit(focus.PointToClient(Cursor.Position))); Remove(target); return true; }
            // Bit 30 of lParam is set on auto-repeat, so holding a key below fires its action
            // once.
            if ((m.LParam.ToInt64() & 0x40000000L) != 0) return false;
            if (key == Keys.Space) { Change(mode == Mode.Hide ? Mode.Draw : Mode.Hide); return true; }
            // Keys.A–Z share codes with 'A'–'Z', so a letter key maps straight to its position in
            // letters.
            switch (letters.IndexOf((char)key))
            {
                case 0: EffectMode(Effect.Spotlight); break;
                case 1: EffectMode(Effect.Lens); break;
                case 2: Compact(); break;
                case 3: Change(Mode.Draw); break;
                case 4: ClearMarks(); break;
                // Pins the spotlight at the current cursor position, or frees an existing pin.
                case 5: if (effect != Effect.Spotlight) EffectMode(Effect.Spotlight); placing = false; pin = pin == null ? Cursor.Position : (Point?)null; Sync(); break;
                default: return false;
            }
            return true;
        }
    }
}
