/*
 * One test per job of ScreenInk. Each test shows a new Studio itself, as Program.Main does once
 * Access.Begin lets it, and drives it the way a user does: the panel's buttons by their text, the
 * overlay's mouse handlers, key messages through PreFilterMessage, and open dialogs answered from
 * a timer that finds the form, fills it and presses its button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ScreenInk.Tests;

/// <summary>
/// Each test gets its own instance, so the constructor and Dispose run around every test: the
/// constructor clears saved settings and opens a fresh studio, and Dispose releases any held
/// modifier keys and closes whatever studio the test left in app.
/// </summary>
public sealed class StudioTests:IDisposable
{
    /// <summary>
    /// These flags reach the private and internal members of Studio, Overlay, Access and the
    /// Windows Forms driver, both instance and static.
    /// </summary>
    const BindingFlags Hidden=BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static;
    static readonly string Folder=Path.Combine(Path.GetTempPath(),"screenink-tests");
    Studio app;
    /// <summary>
    /// Single throws unless exactly one undisposed Overlay is open, so the tests assume one live
    /// overlay.
    /// </summary>
    Overlay board=>Application.OpenForms.OfType<Overlay>().Single(b=>!b.IsDisposed);

    /// <summary>
    /// Deleting the settings key, without throwing if it is absent, makes every test start from
    /// default settings.
    /// </summary>
    public StudioTests(){Registry.CurrentUser.DeleteSubKeyTree(@"Software\ScreenInk\Settings",false);Directory.CreateDirectory(Folder);app=Open();}
    /// <summary>
    /// Keys.None resets the held modifier bytes that a test may have set. The studio is marked
    /// clean before it is closed.
    /// </summary>
    public void Dispose(){Hold(Keys.None);if(!app.IsDisposed){app.dirty=false;app.Close();}Application.DoEvents();}
    /// <summary>
    /// DoEvents lets the messages queued by Show run before the test starts driving the studio.
    /// </summary>
    static Studio Open(){var s=new Studio();s.Show();Application.DoEvents();return s;}

    /// <summary>
    /// Walks the control tree depth first, yielding each child before its own children, so dialogs
    /// can be searched at any nesting depth.
    /// </summary>
    static IEnumerable<Control> All(Control c)=>c.Controls.Cast<Control>().SelectMany(x=>new[]{x}.Concat(All(x)));
    /// <summary>
    /// Clicks the n-th panel button with this text; the second "−" steps zoom or spot size.
    /// </summary>
    void Press(string text,int n=0)=>app.Controls.OfType<Button>().Where(b=>b.Text==text).ElementAt(n).PerformClick();
    /// <summary>
    /// Colour swatches are the panel buttons with empty text, told apart by BackColor; Single
    /// throws if no swatch or more than one has that colour.
    /// </summary>
    void Swatch(Color c)=>app.Controls.OfType<Button>().Single(b=>b.Text==""&&b.BackColor==c).PerformClick();
    /// <summary>
    /// The panel's sliders in order: dim, width, pressure.
    /// </summary>
    TrackBar Slider(int n)=>app.Controls.OfType<TrackBar>().ElementAt(n);
    /// <summary>
    /// 0x100 is WM_KEYDOWN with the key code as wParam and no window handle; the result is whether
    /// the studio's message filter consumed the key.
    /// </summary>
    bool Key(Keys key){var m=Message.Create(IntPtr.Zero,0x100,(IntPtr)(int)key,IntPtr.Zero);return app.PreFilterMessage(ref m);}
    /// <summary>
    /// Calls the overlay's protected OnMouseDown, OnMouseMove, OnMouseUp or OnMouseWheel by
    /// reflection. Only "Wheel" gets a delta, 120, which is one notch up.
    /// </summary>
    void Mouse(string what,int x,int y,int clicks=1)=>typeof(Overlay).GetMethod("OnMouse"+what,Hidden).Invoke(board,new object[]{new MouseEventArgs(MouseButtons.Left,clicks,x,y,what=="Wheel"?120:0)});
    /// <summary>
    /// The midpoint move gives a freehand stroke a third point: a drag from (100,100) to (200,150)
    /// records (100,100), (150,125) and (200,150).
    /// </summary>
    void Drag(int x,int y,int x2,int y2){Mouse("Down",x,y);Mouse("Move",(x+x2)/2,(y+y2)/2);Mouse("Up",x2,y2);}
    /// <summary>
    /// Returns the last mark in the list, so the caller relies on the drag having added one.
    /// </summary>
    Mark Draw(string tool,int x,int y,int x2,int y2){Press(tool);Drag(x,y,x2,y2);return app.items.Last();}
    /// <summary>
    /// Holds modifier keys as the X11 keyboard state that Control.ModifierKeys reads under Mono.
    /// </summary>
    static void Hold(Keys keys)
    {
        // Reaches Mono's static XplatUI driver and, through it, the keyboard object whose state
        // table the modifier queries read.
        var driver=typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI").GetField("driver",Hidden).GetValue(null);
        var keyboard=driver.GetType().GetField("Keyboard",Hidden).GetValue(driver);
        // The table is indexed by virtual key code: 0x10, 0x11 and 0x12 are the values of
        // Keys.ShiftKey, Keys.ControlKey and Keys.Menu.
        var state=(byte[])keyboard.GetType().GetField("key_state_table",Hidden).GetValue(keyboard);
        // A byte with the high bit 0x80 set reads as pressed, and 0 reads as released, so each
        // call sets all three modifiers at once.
        state[0x10]=(byte)((keys&Keys.Shift)!=0?0x80:0);state[0x11]=(byte)((keys&Keys.Control)!=0?0x80:0);state[0x12]=(byte)((keys&Keys.Alt)!=0?0x80:0);
    }
    /// <summary>
    /// Answers the next open form with this title once it shows.
    /// </summary>
    internal static void Answer(string title,Action<Form> act)
    {
        // The timer is created before the code that opens the dialog runs. It ticks inside the
        // dialog's modal message loop, every 50 ms.
        var timer=new Timer{Interval=50};
        // Only a visible modal form whose title matches counts. The timer is stopped and disposed
        // before act runs, so a dialog is answered once even if act opens another modal form.
        timer.Tick+=delegate{var f=Application.OpenForms.Cast<Form>().LastOrDefault(x=>x.Text==title&&x.Visible&&x.Modal);if(f==null)return;timer.Stop();timer.Dispose();act(f);};
        timer.Start();
    }
    internal static void Click(Form f,string text)=>All(f).OfType<Button>().First(b=>b.Text==text).PerformClick();
    static void Type(string title,string text)=>Answer(title,f=>{All(f).OfType<TextBox>().Single().Text=text;Click(f,"Apply");});
    /// <summary>
    /// In the file dialog the path goes into the first editable (DropDown style) combo box. The
    /// button is "Open" only for a dialog titled "Open" and "Save" otherwise.
    /// </summary>
    static void File(string title,string path)=>Answer(title,f=>{All(f).OfType<ComboBox>().First(c=>c.DropDownStyle==ComboBoxStyle.DropDown).Text=path;Click(f,title=="Open"?"Open":"Save");});
    /// <summary>
    /// A leftover file from an earlier run is deleted first, so existence checks and dialog answers
    /// start clean.
    /// </summary>
    static string Temp(string name){var p=Path.Combine(Folder,name);System.IO.File.Delete(p);return p;}

    /// <summary>
    /// Runs Access.Begin and answers its dialog: Close on the trial offer, OK on the days left.
    /// </summary>
    static (bool,string) Begin()
    {
        string said=null;
        // A trial form with a label gives its text and is closed; a plain message box has no
        // Label, so its text is read from Mono's private msgbox_text field and it is closed with
        // OK.
        Answer("ScreenInk Trial",f=>{var label=All(f).OfType<Label>().FirstOrDefault();said=label?.Text??(string)f.GetType().GetField("msgbox_text",Hidden).GetValue(f);Click(f,label==null?"OK":"Close");});
        return (Access.Begin(),said);
    }
    /// <summary>
    /// Stores a grant in the lease cache as a valid answer would, checked at last and ending at end.
    /// </summary>
    static void Grant(long last,long end)=>typeof(Access).GetMethod("Save",Hidden).Invoke(null,new object[]{"-|"+last+"|"+end});
    /// <summary>
    /// Starts the licensing stand-in with the certificate that stubs/start made and trusts.
    /// </summary>
    static Process Serve()
    {
        // The repository root sits two directories above the test assembly's folder. The state
        // folder comes from XDG_STATE_HOME, or from ~/.local/state when that variable is empty.
        string root=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(StudioTests).Assembly.Location),"..","..")),home=Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        string state=Path.Combine(string.IsNullOrEmpty(home)?Path.Combine(Environment.GetEnvironmentVariable("HOME"),".local","state"):home,"screenink-stubs");
        var server=Process.Start(new ProcessStartInfo("python3",$"\"{root}/stubs/licensing.py\" \"{state}/licensing.crt\" \"{state}/licensing.key\""){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true});
        // Blocks until the server prints a line containing "listening", so Begin is never called
        // before the port is open.
        while(!server.StandardOutput.ReadLine().Contains("listening")){}
        return server;
    }

    [Fact]
    public void LicenceGateRefusesAndFallsBackToTheCache()
    {
        const string ended="Your seven-day trial has ended. Your saved work is unchanged.";
        long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using(var server=Serve())
        {
            // While the server answers, it refuses, and Begin returns false with the ended-trial
            // text.
            Assert.Equal((false,ended),Begin());
            // A refusal blanks a cached grant, so it no longer opens the studio offline.
            Grant(now-60,now+3600);Assert.Equal((false,ended),Begin());
            // After the kill every later Begin runs offline and can only use the cached grant.
            server.Kill();server.WaitForExit();
        }
        // With no grant cached, the offline check fails, and the message starts with the
        // verification error.
        var (open,said)=Begin();Assert.False(open);Assert.StartsWith("Could not verify access (",said);
        // A grant that ends 3600 seconds from now is reported as 1 day left.
        Grant(now-60,now+3600);Assert.Equal((true,"1 day(s) left. No automatic charge. Save your sessions before expiry."),Begin());
        // A grant that ended 60 seconds ago is refused offline just as a missing one is.
        Grant(now-7200,now-60);(open,said)=Begin();Assert.False(open);Assert.StartsWith("Could not verify access (",said);
    }

    [Fact]
    public void DrawingToolsMakeOneMarkEach()
    {
        // Slider 2 sets pressure, and each new mark takes it as its opacity.
        Slider(2).Value=80;
        foreach(var (name,tool) in new[]{("Pen",Tool.pen),("Highlight",Tool.marker),("Arrow",Tool.arrow),("Box",Tool.rectangle),("Oval",Tool.oval)})
        {
            // Every tool is dragged from (100,100) to (200,150), so each mark must end at B =
            // (200,150) and carry width 5 and the current ink.
            int before=app.items.Count;var m=Draw(name,100,100,200,150);
            Assert.Equal(before+1,app.items.Count);Assert.Equal(tool,m.tool);
            Assert.Equal(app.ink,m.color);Assert.Equal(5,m.width);Assert.Equal(80,m.opacity);Assert.Equal(new PointF(200,150),m.B);
        }
        // Item 0 is the pen with three drag points; item 2 is the arrow, which keeps only its two
        // ends.
        Assert.Equal(3,app.items[0].pts.Count);Assert.Equal(2,app.items[2].pts.Count);
        // A highlighter at 80 % pressure paints with alpha 204.
        app.items.RemoveAll(m=>m.tool!=Tool.marker);
        // PaintMarks is called directly on a bitmap, and (150,125) lies on the highlighter stroke:
        // 80 % of 255 is 204.
        using(var image=new Bitmap(300,300))using(var g=Graphics.FromImage(image)){board.PaintMarks(g,false);Assert.Equal(204,image.GetPixel(150,125).A);}
        Press("Text");Type("ScreenInk • Text","Hello");Mouse("Down",300,300);
        Assert.Equal("Hello",app.items.Last().text);Assert.Equal(Tool.text,app.items.Last().tool);
        // An empty answer to the text prompt adds no mark, leaving the earlier text and the
        // highlighter.
        Type("ScreenInk • Text","");Mouse("Down",300,400);Assert.Equal(2,app.items.Count);
        var png=Temp("wide.png");using(var image=new Bitmap(760,320))image.Save(png,ImageFormat.Png);
        Press("Image");File("Open",png);Mouse("Down",50,60);
        // A 760 by 320 picture clicked at (50,60) ends at (430,220), which spans 380 by 160, half
        // the picture's size.
        Assert.Equal(Tool.image,app.items.Last().tool);Assert.Equal(new PointF(430,220),app.items.Last().B);
    }

    [Fact]
    public void MoveToolAndCtrlSelectMoveAndResize()
    {
        var box=Draw("Box",100,100,200,150);
        // The press at (100,125) lands on the box's left edge. The drag moves it by (30,20), so
        // its rectangle goes from (100,100,100,50) to (130,120,100,50).
        Press("Move");Drag(100,125,130,145);
        Assert.Same(box,app.selected);Assert.Equal(new RectangleF(130,120,100,50),box.Box);
        // Handle 2 is the bottom-right corner.
        Drag(230,170,260,200);Assert.Equal(new RectangleF(130,120,130,80),box.Box);
        // With Control held, the pen drags the box 30 to the left instead of drawing a stroke.
        Press("Pen");Hold(Keys.Control);Drag(130,150,100,150);Hold(Keys.None);
        Assert.Single(app.items);Assert.Same(box,app.selected);Assert.Equal(100,box.Box.X);
        Swatch(Color.DodgerBlue);Assert.Equal(Color.DodgerBlue,box.color);
        // Two slider moves in a row are undone by one Undo, which restores width 5 and keeps the
        // swatch colour.
        Slider(1).Value=12;Slider(1).Value=14;Assert.Equal(14,box.width);
        Press("Undo");Assert.Equal(5,app.items[0].width);Assert.Equal(Color.DodgerBlue,app.items[0].color);
        var highlight=Draw("Highlight",400,400,500,400);Press("Move");Mouse("Down",450,400);Mouse("Up",450,400);
        // The slider sets the selected mark's opacity, and the studio's own pressure stays at 36,
        // the value the highlight was drawn with.
        Slider(2).Value=70;Slider(2).Value=90;Assert.Equal(90,highlight.opacity);Assert.Equal(36,app.pressure);
        Press("Undo");Assert.Equal(36,app.items.Last().opacity);
        var picture=new Mark{display=0,tool=Tool.image,image=new Bitmap(40,40),color=Color.Red,pts={new PointF(600,600),new PointF(640,640)}};
        // A hand-built image mark is selected by clicking inside its corners (600,600) and
        // (640,640).
        app.items.Add(picture);Mouse("Down",620,620);Mouse("Up",620,620);Assert.Same(picture,app.selected);
        // A swatch leaves an image mark's colour alone but still sets the ink for new marks.
        Swatch(Color.Gold);Assert.Equal(Color.Red,picture.color);Assert.Equal(Color.Gold,app.ink);
    }

    [Fact]
    public void EraserDeleteAndClearRemoveMarks()
    {
        var first=Draw("Pen",100,100,200,100);var second=Draw("Pen",100,300,200,300);var third=Draw("Pen",100,500,200,500);
        // A click at (300,700) hits no stroke and removes nothing.
        Press("Erase");Mouse("Down",300,700);Assert.Equal(3,app.items.Count);
        Mouse("Down",150,100);Assert.DoesNotContain(first,app.items);
        // Delete removes the selected mark and is consumed by the filter.
        Press("Move");Mouse("Down",150,300);Mouse("Up",150,300);Assert.True(Key(Keys.Delete));Assert.DoesNotContain(second,app.items);
        // With nothing selected, Delete removes the mark under the cursor, which is placed over
        // the third stroke.
        Cursor.Position=board.PointToScreen(new Point(150,500));Assert.True(Key(Keys.Delete));Assert.Empty(app.items);
        Draw("Box",100,100,200,150);Draw("Oval",300,100,400,150);Press("Clear");Assert.Empty(app.items);
        // One Undo brings back both marks that Clear removed.
        Press("Undo");Assert.Equal(2,app.items.Count);
    }

    [Fact]
    public void UndoAndRedoByButtonAndKeys()
    {
        Draw("Pen",100,100,200,100);Draw("Pen",100,200,200,200);
        Press("Undo");Assert.Single(app.items);
        Hold(Keys.Control);Key(Keys.Z);Assert.Empty(app.items);
        Key(Keys.Y);Assert.Single(app.items);
        // Control with Shift and Z redoes, like Control with Y.
        Hold(Keys.Control|Keys.Shift);Key(Keys.Z);Assert.Equal(2,app.items.Count);Hold(Keys.None);
        // A new mark after Undo leaves nothing to redo, so Redo changes nothing and the box stays
        // last.
        Press("Undo");Draw("Box",100,300,200,350);Press("Redo");
        Assert.Equal(Tool.rectangle,app.items.Last().tool);Assert.Equal(2,app.items.Count);
        // Only the latest 80 snapshots are kept, so 90 copies undo back to 12 marks, not 2.
        Press("Move");Mouse("Down",150,100);Mouse("Up",150,100);Hold(Keys.Control);
        for(int i=0;i<90;i++)Key(Keys.D);
        for(int i=0;i<90;i++)Key(Keys.Z);
        Assert.Equal(12,app.items.Count);
    }

    [Fact]
    public void DuplicateCopiesDownRightAndSelects()
    {
        var box=Draw("Box",100,100,200,150);Press("Move");Mouse("Down",100,125);Mouse("Up",100,125);
        Press("Copy");
        // The copy is offset 20 down and 20 right, from (100,100) to (120,120), and becomes the
        // selection.
        Assert.Equal(2,app.items.Count);Assert.Same(app.items[1],app.selected);Assert.Equal(new RectangleF(120,120,100,50),app.selected.Box);
        // Control with D copies the current selection, the first copy, so the second copy lands at
        // (140,140) while the original stays put.
        Hold(Keys.Control);Assert.True(Key(Keys.D));Assert.Equal(new RectangleF(140,140,100,50),app.items[2].Box);Assert.Same(app.items[2],app.selected);
        Assert.Equal(new RectangleF(100,100,100,50),box.Box);
    }

    [Fact]
    public void EditTextByButtonAndDoubleClick()
    {
        Press("Text");Type("ScreenInk • Text","Hi");Mouse("Down",100,100);var text=app.items.Single();
        Press("Move");Mouse("Down",105,105);Mouse("Up",105,105);
        Type("ScreenInk • Text","Hello");Press("Edit text");Assert.Equal("Hello",text.text);
        // A click with two clicks reopens the text prompt for the mark under it.
        Mouse("Down",105,105);Type("ScreenInk • Text","World");Mouse("Down",105,105,2);Assert.Equal("World",text.text);
        Press("Undo");Assert.Equal("Hello",app.items.Single().text);
        text=app.items.Single();Mouse("Down",105,105);Mouse("Up",105,105);app.dirty=false;
        // A blank answer is ignored, and an answer equal to the current text leaves the studio
        // clean.
        Type("ScreenInk • Text","  ");Press("Edit text");Type("ScreenInk • Text","Hello");Press("Edit text");
        Assert.Equal("Hello",text.text);Assert.False(app.dirty);
    }

    [Fact]
    public void ModesByButtonsEscAndSpace()
    {
        Press("Interact");Assert.Equal(Mode.Interact,app.mode);
        Press("Spotlight");Key(Keys.F);Assert.NotNull(app.pin);
        // Hide also turns off the effect and frees the pin.
        Press("Hide");Assert.Equal(Mode.Hide,app.mode);Assert.Equal(Effect.Off,app.effect);Assert.Null(app.pin);
        // Escape leaves drawing for Interact and turns the lens off, and the filter consumes the
        // key.
        Press("Draw");Press("Lens");Assert.True(Key(Keys.Escape));Assert.Equal(Mode.Interact,app.mode);Assert.Equal(Effect.Off,app.effect);
        // Space toggles between Hide and Draw.
        Assert.True(Key(Keys.Space));Assert.Equal(Mode.Hide,app.mode);Key(Keys.Space);Assert.Equal(Mode.Draw,app.mode);
        // Choosing a tool while hidden returns to Draw.
        Press("Hide");Press("Arrow");Assert.Equal(Mode.Draw,app.mode);Assert.Equal(Tool.arrow,app.tool);
    }

    [Fact]
    public void SpotlightSizeDimPinAndReset()
    {
        Press("Spotlight");Assert.Equal(Effect.Spotlight,app.effect);
        // Each step is 25, from 100 to 125. The second "−" is the size button; the first one
        // compacts the panel.
        Press("+");Assert.Equal(125,app.spotSize);
        // The size stops at 25 on the low side and at 400 on the high side.
        for(int i=0;i<20;i++)Press("−",1);Assert.Equal(25,app.spotSize);
        for(int i=0;i<20;i++)Press("+");Assert.Equal(400,app.spotSize);
        Slider(0).Value=30;Assert.Equal(30,app.dim);
        Press("Pin");Assert.True(app.placing);Mouse("Down",300,200);
        Assert.Equal(board.PointToScreen(new Point(300,200)),app.pin);Assert.False(app.placing);Assert.Empty(app.items);
        Press("Free");Assert.Null(app.pin);
        Cursor.Position=new Point(500,400);Key(Keys.F);Assert.Equal(Cursor.Position,app.pin);Key(Keys.F);Assert.Null(app.pin);
        // Reset restores spot size 100, dim 63 and zoom 2, but keeps the spotlight on.
        app.zoom=4;Press("↺");Assert.Equal(100,app.spotSize);Assert.Equal(63,app.dim);Assert.Equal(2,app.zoom);Assert.Equal(Effect.Spotlight,app.effect);
        Press("Spotlight");Assert.Equal(Effect.Off,app.effect);
    }

    [Fact]
    public void LensZoomsWithinLimitsAndByAltWheel()
    {
        Press("Lens");Assert.Equal(Effect.Lens,app.effect);
        // Zoom steps by 0.5 from 2 and stays between 1.5 and 6.
        Press("+");Assert.Equal(2.5f,app.zoom);
        for(int i=0;i<10;i++)Press("+");Assert.Equal(6f,app.zoom);
        for(int i=0;i<10;i++)Press("−",1);Assert.Equal(1.5f,app.zoom);
        Press("Lens");Assert.Equal(Effect.Off,app.effect);
        // With Alt held, one wheel notch up turns the lens back on and lifts zoom from 1.5 to 2.
        Hold(Keys.Alt);Mouse("Wheel",300,300);Assert.Equal(Effect.Lens,app.effect);Assert.Equal(2f,app.zoom);
    }

    [Fact]
    public void CompactShrinksAndRestoresThePanel()
    {
        // The first "−" shrinks the panel to a client height of 94 and the first "+" restores 592;
        // the B key shrinks it again.
        Press("−");Assert.Equal(94,app.ClientSize.Height);
        Press("+");Assert.Equal(592,app.ClientSize.Height);
        Key(Keys.B);Assert.Equal(94,app.ClientSize.Height);
    }

    [Fact]
    public void SessionSavesOpensAndRefusesDamagedFiles()
    {
        Draw("Box",100,100,200,150);Draw("Pen",300,300,400,300);
        // The Save As answer is queued before the button opens the dialog.
        var path=Temp("a.screenink");File("Save As",path);Press("Save session");
        Assert.True(System.IO.File.Exists(path));Assert.False(app.dirty);
        Press("Clear");File("Open",path);Press("Open");
        Assert.Equal(new[]{Tool.rectangle,Tool.pen},app.items.Select(m=>m.tool).ToArray());Assert.Equal(new RectangleF(100,100,100,50),app.items[0].Box);
        Press("Undo");Assert.Empty(app.items);Press("Redo");Assert.Equal(2,app.items.Count);
        var damaged=Temp("b.screenink");System.IO.File.WriteAllText(damaged,"<plist><dict><key>version</key>");
        // A truncated plist raises an error box titled "ScreenInk", and the marks already open
        // stay as they were.
        string error=null;app.dirty=false;File("Open",damaged);Answer("ScreenInk",f=>{error=f.GetType().Name;Click(f,"OK");});Press("Open");
        Assert.Equal("MessageBoxForm",error);Assert.Equal(2,app.items.Count);
    }

    [Fact]
    public void ScreenshotHoldsTheScreenAndTheMarks()
    {
        Slider(1).Value=10;Draw("Box",100,100,200,150);
        var path=Temp("shot.png");File("Save As",path);Press("Save screenshot");
        using(var shot=new Bitmap(path))
        {
            Assert.Equal(Screen.FromControl(app).Bounds.Size,shot.Size);
            Assert.Equal(app.items[0].color.ToArgb(),shot.GetPixel(100,125).ToArgb());
        }
    }

    [Fact]
    public void ShortcutKeysAndSettingsPersist()
    {
        string refused=null;
        Answer("ScreenInk • Shortcuts",f=>
        {
            var boxes=All(f).OfType<ComboBox>().ToList();
            // Choosing M for the first action repeats a key already in use, so Save shows a
            // message box with an empty title, which is dismissed with OK.
            boxes[0].SelectedItem='M';Answer("",m=>{refused=m.GetType().Name;Click(m,"OK");});Click(f,"Save");
            boxes[0].SelectedItem='Q';Click(f,"Save");
        });
        Press("Keys");Assert.Equal("MessageBoxForm",refused);
        // P no longer triggers the first action; Q turns the spotlight on.
        Assert.False(Key(Keys.P));Assert.True(Key(Keys.Q));Assert.Equal(Effect.Spotlight,app.effect);
        Press("+");Slider(0).Value=40;Slider(2).Value=55;app.Close();
        using(var k=Registry.CurrentUser.OpenSubKey(@"Software\ScreenInk\Settings"))
        {
            Assert.Equal("QMBDCF",k.GetValue("keys"));Assert.Equal(125,Convert.ToInt32(k.GetValue("spot")));
            Assert.Equal(40,Convert.ToInt32(k.GetValue("dim")));Assert.Equal(55,Convert.ToInt32(k.GetValue("pressure")));
        }
        app=Open();Assert.Equal(125,app.spotSize);Assert.Equal(40,app.dim);Assert.Equal(55,app.pressure);Assert.True(Key(Keys.Q));app.Close();
        // The stored values are out of range and the key list holds a duplicate, which the next
        // open must correct.
        using(var k=Registry.CurrentUser.CreateSubKey(@"Software\ScreenInk\Settings")){k.SetValue("spot",500);k.SetValue("dim",-5);k.SetValue("pressure",0);k.SetValue("keys","QQBDCF");}
        // Spot size is clamped to 400, dim to 0 and pressure to 1. The duplicated key list is
        // replaced, so P works again.
        app=Open();Assert.Equal(400,app.spotSize);Assert.Equal(0,app.dim);Assert.Equal(1,app.pressure);Assert.True(Key(Keys.P));
    }

    [Fact]
    public void DisplayChangeRebuildsOverlays()
    {
        var old=board;Press("Spotlight");Key(Keys.F);
        // The private display-change handler is called directly, with a null sender.
        typeof(Studio).GetMethod("DisplayChanged",Hidden).Invoke(app,new object[]{null,EventArgs.Empty});Application.DoEvents();
        // The old overlay is disposed and one new overlay is open for each screen. The effect and
        // the pin are reset.
        Assert.True(old.IsDisposed);Assert.Equal(Screen.AllScreens.Length,Application.OpenForms.OfType<Overlay>().Count(b=>!b.IsDisposed));
        Assert.Equal(Effect.Off,app.effect);Assert.Null(app.pin);
    }
}
