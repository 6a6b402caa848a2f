/*
 * Runs a Windows tray application that starts a Node server script as a child process and turns
 * its standard output lines starting with "@ready ", "@dir " or "@notify " into tray text, balloon
 * tips and the received-files folder. Main holds a named mutex, so a second launch only opens the
 * local URL in the browser. Output lines and the exit event arrive on pool threads and are posted
 * to the UI thread through a hidden control before tray state or the restart counter are touched.
 * Exit code 2 means a busy port: the code queries /api/info to decide whether to open the running
 * instance, end a node.exe listener, or give up. A Run registry value toggles launch at sign-in
 * with --background, which suppresses the first browser opening.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ChapChap;

internal static class Program
{
    /// <summary>
    /// Taken from CHAPCHAP_PORT when that variable exists, otherwise 8787. The URL, the /api/info
    /// probe and the netstat matching all use this same string.
    /// </summary>
    public static readonly string Port = Environment.GetEnvironmentVariable("CHAPCHAP_PORT") ?? "8787";
    public static readonly string LocalUrl = "http://localhost:" + Port;

    [STAThread]
    private static void Main(string[] args)
    {
        // The flag may appear anywhere in args; TrayApp uses it to skip opening the browser and
        // showing the balloon on the first "@ready ".
        bool background = Array.IndexOf(args, "--background") >= 0;

        // first is true only in the process that created the mutex. The using keeps it owned until
        // Main returns, which is after the message loop ends, so a later launch sees it taken,
        // opens the running instance's URL and exits without starting a second server.
        using var singleInstance = new Mutex(true, @"ChapChap.Tray.SingleInstance", out bool first);
        if (!first)
        {
            OpenUrl(LocalUrl);
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Blocks until ExitThread is called on the context, which Quit posts.
        Application.Run(new TrayApp(background));
    }

    public static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell hand the URL to the default browser; any failure is
            // swallowed so the tray keeps running.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }
}

internal class TrayApp : ApplicationContext
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "ChapChap";

    private readonly NotifyIcon tray;
    private readonly Control ui;            // pour revenir sur le thread de l'interface
    private readonly ToolStripMenuItem startupItem;
    private Process? server;
    private StreamWriter? log;

    private readonly string baseDir;
    private readonly bool background;
    private string receivedDir;
    private bool quitting;
    private bool ready;
    /// <summary>
    /// Counts restarts made in quick succession; OnServerExit resets it when the previous run
    /// lasted over two minutes.
    /// </summary>
    private int restarts;
    private DateTime lastStart;

    public TrayApp(bool background)
    {
        this.background = background;
        baseDir = AppDomain.CurrentDomain.BaseDirectory;
        receivedDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", RunName);

        ui = new Control();
        // BeginInvoke needs a handle. Creating it on the thread that will call Application.Run
        // means work posted through OnUi runs in that message loop.
        ui.CreateControl(); // crée le descripteur de fenêtre sur le thread actuel

        OpenLog();

        var menu = new ContextMenuStrip();
        var open = new ToolStripMenuItem("Ouvrir ChapChap", null, (_, _) => Program.OpenUrl(Program.LocalUrl));
        open.Font = new Font(open.Font, FontStyle.Bold);
        menu.Items.Add(open);
        menu.Items.Add("Ouvrir le dossier des fichiers reçus", null, (_, _) => OpenFolder());
        menu.Items.Add(new ToolStripSeparator());

        startupItem = new ToolStripMenuItem("Lancer au démarrage de Windows", null, (_, _) => ToggleStartup());
        startupItem.Checked = IsStartupEnabled();
        menu.Items.Add(startupItem);

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quitter ChapChap", null, (_, _) => Quit());

        tray = new NotifyIcon();
        tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        tray.Text = "ChapChap — démarrage…";
        tray.ContextMenuStrip = menu;
        tray.Visible = true;
        tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Program.OpenUrl(Program.LocalUrl); };
        tray.BalloonTipClicked += (_, _) => Program.OpenUrl(Program.LocalUrl);

        // Starts before Application.Run. If starting fails, Quit posts ExitThread, which runs once
        // the loop begins.
        StartServer();
    }

    private void StartServer()
    {
        string node = Path.Combine(baseDir, "runtime", "node.exe");
        if (!File.Exists(node)) node = "node.exe"; // pour exécuter depuis les sources
        string script = Path.Combine(baseDir, "app", "server", "index.js");

        // The script path is quoted so a base directory containing spaces stays one argument.
        var psi = new ProcessStartInfo(node, "\"" + script + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = baseDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        psi.EnvironmentVariables["CHAPCHAP_TRAY"] = "1";

        // EnableRaisingEvents is required for Exited to fire.
        server = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Null Data marks the end of the stream. Lines are posted to the UI thread because OnLine
        // changes the tray.
        server.OutputDataReceived += (_, e) => { if (e.Data != null) OnUi(() => OnLine(e.Data!)); };
        // Runs on a reader thread; Log locks the writer against concurrent UI-thread writes.
        server.ErrorDataReceived += (_, e) => { if (e.Data != null) Log("ERREUR " + e.Data); };
        server.Exited += (_, _) =>
        {
            // WaitForExit without a timeout also waits for the redirected streams to drain, so the
            // last OnLine posts are queued before OnServerExit.
            try { server.WaitForExit(); } catch { }
            OnUi(OnServerExit);
        };

        try
        {
            lastStart = DateTime.Now;
            server.Start();
            // Asynchronous reading can only begin after Start succeeds.
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            Log("Impossible de démarrer le serveur : " + ex.Message);
            MessageBox.Show("ChapChap n'a pas pu démarrer.\n\n" + ex.Message, RunName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Quit();
        }
    }

    private void OnLine(string line)
    {
        Log(line);

        // For example "@dir C:\Files" yields "C:\Files" via Substring(5), and "@notify Done"
        // yields "Done" via Substring(8), the prefix lengths.
        if (line.StartsWith("@ready "))
        {
            bool firstTime = !ready;
            ready = true;
            tray.Text = "ChapChap — prêt";
            // Only the first "@ready " opens the browser; after a restart it only resets the tray
            // text.
            if (firstTime && !background)
            {
                Program.OpenUrl(Program.LocalUrl);
                tray.ShowBalloonTip(4000, "ChapChap est prêt",
                    "ChapChap tourne ici, près de l'horloge. Clique sur l'éclair pour l'ouvrir.", ToolTipIcon.Info);
            }
        }
        else if (line.StartsWith("@dir "))
        {
            receivedDir = line.Substring(5);
        }
        else if (line.StartsWith("@notify "))
        {
            tray.ShowBalloonTip(5000, RunName, line.Substring(8), ToolTipIcon.Info);
        }
    }

    private void OnServerExit()
    {
        // Quit sets quitting before killing the server, so the exit it causes never triggers a
        // restart.
        if (quitting) return;

        int code = -1;
        // Stays -1 if the exit code cannot be read.
        try { code = server!.ExitCode; } catch { }
        Log("Serveur arrêté (code " + code + ")");

        // Port déjà pris : soit ChapChap tourne déjà, soit un autre programme l'occupe.
        if (code == 2)
        {
            HandlePortInUse();
            return;
        }

        // Relance automatique, mais pas en boucle.
        bool flapping = (DateTime.Now - lastStart).TotalMinutes <= 2;
        // If the run lasted over two minutes the counter goes back to 0, then to 1. Exits each
        // within two minutes of their start raise it to 2, 3, then 4, so three restarts are
        // attempted and the fourth quick exit ends the tray.
        if (!flapping) restarts = 0;
        restarts++;

        if (restarts <= 3)
        {
            tray.Text = "ChapChap — redémarrage…";
            StartServer();
        }
        else
        {
            MessageBox.Show("ChapChap s'est arrêté plusieurs fois.\nJournal : " + LogPath(),
                RunName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Quit();
        }
    }

    /// <summary>
    /// Le port est occupé. On identifie ce qui occupe : ChapChap lui-même (on l'ouvre
    /// simplement), ANYDROP (on propose de le fermer) ou un programme inconnu.
    /// </summary>
    private void HandlePortInUse()
    {
        // Blocks the UI thread for up to 2.5 seconds while probing.
        string? who = WhoIsOnPort();
        Log("Port " + Program.Port + " occupé par : " + (who ?? "programme inconnu"));

        if (who == "chapchap")
        {
            Program.OpenUrl(Program.LocalUrl);
            Quit();
            return;
        }

        if (who == "anydrop")
        {
            var answer = MessageBox.Show(
                "L'ancienne version (ANYDROP) tourne encore et occupe le port " + Program.Port + ".\n\n" +
                "La fermer et lancer ChapChap ?",
                RunName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            // KillNodeOnPort shows its own warning when it fails; both a refusal and a failure end
            // in Quit.
            if (answer == DialogResult.Yes && KillNodeOnPort())
            {
                Thread.Sleep(800); // laisse le port se libérer
                // The busy-port exit that led here should not count toward the restart limit.
                restarts = 0;
                StartServer();
                return;
            }

            Quit();
            return;
        }

        MessageBox.Show(
            "Le port " + Program.Port + " est déjà utilisé par un autre programme.\n\n" +
            "Ferme ce programme, puis relance ChapChap.",
            RunName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        Quit();
    }

    /// <summary>
    /// Interroge ce qui répond sur le port : "chapchap", "anydrop", ou null sinon.
    /// </summary>
    private static string? WhoIsOnPort()
    {
        try
        {
            var req = WebRequest.Create(Program.LocalUrl + "/api/info");
            req.Timeout = 2500;
            using var resp = req.GetResponse();
            using var reader = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8);
            string body = reader.ReadToEnd();
            // Plain substring match on the raw body, so it only recognizes JSON written without
            // spaces around the colon. Errors, timeouts and other bodies give null.
            if (body.Contains("\"app\":\"chapchap\"")) return "chapchap";
            if (body.Contains("\"app\":\"anydrop\"")) return "anydrop";
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Termine le processus qui écoute sur le port de ChapChap,
    /// si c'est bien un Node qu'on a lancé nous-mêmes.
    /// </summary>
    private bool KillNodeOnPort()
    {
        try
        {
            // Lists TCP rows with the owning PID in the last column.
            var psi = new ProcessStartInfo("netstat.exe", "-ano -p TCP")
                { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            string output;
            using (var p = Process.Start(psi)!)
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }

            foreach (var line in output.Split('\n'))
            {
                var cols = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                // TCP  adresse-locale  adresse-distante  ETAT  PID
                if (cols.Length < 5 || cols[0] != "TCP") continue;
                if (!cols[1].EndsWith(":" + Program.Port)) continue;
                // A zero remote address marks a listening socket rather than a connection.
                if (cols[2] != "0.0.0.0:0" && cols[2] != "[::]:0") continue; // pas en écoute
                if (!int.TryParse(cols[cols.Length - 1], out int pid)) continue;

                // Throws if the process has already exited; the catch below then logs it and the
                // warning is shown.
                var target = Process.GetProcessById(pid);
                // Ne tue que node.exe : jamais un autre programme.
                if (!target.ProcessName.Equals("node", StringComparison.OrdinalIgnoreCase)) continue;

                Log("Arrêt de l'ancienne version (PID " + pid + ")");
                // Stops at the first matching node process and reports success.
                target.Kill();
                target.WaitForExit(3000);
                return true;
            }
        }
        catch (Exception ex) { Log("Impossible d'arrêter l'ancienne version : " + ex.Message); }

        // Reached when no row matched or an exception occurred.
        MessageBox.Show(
            "Impossible de fermer l'ancienne version.\nFerme sa fenêtre noire, puis relance ChapChap.",
            RunName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    private void OpenFolder()
    {
        try
        {
            // Creating the folder first keeps Explorer from failing on a missing path.
            Directory.CreateDirectory(receivedDir);
            Process.Start("explorer.exe", "\"" + receivedDir + "\"");
        }
        catch { }
    }

    // --- Démarrage avec Windows ---

    private string StartupCommand() => "\"" + Application.ExecutablePath + "\" --background";

    private bool IsStartupEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(RunName) != null;
    }

    private void ToggleStartup()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // Passing false keeps DeleteValue from throwing if the value is already gone.
        if (IsStartupEnabled()) key.DeleteValue(RunName, false);
        else key.SetValue(RunName, StartupCommand());
        // Re-reads the registry so the check mark reflects what was actually written.
        startupItem.Checked = IsStartupEnabled();
    }

    // --- Arrêt ---

    private void Quit()
    {
        quitting = true;
        // Killing raises Exited, whose posted OnServerExit returns early because quitting is set.
        try { if (server != null && !server.HasExited) server.Kill(); } catch { }
        tray.Visible = false;
        tray.Dispose();
        log?.Dispose();
        // Posted, so that a Quit met in the constructor, before Application.Run, still ends the loop.
        OnUi(ExitThread);
    }

    private void OnUi(Action action)
    {
        try { ui.BeginInvoke(action); } catch { }
    }

    // --- Journal ---

    private static string LogPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RunName, "chapchap.log");

    private void OpenLog()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath())!);
            // A log over 2 MiB (2,097,152 bytes) is deleted at launch and a new one begun; size is
            // not checked again while running.
            if (File.Exists(LogPath()) && new FileInfo(LogPath()).Length > 2 * 1024 * 1024) File.Delete(LogPath());
            // Appends in UTF-8 without a byte-order mark; AutoFlush writes each line to disk at
            // once.
            log = new StreamWriter(LogPath(), true, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
        }
        catch { log = null; }
    }

    private void Log(string line)
    {
        try
        {
            // Logging becomes a no-op when OpenLog failed; writes after Quit disposed the writer
            // throw and are swallowed.
            if (log == null) return;
            lock (log) { log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line); }
        }
        catch { }
    }
}
