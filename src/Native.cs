/*
 * Win32 interop used by the overlays: layered-window updates, GDI device contexts, window styles,
 * capture exclusion, DPI awareness and pen pressure. Overlay's window procedure passes the id of
 * each pointer-down and pointer-update message to PenEvent, which stores the latest normalized
 * pressure. Pressure returns that value only while the message being handled came from a pen.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScreenInk;
internal static class Native
{
    /// <summary>
    /// Byte layout of the Win32 BLENDFUNCTION passed to UpdateLayeredWindow; Pack=1 keeps the four
    /// bytes adjacent.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,Pack=1)] public struct Blend{public byte op,flags,alpha,format;}
    /// <summary>
    /// Mirrors POINTER_INFO field by field; any change in order or size shifts the pen fields that
    /// PtrToStructure reads after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Pointer{public uint type,id,frame,flags;public IntPtr device,window;public Point pixel,himetric,raw,rawMetric;public uint time,count;public int value;public uint keys;public ulong perf;public int change;}
    [StructLayout(LayoutKind.Sequential)] struct Source{public int device,origin;}
    /// <summary>
    /// POINTER_PEN_INFO: the pointer block followed by pen fields, where mask says which pen fields
    /// are valid.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct PenInfo{public Pointer point;public uint flags,mask,pressure,rotation;public int tiltX,tiltY;}
    [DllImport("user32.dll",SetLastError=true)] public static extern bool UpdateLayeredWindow(IntPtr hwnd,IntPtr dst,ref Point pos,ref Size size,IntPtr src,ref Point origin,int key,ref Blend blend,int flags);
    [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr h);
    [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr h,IntPtr o);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr h);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr h);
    [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr h,int n);
    [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr h,int n,int value);
    [DllImport("user32.dll",SetLastError=true)] public static extern bool SetWindowDisplayAffinity(IntPtr h,uint value);
    [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll",SetLastError=true)] static extern bool GetPointerPenInfo(uint id,IntPtr data);
    [DllImport("user32.dll")] static extern bool GetCurrentInputMessageSource(out Source src);
    /// <summary>
    /// Static and shared by all overlays; it keeps the last pen value and is never cleared here.
    /// </summary>
    public static float? lastPressure;
    public static float? Pressure()
    {
        // Input source type 8 is a pen. Mouse and touch get null, so new marker strokes carry no
        // force list and running ones repeat their previous value.
        Source src;if(!GetCurrentInputMessageSource(out src)||src.device!=8)return null;
        return lastPressure;
    }
    public static void PenEvent(uint id)
    {
        // Unmanaged buffer sized to PenInfo, freed in finally whether or not the call succeeds.
        IntPtr ptr=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PenInfo)));
        try
        {
            if(GetPointerPenInfo(id,ptr))
            {
                PenInfo info=(PenInfo)Marshal.PtrToStructure(ptr,typeof(PenInfo));
                // Mask bit 0x01 marks pressure as valid. Raw pressure runs 0–1024, so 512 becomes
                // 0.5, and the result is capped at 1.
                if((info.mask&0x01)!=0)lastPressure=Math.Min(1,info.pressure/1024f);
            }
        }
        finally{Marshal.FreeHGlobal(ptr);}
    }
}
