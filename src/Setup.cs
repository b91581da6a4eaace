/*
 * Installs or removes a per-user application without administrator rights, choosing the action
 * from the first command-line argument. Install stops the running app, unpacks an embedded zip
 * under local application data, keeps a copy of itself there, adds shortcuts, a logon Run value
 * and an uninstall entry, then launches the app. Uninstall runs in two stages: the installed copy
 * relaunches itself from the temp folder, and that copy stops the app and removes the registry
 * values, shortcuts and folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

// Evteno DAW – trình cài đặt một cú nhấp
internal static class Setup
{
    private const string APP = "Evteno DAW";
    /// <summary>
    /// Settings lists installed apps from keys like this one, and Uninstall deletes the whole key.
    /// </summary>
    private const string UKEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvtenoDAW";
    /// <summary>
    /// Each value under this key is a command that runs at user logon.
    /// </summary>
    private const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// These paths are rebuilt from the current user's special folders on every read, so install
    /// and uninstall find the same places only when run as the same user.
    /// </summary>
    private static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", APP); } }
    private static string Exe { get { return Path.Combine(Dir, "app", "EvtenoDAW.exe"); } }
    private static string DesktopLnk { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Evteno DAW.lnk"); } }
    private static string StartLnk { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Evteno DAW.lnk"); } }

    /// <summary>
    /// Returns an empty string when no embedded resource has this name; Install uses the trimmed
    /// text as the version.
    /// </summary>
    private static string Res(string name)
    {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (s == null) return "";
            using (StreamReader r = new StreamReader(s)) return r.ReadToEnd().Trim();
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Only the first argument picks the mode, but /quiet may come anywhere; ToLower makes both
        // checks case-insensitive.
        string mode = args.Length > 0 ? args[0].ToLower() : "";
        bool quiet = Array.Exists(args, x => x.ToLower() == "/quiet");
        try
        {
            if (mode == "/uninstall")
            {
                // Tạo bản sao để tiến trình hiện tại có thể xoá thư mục cài đặt
                string tmp = Path.Combine(Path.GetTempPath(), "EvtenoDAW-Go.exe");
                // The temp copy runs from outside the install folder, so that folder can be
                // deleted; this process returns 0 without waiting for it.
                File.Copy(Assembly.GetExecutingAssembly().Location, tmp, true);
                Process.Start(tmp, "/uninstall2" + (quiet ? " /quiet" : ""));
                return 0;
            }
            if (mode == "/uninstall2") return Uninstall(quiet);
            return Install(quiet);
        }
        catch (Exception ex)
        {
            // Exit codes: 0 on success, 1 on any exception, 2 when the user cancels a prompt.
            if (!quiet) MessageBox.Show("Có lỗi: " + ex.Message, APP, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // Yêu cầu app tắt êm + chờ tiến trình còn trong thư mục cài
    private static void StopApp()
    {
        try
        {
            // First asks the app over a local HTTP endpoint to quit on its own; any failure,
            // including the 2.5 s timeout, is swallowed and the wait below still runs.
            WebRequest req = WebRequest.Create("http://127.0.0.1:5370/api/quit");
            req.Method = "POST"; req.Headers.Add("X-Evteno", "1"); req.ContentType = "application/json";
            req.Timeout = 2500;
            byte[] b = Encoding.UTF8.GetBytes("{}");
            using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            using (req.GetResponse()) { }
        }
        catch { }
        // Polls up to 30 times, 200 ms apart, about six seconds; from i = 16, roughly 3.2 s in,
        // matching processes are killed, and the loop ends once none is left.
        for (int i = 0; i < 30; i++)
        {
            bool alive = false;
            foreach (Process p in Process.GetProcessesByName("EvtenoDAW"))
            {
                try
                {
                    // Only processes whose executable lies under Dir count; if reading MainModule
                    // throws, that process is skipped.
                    if (p.MainModule.FileName.StartsWith(Dir, StringComparison.OrdinalIgnoreCase))
                    {
                        alive = true;
                        if (i > 15) p.Kill(); // buộc dừng nếu cứng đầu
                    }
                }
                catch { }
            }
            if (!alive) break;
            System.Threading.Thread.Sleep(200);
        }
    }

    // Tạo lối tắt IShellLink qua WScript.Shell (có sẵn trên Windows, không cần tham chiếu COM)
    private static void Lnk(string path, string target, string args)
    {
        Type t;
        // Mono has no COM: the WScript.Shell class compiled into this program stands in.
        try { t = Type.GetTypeFromProgID("WScript.Shell"); }
        catch (NotImplementedException) { t = Type.GetType("WScript.Shell"); }
        // Members are called by name through late binding, so no COM interop reference is needed
        // at build time.
        object shell = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        Type s = sc.GetType();
        s.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
        s.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { args });
        s.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
        // The ",0" suffix selects the first icon inside the target executable.
        s.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
        s.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Evteno DAW – thu âm làm chung từ xa, real time" });
        s.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }

    private static int Install(bool quiet)
    {
        string ver = Res("build.txt");
        if (!quiet && MessageBox.Show(
            "Cài 🎚 Evteno DAW (bản " + ver + ") vào máy này?\n\n" +
            "• Thu âm nhiều track làm chung từ xa, nghe nhau trực tiếp\n" +
            "• Đoạn thu sang máy kia ngay khi đang thu, có sẵn mixer Evteno Monitor\n" +
            "• Tự bật cùng Windows, chạy ngầm ở khay hệ thống\n" +
            "• Không cần quyền quản trị\n\n" +
            "Thầy Trần Minh Khang · Evteno Muzic · EVTENO-APP-0055",
            "Evteno DAW – cài đặt", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return 2;

        // Stopping the app first keeps its files from being locked while the old app folder is
        // deleted.
        StopApp();
        Directory.CreateDirectory(Dir);
        string ad = Path.Combine(Dir, "app");
        if (Directory.Exists(ad))
        {
            // Retries up to ten times, 300 ms apart, for handles that close slowly; after the
            // tenth failure the loop simply ends.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try { Directory.Delete(ad, true); break; }
                catch { System.Threading.Thread.Sleep(300); }
            }
        }
        // A new GUID in the name keeps runs from colliding over the same temp file, and the
        // finally block removes it even if extraction throws.
        string zip = Path.Combine(Path.GetTempPath(), "EvtenoDAW-bundle-" + Guid.NewGuid().ToString("N") + ".zip");
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("bundle.zip"))
        using (FileStream f = File.Create(zip)) s.CopyTo(f);
        try { ZipFile.ExtractToDirectory(zip, ad); }
        finally { try { File.Delete(zip); } catch { } }

        // Lưu bản cài cho gỡ cài đặt
        string uninstaller = Path.Combine(Dir, "GoCaiDat.exe");
        // Both registry uninstall commands point at this copy; a failed copy is ignored.
        try { File.Copy(Assembly.GetExecutingAssembly().Location, uninstaller, true); } catch { }

        // Lối tắt
        Lnk(DesktopLnk, Exe, "");
        Lnk(StartLnk, Exe, "");
        // Tự bật cùng Windows (ngầm)
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RUN))
            k.SetValue(APP, "\"" + Exe + "\" --bg");
        // Đăng ký gỡ cài đặt
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UKEY))
        {
            k.SetValue("DisplayName", APP);
            k.SetValue("DisplayVersion", ver);
            k.SetValue("Publisher", "Evteno Muzic · Thầy Trần Minh Khang");
            k.SetValue("DisplayIcon", Exe + ",0");
            k.SetValue("InstallLocation", Dir);
            k.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
            k.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /uninstall /quiet");
            k.SetValue("URLInfoAbout", "https://musicschool.example");
            k.SetValue("Comments", "EVTENO-APP-0055");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            long size = 0;
            // EstimatedSize is in kilobytes: 5,000,000 bytes of extracted files gives 5,000,000 /
            // 1024 = 4882.
            foreach (FileInfo f in new DirectoryInfo(ad).GetFiles("*", SearchOption.AllDirectories)) size += f.Length;
            k.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
        }
        // Mở luôn
        Process.Start(new ProcessStartInfo(Exe) { WorkingDirectory = Path.GetDirectoryName(Exe), UseShellExecute = false });
        if (!quiet)
            MessageBox.Show("Đã cài xong Evteno DAW ✓\n\n• Mở lại: lối tắt \"Evteno DAW\" trên Desktop / Start\n• Đang chạy ngầm: biểu tượng 🎚 ở khay hệ thống (góc phải Taskbar)\n• Gỡ: Settings → Apps → Evteno DAW", APP, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    private static int Uninstall(bool quiet)
    {
        if (!quiet && MessageBox.Show("Gỡ Evteno DAW khỏi máy?\n(Cài đặt và bộ nhớ đệm đoạn thu vẫn giữ trong %APPDATA%\\Evteno DAW để lần cài sau dùng lại.)", "Evteno DAW – gỡ cài đặt", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 2;
        StopApp();
        // Each cleanup step swallows its own errors, so a missing value, key or shortcut does not
        // stop the remaining steps.
        try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RUN, true)) if (k != null) k.DeleteValue(APP, false); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UKEY, false); } catch { }
        foreach (string p in new[] { DesktopLnk, StartLnk }) { try { File.Delete(p); } catch { } }
        // Up to ten attempts, sleeping 400 ms after each failure; the loop stops as soon as the
        // folder is gone.
        for (int i = 0; i < 10 && Directory.Exists(Dir); i++)
        {
            try { Directory.Delete(Dir, true); } catch { System.Threading.Thread.Sleep(400); }
        }
        if (!quiet) MessageBox.Show("Đã gỡ Evteno DAW.", APP, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }
}
