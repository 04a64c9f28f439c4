/*
 * Drives the Setup form end to end through reflection. The static setup points the hub URL at a
 * free loopback port, pins the SHA-256 of an in-memory agent zip, and puts a stubs folder first on
 * PATH, all before any form exists. Each test makes the form through its private constructor and
 * starts a short-lived HttpListener hub that serves a chosen status and body. It then clicks
 * install, pumps the message loop until the progress bar hides, and checks the status label, the
 * button texts and the files left behind. The hub in each using block is disposed before the next
 * one binds the same prefix.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One class, so xunit runs these tests in turn: they share the process's hub settings and forms.
public class SetupTests
{
    /// <summary>
    /// The true argument makes a missing Setup type fail the class at load instead of yielding
    /// null.
    /// </summary>
    private static readonly Type SetupType = Type.GetType("Setup, Setup", true);
    /// <summary>
    /// Static initializers run in text order before the static constructor, so HubUrl and Zip are
    /// ready when it sets the variables.
    /// </summary>
    private static readonly string HubUrl = "http://127.0.0.1:" + FreePort();
    private static readonly byte[] Zip = AgentZip();

    // SetupConfig reads its settings once per process, so they are set before any form is made.
    static SetupTests()
    {
        Environment.SetEnvironmentVariable("ZENVENIX_HUB_URL", HubUrl);
        // BitConverter gives dashed uppercase pairs, so bytes 0xAB,0x01 become "AB-01" and then
        // "ab01": a 64-character lowercase hex digest.
        Environment.SetEnvironmentVariable("ZENVENIX_ZIP_SHA256", BitConverter.ToString(SHA256.Create().ComputeHash(Zip)).Replace("-", "").ToLowerInvariant());
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        // PATH is searched in order, so programs in the stubs folder are found before the
        // system's.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose an unused port, which is read back and released for the hub.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // The agent's zip: its install.ps1 writes its arguments, or throws AGENT_THROWS when that is set.
    private static byte[] AgentZip()
    {
        MemoryStream memory = new MemoryStream();
        // leaveOpen keeps the stream usable; disposing the archive writes its directory, so
        // ToArray must follow the using block.
        using (ZipArchive archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
        using (StreamWriter writer = new StreamWriter(archive.CreateEntry("install.ps1").Open()))
            writer.Write("param($HubUrl, $DeviceName, [switch]$StartNow)\nif ($env:AGENT_THROWS) { throw $env:AGENT_THROWS }\n\"$HubUrl|$DeviceName|$StartNow\"\n");
        return memory.ToArray();
    }

    // A hub that answers the pinned zip's path with the given status and bytes, and 404 elsewhere.
    private static HttpListener Hub(int code, byte[] body)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(HubUrl + "/");
        listener.Start();
        new Thread(delegate ()
        {
            try
            {
                // Disposing the listener makes GetContext throw, and the empty catch then ends
                // this thread.
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // Only this exact path gets the chosen code and body, so Hub(404, Zip) still
                    // sends 404 there.
                    bool pinned = context.Request.Url.AbsolutePath == "/download/zenvenix-connect-agent-v0.12.1.zip";
                    context.Response.StatusCode = pinned ? code : 404;
                    if (pinned) context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return listener;
    }

    // The form as Main makes it: Setup's constructor is private.
    private static Form NewSetup()
    {
        // The second argument lets Activator call the private constructor.
        Form form = (Form)Activator.CreateInstance(SetupType, true);
        form.Show();
        // Showing and pumping once creates handles and runs load events before the controls are
        // read.
        Application.DoEvents();
        return form;
    }

    private static T Field<T>(Form form, string name)
    {
        // A wrong field name makes GetField return null and this line throw.
        return (T)SetupType.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    // Clicks the install button and pumps events until the run has ended; returns the status text.
    private static string Install(Form form)
    {
        Field<Button>(form, "install").PerformClick();
        ProgressBar progress = Field<ProgressBar>(form, "progress");
        Stopwatch watch = Stopwatch.StartNew();
        // A hidden progress bar marks the end of a run; the one-minute cap keeps a hung run from
        // blocking the suite.
        while (progress.Visible && watch.Elapsed < TimeSpan.FromMinutes(1)) { Application.DoEvents(); Thread.Sleep(20); }
        return Field<Label>(form, "status").Text;
    }

    [Fact]
    public void CancelClosesTheWindow()
    {
        Form form = NewSetup();
        Button close = Field<Button>(form, "close");
        Assert.Equal("Huỷ", close.Text);
        close.PerformClick();
        Application.DoEvents();
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void InstallRunsTheAgentsScript()
    {
        string log = Path.Combine(Path.GetTempPath(), "zenvenix-connect-setup.log");
        // Removing an older log lets the Contains check see only this run's output.
        File.Delete(log);
        Form form = NewSetup();
        using (HttpListener hub = Hub(200, Zip))
            Assert.Equal("✓ Cài đặt hoàn tất. ZenveNix Connect đã sẵn sàng.", Install(form));
        Assert.Equal("Đóng", Field<Button>(form, "close").Text);
        // The script's printed arguments reach the log: the test's hub URL, the machine name and
        // StartNow as True.
        Assert.Contains(HubUrl + "|" + Environment.MachineName + "|True", File.ReadAllText(log));
        // The per-process temp folder, named by process id, must be gone after success.
        Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "zenvenix-connect-setup-" + Process.GetCurrentProcess().Id)));
        form.Close();
    }

    [Fact]
    public void EachFailureShowsItsMessageAndRetryInstallsAgain()
    {
        Form form = NewSetup();
        using (HttpListener hub = Hub(404, Zip))
            Assert.Equal("Đã có phiên bản mới. Vui lòng tải lại bộ cài tại " + HubUrl + "/download", Install(form));
        Assert.Equal("Thử lại", Field<Button>(form, "install").Text);
        Assert.True(Field<Button>(form, "close").Visible);
        // A 200 with bytes that do not match the pinned hash gives the incomplete-download
        // message.
        using (HttpListener hub = Hub(200, Encoding.UTF8.GetBytes("not the pinned zip")))
            Assert.Equal("Dữ liệu tải về chưa trọn vẹn. Vui lòng thử lại.", Install(form));
        using (HttpListener hub = Hub(200, Zip))
        {
            // The thrown text has leading whitespace and a second line; only its first non-blank
            // line, trimmed, is expected as status.
            Environment.SetEnvironmentVariable("AGENT_THROWS", "\n  Dịch vụ chưa khởi động được.\nChi tiết");
            try { Assert.Equal("Dịch vụ chưa khởi động được.", Install(form)); }
            finally { Environment.SetEnvironmentVariable("AGENT_THROWS", null); }
        }
        // No hub is listening here, so the request fails as a lost connection.
        Assert.Equal("Chưa cài được do mất kết nối mạng. Vui lòng kiểm tra mạng rồi thử lại.", Install(form));
        // The same form then succeeds, so a retry after each failure installs again.
        using (HttpListener hub = Hub(200, Zip))
            Assert.Equal("✓ Cài đặt hoàn tất. ZenveNix Connect đã sẵn sàng.", Install(form));
        form.Close();
    }
}
