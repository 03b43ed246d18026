/*
 * Gates the app on an online trial grant. Begin turns the machine GUID into a device hash, runs
 * Check with the trial key "-", and then either shows the days left or opens the purchase dialog
 * from Offer. Check posts kind, device and key to the licensing host. On a valid grant it stores
 * key, check time and end time in a per-user DPAPI-encrypted cache that is bound to the device
 * hash. When the server cannot be reached or gives an unexpected answer, a cached grant is
 * accepted within its window, but definite refusals wipe it. Tick reruns Check off the UI thread
 * and shares End, Next and Last with it.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ScreenInk;
internal static class Access
{
    /// <summary>
    /// Kind starts the request body and names the cache file, so each kind keeps a separate lease.
    /// </summary>
    const string Kind="T";
    const string Host="https://licensing.example/";
    /// <summary>
    /// Device is the lowercase hex SHA-256 set by Begin. It is sent to the server and also used as
    /// DPAPI entropy, so the cache only decrypts for the same user and device.
    /// </summary>
    static string Device, Key;
    /// <summary>
    /// All three are Unix seconds: End is when access lapses, Next is the earliest time Tick checks
    /// again, and Last is when the latest Tick check started.
    /// </summary>
    static long End,Next,Last;
    /// <summary>
    /// Set while a Tick check is in flight so overlapping ticks do not start a second request.
    /// </summary>
    static bool checking;
    static long Now()=>System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static string Cache=>Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),"ScreenInk",Kind+".lease");
    /// <summary>
    /// Any failure (missing file, other user or device, corrupt bytes) yields an empty array, which
    /// then fails the three-field test in Check.
    /// </summary>
    static string[] Read(){try{return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Cache),Encoding.UTF8.GetBytes(Device),DataProtectionScope.CurrentUser)).Split('|');}catch{return new string[0];}}
    static void Save(string data){Directory.CreateDirectory(Path.GetDirectoryName(Cache));File.WriteAllBytes(Cache,ProtectedData.Protect(Encoding.UTF8.GetBytes(data),Encoding.UTF8.GetBytes(Device),DataProtectionScope.CurrentUser));}
    /// <summary>
    /// Returns "" when access holds, otherwise a message for the user; it may also set End.
    /// </summary>
    static string Check()
    {
        string reply="",why="unexpected server response";
        try
        {
            var request=(HttpWebRequest)WebRequest.Create(Host+"complete");
            // Seven-second limits bound the wait at startup, and redirects are not followed.
            request.Method="POST";request.Timeout=7000;request.ReadWriteTimeout=7000;request.AllowAutoRedirect=false;
            request.ContentType="application/vnd.screenink.activation";
            var body=Encoding.ASCII.GetBytes(Kind+"|"+Device+"|"+Key);
            request.ContentLength=body.Length;
            using(var stream=request.GetRequestStream()) stream.Write(body,0,body.Length);
            using(var response=request.GetResponse()) using(var reader=new StreamReader(response.GetResponseStream())) reply=reader.ReadToEnd();
        }
        catch(WebException failure){var http=failure.Response as HttpWebResponse;why=http!=null?"HTTP "+((int)http.StatusCode):failure.Status.ToString();failure.Response?.Dispose();}
        catch(IOException){why="connection interrupted";}
        long now=Now(),end;
        // A grant is "OK|" followed by the remaining seconds, at most seven days. For example,
        // "OK|86400" at now=1000 sets End to 87400 and caches "-|1000|87400".
        if(reply.StartsWith("OK|")&&long.TryParse(reply.Substring(3),out end)&&end>0&&end<=604800){End=now+end;Save(Key+"|"+now+"|"+End);return "";}
        // These answers are final, so the cache is blanked and the offline fallback below cannot
        // restore access.
        if(reply=="LIMIT"||reply=="INVALID"||reply=="REVOKED"||reply=="EXPIRED"){Save("");return reply=="LIMIT"?"Three computers are active. Contact support@vendor.example to move a license.":reply=="EXPIRED"?"Your seven-day trial has ended.":reply=="REVOKED"?"This payment is no longer eligible. Contact support@vendor.example.":"Invalid license. Recover the key with your receipt.";}
        var cached=Read();long last;
        // Offline fallback: the cached key must match, the clock may read at most 300 s before the
        // cached check time, now must be before the cached end, and the span may not exceed seven
        // days.
        if(cached.Length==3&&cached[0]==Key&&long.TryParse(cached[1],out last)&&long.TryParse(cached[2],out End)&&now>=last-300&&now<End&&End-last<=604800)return "";
        return "Could not verify access ("+why+"). Check your connection and reopen ScreenInk.";
    }
    static void Browse(string path)=>Process.Start(new ProcessStartInfo(Host+path){UseShellExecute=true});
    /// <summary>
    /// Modal dialog showing the reason; Buy returns Yes and opens the pricing page in the browser,
    /// while Close only dismisses it.
    /// </summary>
    public static void Offer(string reason)
    {
        using(var window=new Form{Text="ScreenInk Trial",ClientSize=new System.Drawing.Size(405,124),StartPosition=FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false})
        {
            window.Controls.Add(new Label{Left=16,Top=15,Width=375,Height=55,Text=reason+" Your saved work is unchanged."});
            var buy=new Button{Left=16,Top=75,Width=175,Height=32,Text="Buy Now · $15",DialogResult=DialogResult.Yes};window.Controls.Add(buy);
            window.Controls.Add(new Button{Left=210,Top=75,Width=175,Height=32,Text="Close",DialogResult=DialogResult.Cancel});
            if(window.ShowDialog()==DialogResult.Yes)Browse("#pricing");
        }
    }
    /// <summary>
    /// Returns false when access is refused or the user cancels, so Main exits without starting the
    /// studio. It throws if the machine GUID is unreadable, and Main shows that message.
    /// </summary>
    public static bool Begin()
    {
        var id=Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography","MachineGuid",null) as string; if(string.IsNullOrWhiteSpace(id))throw new System.Exception("Device identification unavailable.");
        using(var sha=SHA256.Create())Device=System.BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("ScreenInk.v1.win."+id.ToLowerInvariant()))).Replace("-","").ToLowerInvariant();
        Key="-";
        var trial=Check();
        if(trial!=""){Offer(trial);return false;}
        // Days left round up: 86401 s left gives (86401+86399)/86400 = 2, and exactly 86400 s
        // gives 1.
        return MessageBox.Show(((End-Now()+86399)/86400)+" day(s) left. No automatic charge. Save your sessions before expiry.","ScreenInk Trial",MessageBoxButtons.OKCancel)==DialogResult.OK;
    }
    public static async Task<string> Tick()
    {
        // Skips the check while another is running, or before Next unless the clock now reads more
        // than 300 s earlier than Last, which forces a recheck. Last is stamped before the await.
        long now=Now();if(checking||now<Next&&now+300>=Last)return "";checking=true;Last=now;
        // Next becomes six hours later or End, whichever comes first, so reaching expiry triggers
        // a check.
        try{string reason=await Task.Run(()=>Check());Next=System.Math.Min(Now()+21600,End);return reason;}
        catch{return "Unable to verify access. Reopen ScreenInk to try again.";}
        finally{checking=false;}
    }
}
