/*
 * Tests a tray program by running its real Main inside a separate AppDomain through Host, while
 * each TrayTests instance plays the local HTTP service on port 17880. Host starts Main on an STA
 * background thread, waits for its seven-item menu, and hands menu items back as
 * "Text|Available|Enabled" strings and clicks across the domain boundary. Run builds the domain,
 * runs one test, then ends and unloads the tray. Tests set replies before or during Run and check
 * the recorded routes afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Runs the real Main on an STA thread in an AppDomain of its own, and reads and clicks its menu.
public class Host : MarshalByRefObject
{
    Thread main;

    public static object Call(string name)
    {
        // Looks up type Tray in assembly Tray by reflection and invokes a static non-public method
        // with no arguments. It runs in the caller's domain, so StatusRules calling it directly
        // exercises Status and Version in the test domain itself.
        return Type.GetType("Tray, Tray").GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
    }

    static int Count()
    {
        // Returns 0 while no tool strip is found under the empty name, so Start can poll before
        // Main has built its menu.
        ToolStrip menu = ToolStripManager.FindToolStrip("");
        return menu == null ? 0 : menu.Items.Count;
    }

    // Returns whether Main made its whole menu.
    public bool Start()
    {
        main = new Thread(() => Call("Main")) { IsBackground = true };
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        while (main.IsAlive && Count() < 7) Thread.Sleep(50);
        // The wait loop also stops when Main's thread dies, as in OnlyOneInstanceRuns, so the
        // final count alone decides the result.
        return Count() == 7;
    }

    /// <summary>
    /// A timeout of 0 reports at once whether Main has returned, without blocking.
    /// </summary>
    public bool Ended(int milliseconds) { return main.Join(milliseconds); }

    public string Item(int index)
    {
        ToolStripItem item = ToolStripManager.FindToolStrip("").Items[index];
        // For example, an enabled but hidden item gives "Update|False|True".
        return item.Text + "|" + item.Available + "|" + item.Enabled;
    }

    public void Click(int index) { ToolStripManager.FindToolStrip("").Items[index].PerformClick(); }
}

// Each test is the voice service too: it answers each route with the reply set for it, and
// records what was asked.
public class TrayTests : IDisposable
{
    /// <summary>
    /// Keys are "METHOD /path", for example "POST /quit"; Serve reads them on its own thread, hence
    /// the concurrent types.
    /// </summary>
    readonly ConcurrentDictionary<string, string> replies = new ConcurrentDictionary<string, string>();
    readonly ConcurrentQueue<string> asked = new ConcurrentQueue<string>();
    readonly HttpListener service = new HttpListener();

    public TrayTests()
    {
        service.Prefixes.Add("http://127.0.0.1:17880/");
        service.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        // Default reply so Main sees a ready service unless a test overrides it.
        replies["GET /status"] = "{\"status\":\"ready\"}";
    }

    void Serve()
    {
        // GetContext throws once the listener is stopped or closed, and the empty catch ends the
        // serving thread quietly.
        try
        {
            while (true)
            {
                HttpListenerContext context = service.GetContext();
                string route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath, reply;
                asked.Enqueue(route);
                // An unset route gets 404 with an empty body, because reply stays null.
                if (!replies.TryGetValue(route, out reply)) context.Response.StatusCode = 404;
                context.Response.Close(Encoding.UTF8.GetBytes(reply ?? ""), false);
            }
        }
        catch (Exception) {}
    }

    public void Dispose() { service.Close(); }

    static void Run(Action<Host> test)
    {
        AppDomain domain = AppDomain.CreateDomain("tray", null, AppDomain.CurrentDomain.SetupInformation);
        Host host = (Host)domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName);
        try { test(host); }
        finally
        {
            // Item 4 is the one QuitTellsTheServiceAndEnds clicks to end the tray, so a tray left
            // running is shut down this way.
            if (!host.Ended(0)) host.Click(4);
            // A tray that did not end can't be unloaded.
            if (host.Ended(5000)) AppDomain.Unload(domain);
        }
    }

    // Reads until it sees what is expected, for up to three ticks of the tray's 5 s timer.
    static void Wait(string expected, Func<string> read)
    {
        for (int i = 0; i < 150 && read() != expected; i++) Thread.Sleep(100);
        // Reads once more after the loop so a timeout reports the last value seen.
        Assert.Equal(expected, read());
    }

    [Fact]
    public void StartShowsStatusAndVersion()
    {
        replies["GET /health"] = "{\"status\":\"ok\",\"version\":\"2.3.4\"}";
        Run(host =>
        {
            Assert.True(host.Start());
            Assert.EndsWith(" is ready|True|False", host.Item(0));
            Assert.Equal("Version 2.3.4|True|False", host.Item(6));
        });
    }

    [Fact]
    public void StatusRules()
    {
        replies["GET /status"] = "{\"status\":\"failed\"}";
        Assert.EndsWith(" can't download its voice model", (string)Host.Call("Status"));
        replies["GET /status"] = "{\"status\":\"downloading\"}";
        Assert.EndsWith(" is getting ready", (string)Host.Call("Status"));
        // With the listener stopped every request fails, so Status falls back to "is starting" and
        // Version to "unknown".
        service.Stop();
        Assert.EndsWith(" is starting", (string)Host.Call("Status"));
        Assert.Equal("unknown", Host.Call("Version"));
    }

    [Fact]
    public void UpdateIsOfferedStartedAndHidden()
    {
        replies["GET /update"] = "{\"state\":\"idle\",\"available\":\"1.1.0\"}";
        Run(host =>
        {
            host.Start();
            Wait("Update to version 1.1.0|True|True", () => host.Item(3));
            host.Click(3);
            Assert.Contains("POST /update/install", asked);
            replies["GET /update"] = "{\"state\":\"downloading\",\"available\":\"1.1.0\"}";
            Wait("Updating...|True|False", () => host.Item(3));
            replies["GET /update"] = "{\"state\":\"idle\"}";
            Wait("Update|False|True", () => host.Item(3));
        });
    }

    [Fact]
    public void OpenShowsTheServicePage()
    {
        // The temp file receives whatever URL the script is given as its first argument.
        string opened = Path.GetTempFileName(), browser = opened + ".sh";
        File.WriteAllText(browser, "echo \"$1\" > " + opened);
        // With no desktop, xdg-open hands the page to $BROWSER.
        Environment.SetEnvironmentVariable("BROWSER", "sh " + browser);
        Run(host =>
        {
            host.Start();
            host.Click(2);
            Wait("http://127.0.0.1:17880", () => File.ReadAllText(opened).Trim());
            Assert.False(host.Ended(0));
        });
    }

    [Fact]
    public void QuitTellsTheServiceAndEnds()
    {
        Action<Host> quit = host =>
        {
            host.Start();
            host.Click(4);
            Assert.True(host.Ended(5000));
        };
        Run(quit);
        Assert.Contains("POST /quit", asked);
        service.Stop();
        // Repeats quitting with no service, checking that the tray still ends when the POST fails.
        Run(quit);
    }

    [Fact]
    public void OnlyOneInstanceRuns()
    {
        // Holding the named mutex here makes Main find another instance and return before building
        // its menu.
        using (Mutex other = new Mutex(true, "BrideVex"))
        {
            Run(host =>
            {
                Assert.False(host.Start());
                Assert.True(host.Ended(0));
            });
            other.ReleaseMutex();
        }
    }
}
