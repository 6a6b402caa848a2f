/*
 * xUnit tests drive the ChapChap tray in two ways: as a TrayApp built inside this process, or as
 * ChapChap.exe started under mono. Each in-process Tray is queued onto one shared STA thread and
 * runs its message loop there. The test thread reaches it through Invoke on the app's private "ui"
 * control and reads private fields by reflection. Results are checked through the log, which is
 * read from a byte mark taken before each test acts, and through balloon forms, a recorded
 * explorer call, the registry and /proc. Message boxes from launched processes are answered
 * through xdotool.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ChapChap.Tests;

// Run under Xvfb with a temporary HOME (see README): the log, the registry and the received files
// stay there. The tray of most tests runs in this process, on a free port of its own; the
// ChapChap.exe that a test launches is another process.
public class TrayTests
{
    static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// The log is shared by every test and every launched ChapChap, so tests read only the part
    /// written after their own mark.
    /// </summary>
    static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChapChap", "chapchap.log");
    /// <summary>
    /// Stubs sits four folders above the test output folder. Its bin folder goes on PATH, and
    /// anydrop.js is started from it.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    /// <summary>
    /// Tray.WaitFor polls the icon text until it equals this.
    /// </summary>
    const string Ready = "ChapChap — prêt";

    /// <summary>
    /// Runs once, before any test. The PATH and CHAPCHAP_PORT set here pass to every process these
    /// tests start, unless Launch overrides them.
    /// </summary>
    static TrayTests()
    {
        // Explorer is only recorded here, so that the folder it was asked to open can be read back.
        string bin = Path.Combine(Home, "bin");
        Directory.CreateDirectory(bin);
        // The script writes its first argument to explorer.txt. Quoting "$1" keeps a folder name
        // with a space as one argument.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" > " + Home + "/explorer.txt\n");
        Run("chmod", "+x " + bin + "/explorer.exe");
        // The recording bin folder comes first, so its explorer.exe is found ahead of any other.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Stubs + "/bin:" + Environment.GetEnvironmentVariable("PATH"));
        // This single port serves the whole run. Trays can share it only because the UI thread
        // runs them one after another.
        Environment.SetEnvironmentVariable("CHAPCHAP_PORT", FreePort().ToString());
    }

    [Fact] // Job 1
    public void StartRunsTheServerAndSaysWhenReady()
    {
        using var tray = new Tray(false);
        // StartText is read right after construction, before the message loop runs, so it is the
        // text shown while starting.
        Assert.Equal("ChapChap — démarrage…", tray.StartText);
        tray.WaitFor(Ready);
        Assert.Contains("@ready " + Program.LocalUrl, tray.Log);
        // The environ entries are NUL-separated. The trailing \0 makes the match exact, so a value
        // such as 10 would fail.
        Assert.Contains("CHAPCHAP_TRAY=1\0", File.ReadAllText("/proc/" + tray.Server.Id + "/environ"));
        // Balloons gives "title | text" for each balloon.
        Assert.Equal(new[] { "ChapChap est prêt | ChapChap tourne ici, près de l'horloge. Clique sur l'éclair pour l'ouvrir." },
            tray.Balloons());
    }

    [Fact] // Job 2
    public void BackgroundStartShowsNoBalloon()
    {
        using var tray = new Tray(true);
        tray.WaitFor(Ready);
        Assert.Empty(tray.Balloons());
    }

    [Fact] // Job 3: under Mono the mutex is not shared, so the second launch meets ChapChap on the port.
    public void SecondLaunchEndsAndTheFirstGoesOn()
    {
        using var tray = new Tray(true);
        tray.WaitFor(Ready);
        // Program.Port is passed so that the second process meets the first tray's server on the
        // same port.
        using var second = Launch("", int.Parse(Program.Port));
        Assert.True(second.WaitForExit(20000), "le second ChapChap tourne encore");
        // The second process writes to the same log file, so its line appears after this tray's
        // mark.
        Assert.Contains("occupé par : chapchap", tray.Log);
        Assert.False(tray.Server.HasExited);
    }

    [Fact] // Job 5: the folder of the server's @dir line, with a space and an accent in its name.
    public void ReceivedFilesFolderIsCreatedAndOpened()
    {
        string folder = Path.Combine(Home, "Fichiers reçus");
        // The tray inherits this process's environment. The finally clears the variable so later
        // trays use their default folder.
        Environment.SetEnvironmentVariable("CHAPCHAP_DIR", folder);
        try
        {
            using var tray = new Tray(true);
            tray.WaitFor(Ready);
            tray.Click("Ouvrir le dossier des fichiers reçus");
            WaitFor(() => File.Exists(Home + "/explorer.txt"), "Explorer");
            // TrimEnd drops the newline that echo adds.
            Assert.Equal(folder, File.ReadAllText(Home + "/explorer.txt").TrimEnd('\n'));
            Assert.True(Directory.Exists(folder));
        }
        finally { Environment.SetEnvironmentVariable("CHAPCHAP_DIR", null); }
    }

    [Fact] // Job 6: the stand-in server says @notify for each file that it receives.
    public void ServerNoticeShowsABalloon()
    {
        using var tray = new Tray(true);
        tray.WaitFor(Ready);
        new WebClient().UploadData(Program.LocalUrl + "/api/upload?name=note.txt", new byte[] { 1 });
        WaitFor(() => tray.Balloons().Contains("ChapChap | Fichier reçu : note.txt"), "la bulle");
    }

    [Fact] // Job 7
    public void StartWithWindowsTogglesTheRunValue()
    {
        using var tray = new Tray(true);
        // The menu item is used without waiting for Ready, since the menu already exists after
        // construction.
        var item = (ToolStripMenuItem)tray.Item("Lancer au démarrage de Windows");
        // The ?. yields null when the Run key does not exist.
        object? RunValue() => Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("ChapChap");

        // Click goes through Invoke, which waits, so Checked and the registry are already updated
        // when it returns.
        tray.Click(item.Text);
        Assert.True(item.Checked);
        Assert.Equal("\"" + Application.ExecutablePath + "\" --background", RunValue());
        tray.Click(item.Text);
        Assert.False(item.Checked);
        Assert.Null(RunValue());
    }

    [Fact] // Job 8
    public void QuitEndsTheServerAndTheTray()
    {
        // The tray is not disposed, because this test ends it itself and checks that it ended.
        var tray = new Tray(true);
        tray.WaitFor(Ready);
        var server = tray.Server;
        tray.Click("Quitter ChapChap");
        Assert.True(tray.Ended(), "ChapChap tourne encore");
        Assert.True(server.WaitForExit(5000), "le serveur tourne encore");
        Assert.False(tray.Icon.Visible);
    }

    [Fact] // Job 9: the server killed from outside, four times in a row.
    public void CrashedServerIsRestartedThreeTimesThenChapChapEnds()
    {
        using var tray = new Tray(true);
        // Count counts over the whole log since the mark. Deaths 1 to 4 expect readies 1 to 4,
        // which is the first start plus three restarts. After the fourth kill no ready follows,
        // and a message box is answered instead.
        for (int death = 1; death <= 4; death++)
        {
            WaitFor(() => Count(tray.Log, "@ready ") == death, "le serveur relancé");
            tray.Server.Kill();
            // Each kill waits for its own log line, so the next kill cannot land before the stop
            // is recorded.
            WaitFor(() => Count(tray.Log, "Serveur arrêté (code ") == death, "l'arrêt journalisé");
        }
        Answer();
        Assert.True(tray.Ended(), "ChapChap tourne encore");
    }

    [Fact] // Job 10: ANYDROP on the port, answered Yes.
    public void OldVersionOnThePortIsEndedAndReplaced()
    {
        // A fresh port keeps the shared tray port out of this test.
        int port = FreePort();
        var psi = new ProcessStartInfo("node", "\"" + Stubs + "/anydrop.js\"") { UseShellExecute = false };
        psi.EnvironmentVariables["CHAPCHAP_PORT"] = port.ToString();
        using var anydrop = Process.Start(psi)!;
        // Info returns "" until the listener answers, so this polls until ANYDROP is up.
        WaitFor(() => Info(port).Contains("anydrop"), "ANYDROP");
        long mark = LogLength();
        using var chapchap = Launch("--background", port);
        try
        {
            Answer();
            // Only the replacing ChapChap answers /api/info with app chapchap.
            WaitFor(() => Info(port).Contains("\"app\":\"chapchap\""), "le serveur de ChapChap");
            Assert.True(anydrop.HasExited);
            Assert.Contains("Arrêt de l'ancienne version (PID " + anydrop.Id + ")", ReadLog(mark));
        }
        finally
        {
            // Runs whether the test passed or failed, killing whichever process is still running.
            foreach (var process in new[] { chapchap, anydrop })
                if (!process.HasExited) process.Kill();
        }
    }

    // Job 10: what cannot be ended is left alone (this test's own process answers as ANYDROP).
    [Theory]
    [InlineData("<html></html>", "programme inconnu", 1)]
    [InlineData("{\"app\":\"anydrop\"}", "anydrop", 2)]
    public void PortThatCannotBeFreedEndsChapChap(string info, string who, int messages)
    {
        // messages is how many boxes ChapChap shows before it exits; each one is answered in turn.
        int port = FreePort();
        var other = new HttpListener();
        // The * prefix takes every host name on the port, so ChapChap's request reaches this
        // listener whatever host it uses.
        other.Prefixes.Add("http://*:" + port + "/");
        other.Start();
        var bytes = Encoding.UTF8.GetBytes(info);
        new Thread(() =>
        {
            // Every request gets the same body. Disposing the response sends it. Close makes
            // GetContext throw, which ends the loop.
            try { for (;;) using (var response = other.GetContext().Response) response.OutputStream.Write(bytes, 0, bytes.Length); }
            catch { } // closed
        }) { IsBackground = true }.Start();
        long mark = LogLength();
        using var chapchap = Launch("--background", port);
        for (int i = 0; i < messages; i++) Answer();
        Assert.True(chapchap.WaitForExit(20000), "ChapChap tourne encore");
        other.Close();
        // "programme inconnu" is expected for the HTML body, and "anydrop" for the JSON that names
        // it.
        Assert.Contains("Port " + port + " occupé par : " + who, ReadLog(mark));
    }

    [Fact] // Job 11: no node.exe on PATH, none beside the exe.
    public void ServerThatCannotStartEndsChapChap()
    {
        long mark = LogLength();
        // PATH holds only system folders, so node is not found.
        using var chapchap = Launch("", FreePort(), "/usr/bin:/bin");
        Answer();
        Assert.True(chapchap.WaitForExit(20000), "ChapChap tourne encore");
        Assert.Contains("Impossible de démarrer le serveur : ", ReadLog(mark));
    }

    [Fact] // Job 12: an upload without a name is refused on the server's stderr.
    public void LogIsTimestampedAndDeletedWhenOver2MiB()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
        // One byte over 2 MiB (2097153 bytes) must make the tray delete the log, which the absent
        // "xx" confirms.
        File.WriteAllText(LogPath, new string('x', 2 * 1024 * 1024 + 1));
        using var tray = new Tray(true);
        tray.WaitFor(Ready);
        // The refused upload returns an error status, and WebClient throws on it. That throw is
        // expected here.
        try { new WebClient().UploadData(Program.LocalUrl + "/api/upload", new byte[0]); } catch (WebException) { }
        WaitFor(() => ReadLog(0).Contains("ERREUR "), "la ligne d'erreur");
        string log = ReadLog(0);
        // ^ without Multiline matches only at the start of the file, so the @dir line must be the
        // first line of a new log.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  @dir ", log);
        Assert.Matches(@"\n\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  ERREUR Envoi refusé", log);
        Assert.DoesNotContain("xx", log);
    }

    // Mono ends a message loop through the thread that first used Windows Forms: every tray of
    // these tests runs on that one thread, one after another, as Program.Main runs it.
    static readonly BlockingCollection<Action> UiThread = StartUiThread();

    /// <summary>
    /// GetConsumingEnumerable blocks and runs actions in the order they were added. A Tray's
    /// Application.Run holds the thread until that app ends, so the next Tray waits.
    /// </summary>
    static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    sealed class Tray : IDisposable
    {
        /// <summary>
        /// These fields are filled on the UI thread. They are read only after built is set.
        /// </summary>
        public TrayApp App = null!;
        public NotifyIcon Icon = null!;
        public string StartText = "";
        /// <summary>
        /// The mark is a field initializer, so it is taken on the test thread before the UI work is
        /// queued.
        /// </summary>
        readonly long mark = LogLength();
        readonly ManualResetEventSlim built = new(), ended = new();
        /// <summary>
        /// Balloons still open from earlier trays are kept here, so that Balloons can leave them
        /// out.
        /// </summary>
        List<Form> oldBalloons = new();
        Exception? error;

        public Tray(bool background)
        {
            UiThread.Add(() =>
            {
                try
                {
                    // Taken before the TrayApp exists, so balloons shown during its start count as
                    // new.
                    oldBalloons = OpenBalloons();
                    App = new TrayApp(background);
                    Icon = Field<NotifyIcon>(App, "tray");
                    StartText = Icon.Text;
                    built.Set();
                    Application.Run(App);
                }
                catch (Exception e) { error = e; }
                // Covers an exception thrown before the first Set. Without it, the constructor
                // would wait the full 20 s.
                built.Set();
                ended.Set();
            });
            Assert.True(built.Wait(20000), "ChapChap ne démarre pas");
            // The UI thread's exception is rethrown on the test thread.
            if (error != null) throw error;
        }

        /// <summary>
        /// Read fresh on each use, so after a restart it returns the new server process.
        /// </summary>
        public Process Server => Field<Process>(App, "server");
        public string Log => ReadLog(mark);
        public void WaitFor(string text) => TrayTests.WaitFor(() => Icon.Text == text, text);
        public bool Ended() => ended.Wait(20000);
        /// <summary>
        /// First throws if no item has that text.
        /// </summary>
        public ToolStripItem Item(string text) => Icon.ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
        public void Click(string text) => OnUi(() => { Item(text).PerformClick(); return 0; });

        // Title and text of the balloons shown since this tray was made.
        public string[] Balloons() => OnUi(() => OpenBalloons().Except(oldBalloons)
            .Select(b => Field<string>(b, "title") + " | " + b.Text).ToArray());

        /// <summary>
        /// Invoke runs the function on the thread that owns "ui", waits for it, and returns the
        /// result boxed.
        /// </summary>
        T OnUi<T>(Func<T> action) => (T)Field<Control>(App, "ui").Invoke(action);

        public void Dispose()
        {
            // Already ended, by Quit or after the crashes, so there is nothing to close.
            if (ended.IsSet) return;
            Click("Quitter ChapChap");
            ended.Wait(5000);
        }
    }

    static List<Form> OpenBalloons() =>
        Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "BalloonWindow").ToList();

    /// <summary>
    /// Only private instance fields are looked up. A missing name leaves null, so GetValue throws.
    /// </summary>
    static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner);

    /// <summary>
    /// Polls every 100 ms and fails the test after 20 s, naming what was awaited.
    /// </summary>
    static void WaitFor(Func<bool> done, string what)
    {
        for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(100))
            Assert.True(clock.Elapsed.TotalSeconds < 20, "Attendu en vain : " + what);
    }

    // Presses the focused (first) button of ChapChap's message box, again until the box closes:
    // it may show before it takes keys.
    static void Answer()
    {
        // The regex matches windows named exactly ChapChap, one id per line. Run trims the output,
        // so no window gives "".
        string Boxes() => Run("xdotool", "search --name ^ChapChap$");
        string box = "";
        WaitFor(() => (box = Boxes().Split('\n')[0]) != "", "la boîte de message");
        WaitFor(() =>
        {
            // --sync waits for focus before sending Return.
            Run("xdotool", "windowfocus --sync " + box + " key Return");
            Thread.Sleep(300);
            // The loop is done once the window id is no longer listed.
            return !Boxes().Contains(box);
        }, "la boîte fermée");
    }

    static string Run(string file, string args)
    {
        // Output is read to the end before WaitForExit, so a full pipe cannot stall the child.
        using var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    static Process Launch(string args, int port, string? path = null)
    {
        // Runs the ChapChap.exe in the test output folder, with args after its quoted path.
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChapChap.exe") + "\" " + args) { UseShellExecute = false };
        // The child gets this process's environment, but with its own port and, if given, its own
        // PATH.
        psi.EnvironmentVariables["CHAPCHAP_PORT"] = port.ToString();
        if (path != null) psi.EnvironmentVariables["PATH"] = path;
        return Process.Start(psi)!;
    }

    static string Info(int port)
    {
        try { return new WebClient().DownloadString("http://localhost:" + port + "/api/info"); }
        catch (WebException) { return ""; }
    }

    static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is stopped so the caller can bind
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// 0 when there is no log yet, so reading later starts at the beginning.
    /// </summary>
    static long LogLength() => File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;

    static string ReadLog(long from)
    {
        // The sharing flags let ChapChap keep writing to the log, or delete it, while it is read.
        // FileMode.Open throws if the log does not exist.
        using var file = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        file.Position = from;
        return new StreamReader(file, Encoding.UTF8).ReadToEnd();
    }

    /// <summary>
    /// Escape makes the "(" in "Serveur arrêté (code " literal. The count is of non-overlapping
    /// matches.
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;
}
