/*
 * Runs the built installer end to end and checks what it leaves behind. The constructor gives each
 * test fresh home, temp and work folders, and Run passes them to mono as HOME, TMPDIR and the
 * working directory. Tests then read the files, the text-line shortcuts whose first line is the
 * target, and Mono's registry values. The installed app listens on a fixed local port, so Answers
 * and Until poll it. Dispose asks the app to quit and waits for the port to fall silent before
 * deleting the folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

// Runs the built installer under mono as a user does, each test with its own HOME, TMPDIR and
// working folder. The tests of one class run one after another, as the app's port is fixed.
public class SetupTests : IDisposable
{
    private static readonly string Root = FindRoot(AppContext.BaseDirectory);
    private static readonly string SetupExe = Path.Combine(Root, "src", "bin", "Debug", "net48", "Setup.exe");
    private const string Url = "http://127.0.0.1:5370/";
    private readonly string home, tmp, work;

    private string Dir { get { return Path.Combine(home, ".local", "share", "Programs", "Evteno DAW"); } }
    private string Exe { get { return Path.Combine(Dir, "app", "EvtenoDAW.exe"); } }
    private string DesktopLnk { get { return Path.Combine(home, "Desktop", "Evteno DAW.lnk"); } }
    // Mono maps SpecialFolder.Programs to "", so the Start shortcut lands in the working folder.
    private string StartLnk { get { return Path.Combine(work, "Evteno DAW.lnk"); } }
    /// <summary>
    /// Mono keeps the current user's registry as folders under ~/.mono/registry, with the key names
    /// appearing here in lower case.
    /// </summary>
    private string Keys { get { return Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion"); } }
    private string UKey { get { return Path.Combine(Keys, "uninstall", "evtenodaw"); } }

    public SetupTests()
    {
        string b = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
        home = Directory.CreateDirectory(Path.Combine(b, "home")).FullName;
        tmp = Directory.CreateDirectory(Path.Combine(b, "tmp")).FullName;
        work = Directory.CreateDirectory(Path.Combine(b, "work")).FullName;
    }

    public void Dispose()
    {
        // Quitting and then waiting for the port to close lets the next test's install bind 5370
        // again. The quit request's errors are swallowed when nothing listens. Until's result is
        // ignored, so after about 20 seconds cleanup goes on regardless.
        Quit();
        Until(() => !Answers());
        Directory.Delete(Path.GetDirectoryName(home), true);
    }

    private static string FindRoot(string d)
    {
        // Walks up one parent at a time from the test output folder until it finds a folder
        // holding src/Setup.cs.
        return File.Exists(Path.Combine(d, "src", "Setup.cs")) ? d : FindRoot(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(d)));
    }

    // Exit code of the program under mono; stderr is read only on request, since an app started
    // by the install keeps that pipe open.
    private int Run(string exe, string[] args, bool readErr = false)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono") { WorkingDirectory = work, UseShellExecute = false, RedirectStandardError = readErr };
        psi.ArgumentList.Add(exe);
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        psi.Environment["TMPDIR"] = tmp;
        // With the XDG variables gone, user data and config paths come from HOME alone, so they
        // stay inside the test folder.
        psi.Environment.Remove("XDG_DATA_HOME");
        psi.Environment.Remove("XDG_CONFIG_HOME");
        using (Process p = Process.Start(psi))
        {
            // Stderr reading starts before the wait so a full pipe cannot block the child. Without
            // readErr, an empty finished task makes the empty-output assert pass trivially.
            Task<string> err = readErr ? p.StandardError.ReadToEndAsync() : Task.FromResult("");
            bool done = p.WaitForExit(30000);
            // Killing the whole tree before the assert fails keeps a stuck dialog from outliving
            // the test.
            if (!done) p.Kill(true);
            Assert.True(done, "still running: a dialog?");
            Assert.Equal("", err.Result);
            return p.ExitCode;
        }
    }

    // A value as Mono's registry stores it, or null.
    private static string Value(string key, string name)
    {
        string f = Path.Combine(key, "values.xml");
        // Returns the text of the first value element whose name attribute matches, or null when
        // the key has no values.xml or no such value.
        return File.Exists(f) ? XDocument.Load(f).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault() : null;
    }

    private string RunValue()
    {
        return Value(Path.Combine(Keys, "run"), "Evteno DAW");
    }

    private static bool Answers()
    {
        // Any HTTP reply, even a 404, counts as answering. Only a failed connection, surfacing
        // from Wait as an AggregateException, gives false.
        try { using (HttpClient c = new HttpClient()) c.GetAsync(Url).Wait(); return true; }
        catch (AggregateException) { return false; }
    }

    private static void Quit()
    {
        HttpRequestMessage m = new HttpRequestMessage(HttpMethod.Post, Url + "api/quit");
        m.Headers.Add("X-Evteno", "1");
        try { using (HttpClient c = new HttpClient()) c.SendAsync(m).Wait(); } catch (AggregateException) { }
    }

    private static bool Until(Func<bool> f)
    {
        // Polls at most 100 times, 200 ms apart, so it waits about 20 seconds before giving up.
        for (int i = 0; i < 100; i++)
        {
            if (f()) return true;
            Thread.Sleep(200);
        }
        return false;
    }

    private void Install()
    {
        Assert.Equal(0, Run(SetupExe, new[] { "/quiet" }));
        Assert.True(Until(Answers), "the app does not answer");
    }

    [Fact]
    public void QuietInstall_PutsTheAppInPlaceRegistersItAndStartsIt()
    {
        Install();
        Assert.True(File.Exists(Exe));
        Assert.True(File.Exists(Path.Combine(Dir, "GoCaiDat.exe")));
        Assert.Equal(Exe, File.ReadLines(DesktopLnk).First());
        // The Run entry starts the app in the background at logon: the quoted exe path followed by
        // --bg.
        Assert.Equal("\"" + Exe + "\" --bg", RunValue());
        Assert.Equal(File.ReadAllText(Path.Combine(Root, "src", "build.txt")).Trim(), Value(UKey, "DisplayVersion"));
        Assert.Contains("GoCaiDat.exe", Value(UKey, "QuietUninstallString"));
    }

    [Fact]
    public void Reinstall_ReplacesTheOldAppFolder()
    {
        Install();
        string stale = Path.Combine(Dir, "app", "stale.txt");
        File.WriteAllText(stale, "");
        Install();
        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(Exe));
    }

    [Fact]
    public void QuietUninstallString_RemovesAllButTheUsersData()
    {
        Install();
        string data = Path.Combine(Directory.CreateDirectory(Path.Combine(home, ".config", "Evteno DAW")).FullName, "settings");
        File.WriteAllText(data, "");
        // "<GoCaiDat.exe>" /uninstall /quiet
        string[] cmd = Value(UKey, "QuietUninstallString").Split('"');
        // Splitting on quotes gives "", the exe path, and " /uninstall /quiet"; the last part
        // split on spaces gives the two arguments.
        Assert.Equal(0, Run(cmd[1], cmd[2].Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        // Removal is polled rather than checked once, since it may finish after the uninstaller
        // exits.
        Assert.True(Until(() => !Directory.Exists(Dir) && !File.Exists(DesktopLnk) && !File.Exists(StartLnk)
            && RunValue() == null && !Directory.Exists(UKey) && !Answers()), "something is left");
        Assert.True(File.Exists(data));
    }

    [Fact]
    public void QuietInstall_ExitsOneSilently_WhenTheFolderCannotBeMade()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Dir));
        // A plain file at the install folder's path makes creating that folder fail. With readErr
        // set, Run also asserts that nothing reached stderr.
        File.WriteAllText(Dir, "");
        Assert.Equal(1, Run(SetupExe, new[] { "/quiet" }, true));
    }
}
