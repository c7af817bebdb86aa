/*
 * Installs a local runtime from a zip archive that is appended to this executable's own file. A
 * footer at the end of the file gives the archive's length and a fixed marker. OpenPackage reads
 * that footer, copies the archive into a temporary file, and hands the open stream to its caller.
 * With --verify-package, the program only checks that two required entries exist and reports the
 * result through its exit code. Otherwise a form extracts the archive, runs the bundled PowerShell
 * script and checks that the script produced its registration file.
 */
using System.Diagnostics;
using System.IO.Compression;

internal static class Program
{
    const string Footer = "DORRIRA-PACKAGE-01";

    [STAThread]
    static void Main(string[] args)
    {
        // Verify mode shows no window. Exit code 0 means both entries are present; any failure,
        // including a bad footer, writes the exception to a temp log and sets 1.
        if (args.Contains("--verify-package"))
        {
            try
            {
                using var stream = OpenPackage();
                using var archive = new ZipArchive(stream);
                // Entry names are normalised to forward slashes, so archives written with
                // backslash separators still match.
                var names = archive.Entries.Select(e => e.FullName.Replace('\\', '/')).ToHashSet();
                if (!names.Contains("extension/manifest.json") || !names.Contains("runtime/setup-bundled.ps1"))
                    throw new InvalidDataException("Incomplete package");
                Environment.ExitCode = 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "DorriRa-setup-verify.log"), ex.ToString());
                Environment.ExitCode = 1;
            }
            return;
        }
        ApplicationConfiguration.Initialize();
        // With --silent, the form installs while hidden and then closes itself.
        Application.Run(new SetupForm(args.Contains("--silent")));
    }

    /// <summary>
    /// The caller owns the returned stream, and disposing it deletes the temporary file because of
    /// DeleteOnClose.
    /// </summary>
    internal static Stream OpenPackage()
    {
        using var self = File.OpenRead(Application.ExecutablePath);
        var footer = System.Text.Encoding.ASCII.GetBytes(Footer);
        // The footer is the last 8 + 18 bytes: a little-endian Int64 payload length followed by
        // the ASCII marker, so the read starts 26 bytes before the end.
        self.Seek(-footer.Length - 8, SeekOrigin.End);
        using var reader = new BinaryReader(self, System.Text.Encoding.UTF8, true);
        var length = reader.ReadInt64();
        var marker = reader.ReadBytes(footer.Length);
        // The length must fit before the footer. For example, in a 10,000,000-byte file the
        // largest accepted length is 9,999,974.
        if (!marker.SequenceEqual(footer) || length <= 0 || length > self.Length - footer.Length - 8) throw new InvalidDataException("安装包数据不完整，请重新下载。");
        // The payload ends where the footer begins. With length 3,000,000 in that same file,
        // reading starts at offset 6,999,974.
        self.Seek(-footer.Length - 8 - length, SeekOrigin.End);
        var path = Path.Combine(Path.GetTempPath(), "DorriRa-payload-" + Guid.NewGuid() + ".zip");
        // A fresh GUID name with CreateNew means parallel runs never share or overwrite a payload
        // file.
        var temp = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1048576, FileOptions.DeleteOnClose);
        try
        {
            var buffer = new byte[1048576];
            var remaining = length;
            // The copy uses chunks of at most 1 MiB. For 3,000,000 bytes that is 1,048,576 +
            // 1,048,576 + 902,848, and a short file ends the loop with EndOfStreamException.
            while (remaining > 0)
            {
                var read = self.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (read == 0) throw new EndOfStreamException();
                temp.Write(buffer, 0, read);
                remaining -= read;
            }
            // The stream is rewound so ZipArchive reads from the start of the copied archive.
            temp.Position = 0;
            return temp;
        }
        catch
        {
            // On failure the stream is disposed, which deletes the partial file before the
            // exception is rethrown.
            temp.Dispose();
            throw;
        }
    }
}

sealed class SetupForm : Form
{
    readonly Label description;
    readonly Button install;
    readonly ProgressBar progress;
    readonly TextBox log;
    readonly FlowLayoutPanel actions;
    /// <summary>
    /// This flag is true only while InstallAsync runs, and it blocks closing the form during that
    /// time.
    /// </summary>
    bool installing;

    string InstalledRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorriRa");

