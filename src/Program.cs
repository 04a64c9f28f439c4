/*
 * Shows a fixed-size setup dialog that, when confirmed, downloads a versioned agent zip from a
 * configurable hub, checks its SHA-256 against an expected hash, extracts it and runs the bundled
 * install.ps1 through PowerShell. The constructor builds the controls, and Start hides the buttons
 * and hands the work to a background thread running Run. Run changes controls only through Ui and
 * Say, so every update happens on the UI thread. Any exception in Run becomes the status text and
 * brings back a retry button. The hub address and the expected hash can be overridden by
 * environment variables, which are read once when SetupConfig is initialized.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class SetupConfig
{
    public static readonly string HubUrl = Environment.GetEnvironmentVariable("ZENVENIX_HUB_URL") ?? "https://connect.hub.example";
    public const string Version = "0.12.1";
    /// <summary>
    /// The version is built into the file name, so the download path changes with Version; Run
    /// treats a 404 on that path as a sign that a newer release has replaced it.
    /// </summary>
    public const string ZipFileName = "zenvenix-connect-agent-v" + Version + ".zip";
    /// <summary>
    /// Run compares this against lowercase hex with no separators, so an override must use that
    /// exact form.
    /// </summary>
    public static readonly string ZipSha256 = Environment.GetEnvironmentVariable("ZENVENIX_ZIP_SHA256") ?? "9b283494320c9b53644c2538d434690052282614a3769a60b8e03031eae0333c";
}

internal class Setup : Form
{
    private readonly Button install = new Button();
    private readonly Button close = new Button();
    private readonly Label status = new Label();
    private readonly ProgressBar progress = new ProgressBar();

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new Setup());
    }

    private Setup()
    {
        Text = "Cài đặt ZenveNix Connect";
        Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(480, 246);
        BackColor = Color.FromArgb(244, 241, 234);
        // If icon extraction fails, the form keeps its default icon and setup goes on.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Label title = new Label { Text = "ZenveNix Connect", Font = new Font("Segoe UI Semibold", 16F), ForeColor = Color.FromArgb(168, 51, 31), Location = new Point(26, 20), AutoSize = true };
        Label version = new Label { Text = "Phiên bản " + SetupConfig.Version + " · ZenveNix IT", ForeColor = Color.FromArgb(87, 91, 99), Location = new Point(28, 56), AutoSize = true };
        Label note = new Label { Text = "Trợ lý ChatGPT làm việc ngay trên máy tính của bạn.", Location = new Point(28, 92), AutoSize = true };
        status.SetBounds(28, 126, 430, 44);
        status.ForeColor = Color.FromArgb(87, 91, 99);
        progress.SetBounds(28, 172, 424, 8);
        progress.Style = ProgressBarStyle.Marquee;
        progress.Visible = false;
        install.Text = "Cài đặt";
        install.SetBounds(246, 196, 104, 34);
        install.BackColor = Color.FromArgb(27, 28, 32);
        install.ForeColor = Color.White;
        install.FlatStyle = FlatStyle.Flat;
        close.Text = "Huỷ";
        close.SetBounds(358, 196, 94, 34);
        close.FlatStyle = FlatStyle.Flat;
        close.BackColor = Color.White;
        // Start can run again after a failure because the error handler makes this button visible
        // once more.
        install.Click += delegate { Start(); };
        close.Click += delegate { Close(); };
        AcceptButton = install;
        CancelButton = close;
        Controls.AddRange(new Control[] { title, version, note, status, progress, install, close });
    }

    private void Start()
    {
        // Hiding both buttons stops a second click from starting another worker while one is
        // running.
        install.Visible = false;
        close.Visible = false;
        status.ForeColor = Color.FromArgb(87, 91, 99);
        status.Text = "Đang chuẩn bị…";
        progress.Visible = true;
        // As a background thread, it does not keep the process alive if the form is closed.
        new Thread(Run) { IsBackground = true }.Start();
    }

    private void Ui(Action action)
    {
        // BeginInvoke queues the action and returns at once, so the worker never waits for the UI.
        BeginInvoke(new MethodInvoker(delegate { action(); }));
    }

    private void Say(string text)
    {
        Ui(delegate { status.Text = text; });
    }

    private void Run()
    {
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The folder name includes the process id. Any existing folder is deleted first,
            // because ExtractToDirectory throws when a target file already exists.
            string working = Path.Combine(Path.GetTempPath(), "zenvenix-connect-setup-" + Process.GetCurrentProcess().Id);
            if (Directory.Exists(working)) Directory.Delete(working, true);
            Directory.CreateDirectory(working);
            string zip = Path.Combine(working, SetupConfig.ZipFileName);
            string agent = Path.Combine(working, "agent");

            Say("Đang tải ZenveNix Connect…");
            try
            {
                new WebClient().DownloadFile(SetupConfig.HubUrl + "/download/" + SetupConfig.ZipFileName, zip);
            }
            catch (WebException e)
            {
                HttpWebResponse response = e.Response as HttpWebResponse;
                // Only a 404 produces the new-version message; every other WebException is
                // reported as a network problem.
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    throw new Exception("Đã có phiên bản mới. Vui lòng tải lại bộ cài tại " + SetupConfig.HubUrl.Replace("https://", "") + "/download");
                throw new Exception("Chưa cài được do mất kết nối mạng. Vui lòng kiểm tra mạng rồi thử lại.");
            }

            using (FileStream stream = File.OpenRead(zip))
            {
                // Hash bytes 0x9B,0x28 become "9B-28" from BitConverter and end up as "9b28", the
                // form the expected hash uses.
                string actual = BitConverter.ToString(SHA256.Create().ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (actual != SetupConfig.ZipSha256) throw new Exception("Dữ liệu tải về chưa trọn vẹn. Vui lòng thử lại.");
            }

            ZipFile.ExtractToDirectory(zip, agent);
            Say("Đang hoàn tất cài đặt…");
            // The try/catch inside the script turns any PowerShell error into exit code 1 and
            // writes its message to stderr, which Run reads below.
            string script = "[Console]::OutputEncoding=[Text.Encoding]::UTF8; try { & " + Quote(Path.Combine(agent, "install.ps1")) + " -HubUrl " + Quote(SetupConfig.HubUrl) + " -DeviceName " + Quote(Environment.MachineName) + " -StartNow; exit 0 } catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }";
            // Double quotes are escaped so the whole script stays a single -Command argument.
            ProcessStartInfo info = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"");
            info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardError = true;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.UTF8; info.StandardErrorEncoding = Encoding.UTF8;
            Process process = Process.Start(info);
            // stdout is read asynchronously while stderr is read synchronously, so neither pipe
            // fills up and blocks the child process.
            Task<string> output = process.StandardOutput.ReadToEndAsync(); string error = process.StandardError.ReadToEnd(); process.WaitForExit(); output.Wait();
            // The log sits outside the working folder, so it survives the cleanup below. It is
            // written with a BOM, and a failure to write it is ignored.
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "zenvenix-connect-setup.log"), output.Result + Environment.NewLine + error, new UTF8Encoding(true)); } catch { }
            // Cleanup runs before the exit-code check, so it happens on both success and script
            // failure, but not when an earlier step throws.
            try { Directory.Delete(working, true); } catch { }
            // The first non-blank stderr line is shown to the user; a generic message is used when
            // stderr is blank.
            if (process.ExitCode != 0) throw new Exception(FirstLine(error) ?? "Chưa cài đặt xong. Vui lòng thử lại.");
            Ui(delegate
            {
                progress.Visible = false;
                status.ForeColor = Color.FromArgb(45, 110, 82);
                status.Text = "✓ Cài đặt hoàn tất. ZenveNix Connect đã sẵn sàng.";
                close.Text = "Đóng"; close.Visible = true; close.Focus();
            });
        }
        catch (Exception e)
        {
            Ui(delegate
            {
                progress.Visible = false;
                status.ForeColor = Color.FromArgb(168, 51, 31); status.Text = e.Message;
                install.Text = "Thử lại"; install.Visible = true; close.Visible = true;
            });
        }
    }

    /// <summary>
    /// This builds a PowerShell single-quoted literal by doubling embedded quotes, so O'Neil
    /// becomes 'O''Neil'.
    /// </summary>
    private static string Quote(string value) { return "'" + value.Replace("'", "''") + "'"; }
    private static string FirstLine(string text)
    {
        // Lines are split on \n, and Trim removes a trailing \r. Text that is empty or only
        // whitespace returns null.
        foreach (string line in text.Split('\n'))
            if (line.Trim().Length > 0) return line.Trim();
        return null;
    }
}
