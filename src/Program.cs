/*
 * Process entry point plus a registry-based trial counter. Main sets per-monitor DPI awareness,
 * runs the online gate in Access.Begin and then starts the studio window; any exception shows a
 * message box and exits with code 1. When the first argument is --test, it instead runs
 * self-checks on trial arithmetic, mark resize and offset, and session save and load.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ScreenInk;

internal static class Trial
{
    /// <summary>
    /// Days left in a seven-day window from start, rounded up. Returns 0 when start is unset, when
    /// last or now come before start, or when the clock reads more than 300 s before last. Using
    /// Max(last,now) stops a rolled-back clock from regaining time: (100,100,604899) leaves 1 s and
    /// gives 1, while 604900 gives 0.
    /// </summary>
    public static int Left(long start,long last,long now)
    {
        if(start<=0||last<start||now<start||now+300<last)return 0;
        return Math.Max(0,(int)Math.Ceiling((604800-(Math.Max(last,now)-start))/86400.0));
    }
    public static int Days()
    {
        using(var key=Registry.CurrentUser.CreateSubKey(@"Software\ScreenInk\Trial"))
        {
            long now=DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The first call stores now as both start and seen.
            if(key.GetValue("start")==null&&key.GetValue("seen")==null){key.SetValue("start",now,RegistryValueKind.QWord);key.SetValue("seen",now,RegistryValueKind.QWord);}
            long start=Convert.ToInt64(key.GetValue("start"));
            long last=Convert.ToInt64(key.GetValue("seen"));
            // seen only moves forward; the value read before this write is the one passed to Left.
            key.SetValue("seen",Math.Max(last,now),RegistryValueKind.QWord);
            return Left(start,last,now);
        }
    }
}

internal static class Program
{
    static void Assert(bool ok){if(!ok)throw new InvalidDataException("Test failed");}
    static void Check(string[] args)
    {
        // Left(100,550,200) checks a clock reading 350 s behind the last seen time.
        Assert(Trial.Left(100,100,100)==7&&Trial.Left(100,100,604899)==1&&Trial.Left(100,100,604900)==0&&Trial.Left(100,550,200)==0);
        var rect=new Mark{display=1,tool=Tool.rectangle,color=Color.Coral,pts=new List<PointF>{new PointF(100,120),new PointF(240,260)}};
        // Dragging handle 2 to (300,420) makes the box 200×300, while the copied original stays
        // 140 wide.
        var resized=rect.Copy();resized.Resize(2,new PointF(300,420));Assert(resized.Box.Width==200&&resized.Box.Height==300&&rect.Box.Width==140);
        resized.Offset(12,12);Assert(resized.A.X==112&&rect.A.X==100);
        var marker=rect.Copy();marker.tool=Tool.marker;marker.opacity=73;marker.force=new List<float>{0.2f,0.9f};
        var text=rect.Copy();text.tool=Tool.text;text.text="Hello ✓ <&>";
        // When args[1] is given it names a session file that is kept afterwards; otherwise a
        // temporary file is used and deleted.
        string path=args.Length>1?args[1]:Path.GetTempFileName();Session.Save(path,new[]{rect,resized,marker,text});
        // Loading with 1 is expected to move marks saved for display 1 onto display 0.
        var loaded=Session.Load(path,1);Assert(loaded.Count==4&&loaded.All(z=>z.display==0)&&loaded[3].text==text.text&&loaded[2].opacity==73&&loaded[2].force[1]==0.9f);
        if(args.Length==1)File.Delete(path);
        // args[2] optionally names an existing session that must load at least one mark.
        if(args.Length>2)Assert(Session.Load(args[2],1).Count>0);Console.WriteLine("Trial boundaries, resize, duplicate, movement, session round-trip, highlighter pressure and monitor fallback passed.");
    }
    [STAThread]
    static int Main(string[] args)
    {
        if(args.Length>0&&args[0]=="--test"){Check(args);return 0;}
        // -4 is DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2, so overlay bounds are in physical
        // pixels on every monitor.
        try{Native.SetProcessDpiAwarenessContext((IntPtr)(-4));Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
            if(!Access.Begin())return 0;Application.Run(new Studio());return 0;}
        catch(Exception e){MessageBox.Show(e.Message,"ScreenInk");return 1;}
    }
}