    internal SetupForm(bool silent)
    {
        description = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 105, Text = "安装 DorriRa 本地运行环境\n\n只需安装一次。模型下载后，打开浏览器侧边栏即可使用。" };
        install = new Button { Text = "安装 / 修复", Width = 150, Height = 42 };
        progress = new ProgressBar { Dock = DockStyle.Top, Height = 18, Visible = false, Style = ProgressBarStyle.Marquee };
        log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Visible = false };
        actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 106 };
        Text = "DorriRa 安装"; Width = 720; Height = 550; Padding = new Padding(24); StartPosition = FormStartPosition.CenterScreen;
        Font = new("Microsoft YaHei UI", 10);
        MinimumSize = new(670, 550);
        // Docking is applied in reverse order of adding. The actions panel takes the bottom, then
        // the description and the progress bar stack at the top, and the log fills what remains.
        Controls.Add(log); Controls.Add(progress); Controls.Add(description); Controls.Add(actions);
        actions.Controls.Add(install);
        install.Click += async (_, _) => await InstallAsync();
        FormClosing += (_, e) => { if (installing) e.Cancel = true; };
        if (silent) { ShowInTaskbar = false; Opacity = 0; Shown += async (_, _) => { await InstallAsync(); Close(); }; }
    }

    /// <summary>
    /// Output handlers fire on background threads, so log writes are marshalled to the UI thread.
    /// </summary>
    void Report(string text) => BeginInvoke(() => log.AppendText(text + Environment.NewLine));

    async Task InstallAsync()
    {
        installing = true; install.Enabled = false; progress.Visible = true; log.Visible = true; log.Clear();
        description.Text = "正在安装，请稍候…\n模型和已有对话会保留。";
        // Each run extracts into a new GUID-named temp folder, which the finally block removes.
        var stage = Path.Combine(Path.GetTempPath(), "DorriRa-setup-" + Guid.NewGuid());
        try
        {
            await Task.Run(() =>
            {
                Report("正在解压内置模型引擎…");
                using var package = Program.OpenPackage();
                using var archive = new ZipArchive(package);
                archive.ExtractToDirectory(stage);
                Report("正在安装扩展与注册 Windows 运行时…");
                var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                // Removing PSModulePath stops the child PowerShell from inheriting this process's
                // module path.
                startInfo.Environment.Remove("PSModulePath");
                startInfo.Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Path.Combine(stage, "runtime", "setup-bundled.ps1") + "\"";
                using var process = new Process { StartInfo = startInfo };
                var output = new System.Collections.Concurrent.ConcurrentQueue<string>();
                process.OutputDataReceived += (_, e) => { if (e.Data is not null) { output.Enqueue(e.Data); Report(e.Data); } };
                process.ErrorDataReceived += (_, e) => { if (e.Data is not null) { output.Enqueue(e.Data); Report(e.Data); } };
                // Stdout and stderr both stream into the log and are also queued, so a non-zero
                // exit can include the full output in its message.
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("安装未完成，请查看下方日志。\n" + string.Join("\n", output));
                // A zero exit code alone is not success. The script must also have written this
                // registration file under the local app-data folder.
                if (!File.Exists(Path.Combine(InstalledRoot, "Runtime", "com.zalridor.chrome.runtime.json"))) throw new IOException("运行时注册文件未生成。");
            });
            description.Text = "安装完成，以后无需重复安装。\n\n首次使用：打开扩展管理页，开启开发者模式，加载下方扩展文件夹；\n然后在 DorriRa 设置中下载模型。更新时点一次扩展“重新加载”。";
            install.Text = "再次修复";
            AddAction("扩展文件夹", () => Open(Path.Combine(InstalledRoot, "Extension")));
            AddAction("复制文件夹路径", () => Clipboard.SetText(Path.Combine(InstalledRoot, "Extension")));
            AddAction("打开 Chrome", () => OpenBrowser("chrome.exe", "chrome://extensions/"));
            AddAction("打开 Edge", () => OpenBrowser("msedge.exe", "edge://extensions/"));
        }
        catch (Exception ex)
        {
            // Setting a non-zero exit code lets a silent run report failure to whatever launched
            // it.
            Environment.ExitCode = 1;
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "DorriRa-setup-install.log"), ex.ToString());
            description.Text = "安装失败：" + ex.Message; Report(ex.ToString());
        }
        finally
        {
            try
            {
                // Cleanup errors are swallowed so that they never hide the install result or leave
                // the button disabled.
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
            }
            catch
            {
            }
            progress.Visible = false; install.Enabled = true; installing = false;
        }
    }

    void AddAction(string name, Action action)
    {
        // Buttons are matched by their text, so repeated successful runs do not add duplicates.
        if (actions.Controls.OfType<Button>().Any(b => b.Text == name)) return;
        var button = new Button { Text = name, AutoSize = true, Height = 42 };
        // Failures in an action, such as a browser that cannot be found, are shown in a message
        // box instead of crashing the form.
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { MessageBox.Show(ex.Message, "DorriRa"); } };
        actions.Controls.Add(button);
    }
    static void Open(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    static void OpenBrowser(string name, string url) => Process.Start(new ProcessStartInfo(name, url) { UseShellExecute = true });
}

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        // Must run before any form is created, which Main ensures by calling it before
        // Application.Run.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
