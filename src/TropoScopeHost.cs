/*
 * Starts a local Python web service and shows its pages in a maximized WebView2 window. Main
 * launches the interpreter with the given script and data directory, then polls the service's
 * status endpoint until it answers. Only after that does it run the form, which gets the server
 * process. The form builds a WebView2 environment with a profile under root\data, opens the local
 * index page once shown, and kills the server process when it closes. Main returns 2 on bad
 * arguments or a startup failure, otherwise 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class TropoScopeForm : Form
{
    private readonly WebView2 browser;
    private readonly string profilePath;
    private readonly string logPath;
    private readonly Process server;

    /// <summary>
    /// Appends a timestamped line to the log, swallowing any write error so logging cannot break
    /// the caller.
    /// </summary>
    private void Log(string message)
    {
        try { File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine); }
        catch { }
    }

    internal TropoScopeForm(string root, Process serverProcess)
    {
        server = serverProcess;
        profilePath = Path.Combine(root, "data", "webview-profile");
        logPath = Path.Combine(root, "data", "TropoScope.log");
        Text = "TropoScope 144";
        BackColor = System.Drawing.Color.FromArgb(6, 17, 27);
        MinimumSize = new System.Drawing.Size(820, 600);
        WindowState = FormWindowState.Maximized;
        try { Icon = new System.Drawing.Icon(Path.Combine(root, "app", "TropoScope.ico")); } catch { }

        browser = new WebView2();
        browser.Dock = DockStyle.Fill;
        Controls.Add(browser);
        // The async handler returns at once, so all browser setup errors must be caught inside
        // InitializeBrowserAsync.
        Shown += async delegate { await InitializeBrowserAsync(); };
        FormClosed += delegate
        {
            Log("native WebView2 host closed");
            // Stops the Python service when the window closes; errors such as the process having
            // just exited are ignored.
            try { if (server != null && !server.HasExited) server.Kill(); } catch { }
        };
    }

    private async Task InitializeBrowserAsync()
    {
        try
        {
            Directory.CreateDirectory(profilePath);
            // A null browser folder selects the installed WebView2 Runtime; user data goes to the
            // profile folder created just above.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profilePath);
            await browser.EnsureCoreWebView2Async(environment);
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Same host and port that ServerReady polled before the form was created.
            browser.Source = new Uri("http://127.0.0.1:8765/index.html");
            Log("native WebView2 host ready");

            int smokeSeconds;
            // Optional auto-close: a positive integer closes the window after that many seconds,
            // e.g. 5 gives 5000 ms. Missing, non-numeric, zero or negative values leave the window
            // open.
            if (int.TryParse(Environment.GetEnvironmentVariable("TROPOSCOPE_DESKTOP_SMOKE_SECONDS"), out smokeSeconds) && smokeSeconds > 0)
            {
                var timer = new Timer();
                timer.Interval = smokeSeconds * 1000;
                timer.Tick += delegate { timer.Stop(); Close(); };
                timer.Start();
            }
        }
        catch (Exception exc)
        {
            Log("native WebView2 host error: " + exc);
            MessageBox.Show("The TropoScope window could not initialize Microsoft Edge WebView2.\n\n" + exc.Message + "\n\nInstall or repair Microsoft Edge WebView2 Runtime, then start TropoScope again.", "TropoScope", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }
}

internal static class TropoScopeHost
{
    private static bool ServerReady(Process process)
    {
        // Up to 120 attempts with a 250 ms pause and a 500 ms request timeout each, so roughly 30
        // to 90 seconds. Any error or other status counts as not ready, and an exited process ends
        // the wait early.
        for (int index = 0; index < 120; index++)
        {
            if (process.HasExited) return false;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8765/api/status");
                request.Timeout = 500;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    if (response.StatusCode == HttpStatusCode.OK) return true;
            }
            catch { }
            System.Threading.Thread.Sleep(250);
        }
        return false;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Exactly three arguments are expected, in order: interpreter, server script and data
        // directory.
        if (args.Length != 3)
        {
            MessageBox.Show("The TropoScope native host received invalid startup parameters.", "TropoScope", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }

        string python = Path.GetFullPath(args[0]);
        string script = Path.GetFullPath(args[1]);
        string dataDir = Path.GetFullPath(args[2]);
        // Root is the script's grandparent, e.g. C:\T\app\server.py gives C:\T, where the form
        // finds its data and app folders.
        string root = Directory.GetParent(Directory.GetParent(script).FullName).FullName;
        Process server = null;

        try
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = python;
            // -B stops Python writing .pyc files; the script path is quoted so spaces survive.
            info.Arguments = "-B \"" + script + "\"";
            info.WorkingDirectory = Path.GetDirectoryName(script);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.EnvironmentVariables["TROPOSCOPE_DATA_DIR"] = dataDir;
            info.EnvironmentVariables["PYTHONUTF8"] = "1";
            server = Process.Start(info);
            if (server == null || !ServerReady(server))
                throw new InvalidOperationException("The local TropoScope service did not become ready. Check data\\TropoScope.log for details.");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TropoScopeForm(root, server));
            return 0;
        }
        catch (Exception exc)
        {
            // Also reached when the service started but never became ready, so it is not left
            // running.
            try { if (server != null && !server.HasExited) server.Kill(); } catch { }
            MessageBox.Show("TropoScope could not be started.\n\n" + exc.Message, "TropoScope", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
    }
}
