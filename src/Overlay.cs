/*
 * A borderless, topmost, layered window covering one monitor. It draws the studio's shared mark
 * list for its own display id and turns presses into new marks, moves or resizes. Every change is
 * painted into a premultiplied bitmap, and Render pushes that bitmap to the screen with
 * UpdateLayeredWindow. Sync runs when the window is shown: it ends any drag, switches
 * click-through and capture exclusion to match the studio state, and renders. A press starts a
 * draw or a drag, DragMark extends it on each move, and release ends it through Finish.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace ScreenInk;

internal sealed class Overlay:Form
{
    /// <summary>
    /// Display index; only marks whose display equals it are painted or hit here.
    /// </summary>
    public readonly int id;
    readonly Studio app;
    /// <summary>
    /// Premultiplied ARGB buffer the size of the monitor area given to the constructor.
    /// </summary>
    Bitmap surface;
    /// <summary>
    /// Client point of the latest left press; moves are measured from it.
    /// </summary>
    PointF origin;
    /// <summary>
    /// drawing is the mark being drawn, and moving is the mark being moved or resized. source is a
    /// copy of moving taken at press, so each drag step starts from the original points.
    /// </summary>
    Mark moving,drawing,source;
    /// <summary>
    /// Index of the handle being dragged, or -1 when the body is dragged or nothing is.
    /// </summary>
    int grip;
    /// <summary>
    /// Set on the first real movement so Record runs once per drag.
    /// </summary>
    bool changed;
    /// <summary>
    /// True only while the lens is on and capture exclusion succeeded; the lens magnifies only
    /// then.
    /// </summary>
    public bool excluded;

    public Overlay(Studio app,int id,Rectangle area)
    {
        this.app=app;this.id=id;FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.Manual;ShowInTaskbar=false;TopMost=true;Bounds=area;KeyPreview=true;
        AutoScaleMode=AutoScaleMode.None;
        surface=new Bitmap(area.Width,area.Height,PixelFormat.Format32bppPArgb);
    }
    /// <summary>
    /// 0x80000 (WS_EX_LAYERED) allows UpdateLayeredWindow, and 0x80 (WS_EX_TOOLWINDOW) keeps the
    /// overlay out of the Alt+Tab list.
    /// </summary>
    protected override CreateParams CreateParams{get{var cp=base.CreateParams;cp.ExStyle|=0x80000|0x80;return cp;}}
    protected override bool ShowWithoutActivation=>true;
    protected override void OnShown(EventArgs e){base.OnShown(e);Sync();}
    protected override void Dispose(bool disposing){if(disposing)surface?.Dispose();base.Dispose(disposing);}
    protected override void WndProc(ref Message m)
    {
        const int wmNcHitTest=0x84,wmMouseActivate=0x21,wmPointerUpdate=0x245,wmPointerDown=0x246;
        // While the studio window is visible and no drag holds capture, hits over its bounds
        // return HTTRANSPARENT (-1) so the studio window gets the click. LParam holds signed
        // 16-bit screen coordinates, hence the short casts for monitors left of or above the
        // primary.
        if(m.Msg==wmNcHitTest&&app.Visible&&!Capture)
        {
            int l=(int)m.LParam.ToInt64();
            if(app.Bounds.Contains((short)l,(short)(l>>16))){m.Result=(IntPtr)(-1);return;}
        }
        // MA_NOACTIVATE (3): clicks draw without activating the overlay.
        if(m.Msg==wmMouseActivate){m.Result=(IntPtr)3;return;}
        // The pointer id is the low word of WParam; the message then continues to default
        // handling.
        if(m.Msg==wmPointerUpdate||m.Msg==wmPointerDown)Native.PenEvent((uint)(m.WParam.ToInt64()&0xFFFF));
        base.WndProc(ref m);
    }
    public void Sync()
    {
        Finish();
        const uint WDA_EXCLUDEFROMCAPTURE=0x11;
        // The lens copies pixels from the screen, so without exclusion it would copy this overlay
        // too. excluded records whether the exclusion call succeeded, and any other effect resets
        // affinity to none.
        excluded=app.effect==Effect.Lens&&Native.SetWindowDisplayAffinity(Handle,WDA_EXCLUDEFROMCAPTURE);if(app.effect!=Effect.Lens)Native.SetWindowDisplayAffinity(Handle,0);
        bool interactive=app.mode==Mode.Draw||app.placing;
        // GWL_EXSTYLE (-20): WS_EX_TRANSPARENT (0x20) is cleared only while inking or placing a
        // pin; otherwise clicks fall through to the windows below.
        var style=Native.GetWindowLong(Handle,-20);Native.SetWindowLong(Handle,-20,interactive?style&~0x20:style|0x20);
        Cursor=app.tool==Tool.move?Cursors.SizeAll:Cursors.Cross;Render();
    }
    /// <summary>
    /// decorate lets the selected mark draw its selection, and Hide mode draws nothing.
    /// </summary>
    public void PaintMarks(Graphics g,bool decorate)
    {
        g.SmoothingMode=SmoothingMode.AntiAlias;
        if(app.mode==Mode.Hide)return;
        // Marks paint in list order, so later marks cover earlier ones, which matches the order
        // Hit searches.
        foreach(var m in app.items)if(m.display==id)m.Paint(g,decorate&&m==app.selected);
    }
    public void PaintFocus(Graphics g)
    {
        if(app.effect==Effect.Off||app.mode==Mode.Hide)return;
        // A placed pin fixes the effect in place; without one it follows the cursor.
        var screen=app.pin??Cursor.Position;
        var p=PointToClient(screen);
        // The spotlight radius scales with spotSize as a percent: 150 gives 118*150/100 = 177 px.
        // The lens radius stays at 106 px.
        int radius=app.effect==Effect.Lens?106:118*app.spotSize/100;
        var ring=new Rectangle(p.X-radius,p.Y-radius,radius*2,radius*2);
        var state=g.Save();
        using(var clip=new GraphicsPath())
        {
            clip.AddEllipse(ring);
            if(app.effect==Effect.Spotlight)
            {
                // Only the monitor holding the point cuts out the circle; the others are dimmed
                // entirely. dim is a percent, so 60 gives alpha 153.
                if(Bounds.Contains(screen))g.SetClip(clip,CombineMode.Exclude);
                using(var shade=new SolidBrush(Color.FromArgb(app.dim*255/100,0,0,0)))g.FillRectangle(shade,ClientRectangle);
            }
            else if(Bounds.Contains(screen)&&excluded)
            {
                g.SetClip(clip);
                // Copies a square of radius/zoom around the point, clipped to this monitor: at
                // zoom 2 that is 53, a 106-pixel square. Scaling about p stretches it to fill the
                // 106-pixel circle.
                int source=(int)Math.Ceiling(radius/app.zoom);
                var box=Rectangle.Intersect(new Rectangle(screen.X-source,screen.Y-source,source*2,source*2),Bounds);
                if(box.Width>0&&box.Height>0)using(var snap=new Bitmap(box.Width,box.Height)){using(var shot=Graphics.FromImage(snap))shot.CopyFromScreen(box.Location,Point.Empty,box.Size);
                    g.TranslateTransform(p.X,p.Y);g.ScaleTransform(app.zoom,app.zoom);g.TranslateTransform(-p.X,-p.Y);
                    // Marks are drawn again under the same transform so ink is magnified along
                    // with the screen.
                    g.DrawImage(snap,new Rectangle(box.X-Left,box.Y-Top,box.Width,box.Height));PaintMarks(g,false);}
            }
        }
        // The rings are drawn after the restore, so they are neither clipped nor scaled.
        g.Restore(state);
        if(Bounds.Contains(screen))
        {
            using(var shadow=new Pen(Color.FromArgb(170,0,0,0),5))g.DrawEllipse(shadow,ring);
            using(var focus=new Pen(Color.Aquamarine,2))g.DrawEllipse(focus,ring);
        }
    }
    public void Render()
    {
        if(IsDisposed||!IsHandleCreated||surface==null)return;
        using(var g=Graphics.FromImage(surface))
        {
            // In interactive modes the background gets alpha 1. It is nearly invisible, but
            // layered windows pass clicks through fully transparent pixels, so this keeps the
            // whole monitor clickable.
            g.Clear(app.mode==Mode.Draw||app.placing?Color.FromArgb(1,0,0,0):Color.Transparent);PaintMarks(g,true);
            // CopyFromScreen can throw Win32Exception; the lens is then switched off instead of
            // failing on every frame.
            try { PaintFocus(g);} catch(System.ComponentModel.Win32Exception){app.effect=Effect.Off;app.status.Text="Lens unavailable on this display.";}
        }
        // The bitmap is selected into a memory DC, which serves as the source for
        // UpdateLayeredWindow.
        var bits=Native.CreateCompatibleDC(IntPtr.Zero); var hbitmap=surface.GetHbitmap(Color.FromArgb(0));var previous=Native.SelectObject(bits,hbitmap);
        try
        {
            Point position=Location; Point source=Point.Empty; Size size=surface.Size;
            // format=1 (AC_SRC_ALPHA) with flag 2 (ULW_ALPHA) uses the surface's per-pixel alpha.
            var blend=new Native.Blend{alpha=255,format=1};
            if(!Native.UpdateLayeredWindow(Handle,IntPtr.Zero,ref position,ref size,bits,ref source,0,ref blend,2))app.status.Text="Overlay unavailable. Check display settings.";
        }
        finally {Native.SelectObject(bits,previous);Native.DeleteObject(hbitmap);Native.DeleteDC(bits);}
    }
    /// <summary>
    /// Ends any draw or drag and releases capture; it is called at each press, on release and from
    /// Sync.
    /// </summary>
    public void Finish(){source=null;drawing=moving=null;grip=-1;changed=false;Capture=false;}
    /// <summary>
    /// The last match wins, so the topmost mark on this monitor is picked.
    /// </summary>
    public Mark Hit(Point p)=>app.items.LastOrDefault(m=>m.display==id&&m.Hit(p));
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Alt+wheel turns the lens on when no effect is active, then steps zoom by one in the
        // wheel's direction.
        if((ModifierKeys&Keys.Alt)!=0)
        {
            if(app.effect==Effect.Off)app.EffectMode(Effect.Lens);
            app.Zoom(Math.Sign(e.Delta));return;
        }
        base.OnMouseWheel(e);
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if(e.Button!=MouseButtons.Left)return;
        Finish();origin=e.Location;
        // While placing, a click only pins the effect at its screen point.
        if(app.placing){app.pin=PointToScreen(e.Location);app.placing=false;app.Sync();return;}
        if(app.mode!=Mode.Draw){return;}
        // Holding Ctrl makes any tool act as move.
        if(app.tool==Tool.move||(ModifierKeys&Keys.Control)!=0)
        {
            var p=e.Location;
            var selected=app.selected;
            // A press within 10 px of one of the selected mark's handles starts a resize of that
            // handle.
            if(selected!=null&&selected.display==id)grip=Array.FindIndex(selected.Handles(),h=>Mark.Dist(h,p)<10);
            moving=grip>=0?selected:Hit(p);app.SelectMark(moving);
            // A double-click on a text mark opens the editor instead of starting a drag.
            if(moving!=null){if(e.Clicks==2&&moving.tool==Tool.text){app.EditText();Finish();return;}source=moving.Copy();Capture=true;}
            return;
        }
        app.SelectMark(null);
        // The eraser removes the topmost mark under the press, passing null when there is none.
        if(app.tool==Tool.eraser){app.Remove(Hit(e.Location));return;}
        // Text and image marks are complete on press. An image is scaled down to fit 380×320 and
        // never enlarged: 760×320 gives scale 0.5, putting the second point 380×160 from the
        // press. Other tools keep drawing until release.
        var mark=new Mark{display=id,tool=app.tool,color=app.ink,width=app.width,opacity=app.pressure};mark.pts.Add(e.Location);
        if(app.tool==Tool.text){mark.text=app.AskText("");if(string.IsNullOrWhiteSpace(mark.text))return;}
        else if(app.tool==Tool.image){var img=app.GetImage();if(img==null)return;mark.image=img;float sc=Math.Min(1f,Math.Min(380f/img.Width,320f/img.Height));mark.pts.Add(new PointF(e.X+img.Width*sc,e.Y+img.Height*sc));}
        else{if(app.tool==Tool.marker){var fp=Native.Pressure();if(fp!=null)mark.force=new List<float>{(float)fp};}drawing=mark;Capture=true;}
        // Record is called before the new mark joins the list.
        app.Record();app.items.Add(mark);Render();
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if(e.Button!=MouseButtons.Left)return;
        DragMark(e.Location);
    }
    void DragMark(Point p)
    {
        if(drawing!=null)
        {
            // A point equal to the mark's B is ignored.
            if(drawing.B==p)return;
            // Freehand strokes append each point. Once a force list exists it grows with every
            // point, reusing the last value when no pen pressure is present.
            if(drawing.tool==Tool.marker||drawing.tool==Tool.pen){drawing.pts.Add(p);if(drawing.force!=null)drawing.force.Add(Native.Pressure()??drawing.force.Last());}
            else if(drawing.pts.Count==1)drawing.pts.Add(p);else drawing.pts[1]=p;
        }
        else if(moving!=null)
        {
            // Movement under 1 px before the first real move neither records nor moves anything.
            if(!changed&&Mark.Dist(origin,p)<1)return;
            if(!changed){app.Record();changed=true;}
            // Points are restored from the press-time copy on each step, so offsets from origin do
            // not accumulate.
            moving.pts=source.pts.ToList();
            if(grip>=0)moving.Resize(grip,p);else moving.Offset(p.X-origin.X,p.Y-origin.Y);
        }
        else return;
        Render();
    }
    /// <summary>
    /// The release point is applied before the drag state is cleared.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);if(e.Button==MouseButtons.Left){DragMark(e.Location);Finish();}}
}
