/*
 * Only the first launcher to create the named mutex manages the server. It starts node.exe unless
 * the ping already answers, logs the server's output, and waits for the server to respond. Every
 * launch then opens the UI. Only that first launcher waits for the window to close, then asks the
 * server to quit and kills it if it lingers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Donut Seller - one-click launcher.
// The real app is Node (src/bot.js) which runs a local HTTP server on 127.0.0.1:8790.
// This launcher starts that server silently (no console window), then opens the UI in an
// Edge/Chrome window (app mode).
// Closing the window stops everything.
internal static class Launcher
{
    const int PORT = 8790;
    static string Url { get { return "http://127.0.0.1:" + PORT + "/"; } }

    /// <summary>
    /// Any exception, including a timeout or an error status that GetResponse throws, counts as not
    /// ready.
    /// </summary>
    static bool Up()
    {
        try
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Url + "api/ping");
            r.Timeout = 800;
            using (r.GetResponse()) return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Failures are ignored because Main follows up with WaitForExit and Kill on the child it
    /// started.
    /// </summary>
    static void Quit()
    {
        try
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Url + "api/quit");
            r.Method = "POST"; r.Timeout = 15000; r.ContentLength = 0;
            using (r.GetResponse()) { }
        }
        catch { }
    }

    /// <summary>
    /// Checks in order: Edge before Chrome, the x86 Program Files before Program Files, per-user
    /// Chrome last; null sends Main to the default-browser fallback.
    /// </summary>
    static string Browser()
    {
        string[] paths = new string[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Microsoft\Edge\Application\msedge.exe",
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Microsoft\Edge\Application\msedge.exe",
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Google\Chrome\Application\chrome.exe",
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Google\Chrome\Application\chrome.exe",
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Google\Chrome\Application\chrome.exe"
        };
        foreach (string p in paths) if (File.Exists(p)) return p;
        return null;
    }

    [STAThread]
    static void Main()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        bool lead;
        // lead is true only for the first instance, so later launches skip starting node and only
        // open another window.
        using (new Mutex(true, "DonutSellerBot-single", out lead))
        {
            Process bot = null;
            if (lead)
            {
                string node = Path.Combine(dir, @"node\node.exe");
                if (!File.Exists(node))
                {
                    MessageBox.Show("ملفات البرنامج ناقصة (node). فك الضغط عن الملف كله في فولدر واحد.", "Donut Seller", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // A server that already answers is reused, which leaves bot null so the end of
                // Main never waits on or kills it.
                if (Up())
                    MessageBox.Show("البرنامج شغال بالفعل في الخلفية.", "Donut Seller");
                else
                {
                    ProcessStartInfo psi = new ProcessStartInfo(node, "src\\bot.js --no-open");
                    psi.WorkingDirectory = dir;
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.RedirectStandardOutput = true;
                    psi.RedirectStandardError = true;
                    psi.StandardOutputEncoding = Encoding.UTF8;
                    psi.StandardErrorEncoding = Encoding.UTF8;
                    bot = Process.Start(psi);
                    // Keep a readable log next to the program.
                    string logPath = Path.Combine(dir, "bot-output.log");
                    // The log is overwritten on each start. Both handlers can run on different
                    // threads, so writes lock the writer.
                    StreamWriter log = new StreamWriter(logPath, false, new UTF8Encoding(true));
                    log.AutoFlush = true;
                    bot.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
                    { if (e.Data != null) lock (log) log.WriteLine(e.Data); };
                    bot.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                    { if (e.Data != null) lock (log) log.WriteLine(e.Data); };
                    bot.BeginOutputReadLine();
                    bot.BeginErrorReadLine();
                    // Waits up to 60 × 250 ms, about 15 s plus ping timeouts. If node exits first,
                    // it reports and stops. If time runs out without an answer, the window is
                    // still opened.
                    for (int i = 0; i < 60 && !Up(); i++)
                    {
                        if (bot.HasExited)
                        {
                            MessageBox.Show("البرنامج ما اشتغلش. التفاصيل في bot-output.log", "Donut Seller", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        Thread.Sleep(250);
                    }
                }
            }

            string browser = Browser();
            if (browser == null)
            {
                // With no known browser, no window can be tracked, so the leader holds the session
                // open with a message box and quits the server once it is dismissed.
                Process.Start(Url);
                if (lead) { MessageBox.Show("البرنامج شغال. دوس OK عشان تقفله.", "Donut Seller"); Quit(); }
                return;
            }

            string prof = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DonutSellerBot", "window");
            // The separate user-data-dir keeps this window's profile apart from the user's normal
            // one.
            ProcessStartInfo wi = new ProcessStartInfo(browser,
                "--app=" + Url + " --user-data-dir=\"" + prof + "\" --window-size=1300,860 --no-first-run --no-default-browser-check --disable-background-mode --disable-features=Translate");
            wi.UseShellExecute = false;
            Process.Start(wi);

            if (!lead) return;

            // The leader process lives for the whole session: wait until the window has
            // opened, then until it's closed. Track the window itself, not the process.
            string exe = Path.GetFileNameWithoutExtension(browser);
            Func<bool> hasWindow = delegate()
            {
                foreach (Process p in Process.GetProcessesByName(exe))
                {
                    // Depends on the page title being exactly "Donut Seller". Processes that throw
                    // on access are skipped.
                    try { if (p.MainWindowHandle != IntPtr.Zero && p.MainWindowTitle == "Donut Seller") return true; }
                    catch { }
                }
                return false;
            };
            // Gives the window up to 60 × 500 ms = 30 s to appear. If it never does, the next loop
            // ends after about 3 s.
            for (int i = 0; i < 60 && !hasWindow(); i++) Thread.Sleep(500);
            // Make sure the window is gone for good before counting it closed.
            for (int gone = 0; gone < 3; )
            {
                Thread.Sleep(1000);
                // Any sighting resets the count, so shutdown needs three consecutive seconds with
                // no matching window.
                gone = hasWindow() ? 0 : gone + 1;
            }
            Quit();
            // Allows 20 s for a clean exit after the quit request before killing the process.
            if (bot != null && !bot.WaitForExit(20000))
                try { bot.Kill(); } catch { }
        }
    }
}
