using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

static class Tray
{
    const string Home = "http://127.0.0.1:17880";

    /// <summary>
    /// Sends a request with no body and a 1.5 second timeout, and returns the whole response body
    /// as text. Any network failure or HTTP error status throws to the caller, which is why every
    /// caller wraps it in try/catch.
    /// </summary>
    static string Ask(string route, string method)
    {
        WebRequest request = WebRequest.Create(Home + route);
        request.Method = method;
        request.Timeout = 1500;
        // POST requests carry no body, so the length is set to zero explicitly.
        if (method == "POST") request.ContentLength = 0;
        using (WebResponse response = request.GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        {
            return reader.ReadToEnd();
        }
    }

    static string Status()
    {
        try
        {
            string body = Ask("/status", "GET");
            // Looks for the quoted word anywhere in the body instead of parsing JSON. Because
            // "ready" is checked first, a body containing both words reports ready.
            if (body.Contains("\"ready\"")) return "Taltelor Voices is ready";
            if (body.Contains("\"failed\"")) return "Taltelor Voices can't download its voice model";
            return "Taltelor Voices is getting ready";
        }
        catch (Exception)
        {
            // Any exception, such as a refused connection while the service is still launching, is
            // reported as starting.
            return "Taltelor Voices is starting";
        }
    }

    static string Version()
    {
        try
        {
            // Captures the digits and dots of a compact "version":"x.y.z" pair. Whitespace after
            // the colon makes the match fail, and the result is then "unknown".
            Match m = Regex.Match(Ask("/health", "GET"), "\"version\":\"([0-9.]+)\"");
            return m.Success ? m.Groups[1].Value : "unknown";
        }
        catch (Exception) { return "unknown"; }
    }

    static void Show()
    {
        // Mono no longer hands a URL given to shell execute on to xdg-open, so on Linux the tray
        // starts xdg-open itself.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
            Process.Start(new ProcessStartInfo("xdg-open", Home) { UseShellExecute = false });
        else
            Process.Start(new ProcessStartInfo(Home) { UseShellExecute = true });
    }

    static void Quit()
    {
        try { Ask("/quit", "POST"); } catch (Exception) {}
        Application.Exit();
    }

    [STAThread]
    static void Main()
    {
        bool first;
        // The named mutex is held for the whole message loop. A second launch gets first == false
        // and returns at once.
        using (Mutex once = new Mutex(true, "BrideVex", out first))
        {
            if (!first) return;

            Application.EnableVisualStyles();
            string install = AppDomain.CurrentDomain.BaseDirectory;

            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem state = new ToolStripMenuItem(Status());
            state.Enabled = false;
            menu.Items.Add(state);
            menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem open = new ToolStripMenuItem("Open Taltelor Voices", null,
                delegate(object s, EventArgs e) { Show(); });
            open.Font = new Font(open.Font, FontStyle.Bold);
            menu.Items.Add(open);
            ToolStripMenuItem update = new ToolStripMenuItem("Update", null, delegate(object s, EventArgs e)
            {
                try { Ask("/update/install", "POST"); } catch (Exception) {}
            });
            // Stays hidden until a poll finds an available version.
            update.Visible = false;
            menu.Items.Add(update);
            menu.Items.Add("Quit", null, delegate(object s, EventArgs e) { Quit(); });
            menu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem version = new ToolStripMenuItem("Version " + Version());
            version.Enabled = false;
            menu.Items.Add(version);

            NotifyIcon icon = new NotifyIcon();
            icon.Icon = new Icon(Path.Combine(install, "icon.ico"));
            icon.Text = "Taltelor Voices";
            icon.ContextMenuStrip = menu;
            icon.Visible = true;
            icon.MouseClick += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) Show();
            };
            icon.BalloonTipClicked += delegate(object sender, EventArgs e) { Show(); };

            // Limits the update balloon to once per run. It is never reset, even if the update
            // later stops being reported.
            bool told = false;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 5000;
            timer.Tick += delegate(object sender, EventArgs e)
            {
                string text = Status();
                state.Text = text;
                version.Text = "Version " + Version();
                try
                {
                    string u = Ask("/update", "GET");
                    Match m = Regex.Match(u, "\"available\":\"([0-9.]+)\"");
                    // During a download or install, the item stays visible only while an available
                    // version is still reported. It is disabled so a second install request can't
                    // be sent.
                    bool working = u.Contains("\"downloading\"") || u.Contains("\"installing\"");
                    update.Visible = m.Success;
                    update.Enabled = !working;
                    update.Text = working ? "Updating..." : m.Success
                        ? "Update to version " + m.Groups[1].Value : "Update";
                    if (m.Success && !told)
                    {
                        told = true;
                        icon.ShowBalloonTip(8000, "Taltelor Voices",
                            "Version " + m.Groups[1].Value + " is ready. Right-click this icon to update.",
                            ToolTipIcon.Info);
                    }
                }
                catch (Exception) {}
                // Tray tooltip text is capped at 63 characters here, so a 70-character status
                // keeps only its first 63.
                icon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
            };
            timer.Start();

            // Hides and disposes the icon so it leaves the notification area when Quit ends the
            // message loop.
            Application.ApplicationExit += delegate(object sender, EventArgs e)
            {
                icon.Visible = false;
                icon.Dispose();
            };
            Application.Run();
        }
    }
}
