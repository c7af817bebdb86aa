using System.Diagnostics;
using System.IO.Compression;
using Xunit;

// Runs the built setup program as a user does, through the start command stubs/run, with a TMPDIR and an
// XDG_DATA_HOME of each test's own. All but the check mode need an X display: .ci/run runs the tests under xvfb-run.
public class SetupTests
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Built = Path.Combine(Root, "src/bin/Debug/net48/Setup.exe");
    static readonly string Plain = Path.Combine(Root, "src/obj/Debug/net48/Setup.exe");
    const string Manifest = "extension/manifest.json", Script = "runtime/setup-bundled.ps1";

    readonly string temp = Directory.CreateTempSubdirectory().FullName, data = Directory.CreateTempSubdirectory().FullName;

    Process Start(string exe, string arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(Root, "stubs/run"), arguments) { RedirectStandardOutput = true };
        start.Environment["SETUP_EXE"] = exe;
        start.Environment["TMPDIR"] = temp;
        start.Environment["XDG_DATA_HOME"] = data;
        return Process.Start(start)!;
    }

    int Run(string exe, string arguments)
    {
        using var process = Start(exe, arguments);
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    // Lays a package out as the build does: the compiled exe from obj/, a zip of the entries, the zip's length (or
    // the one given), then the footer.
    string Package(long? length, params (string Name, string Text)[] entries)
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
        var path = Path.Combine(temp, Guid.NewGuid() + ".exe");
        File.WriteAllBytes(path, [.. File.ReadAllBytes(Plain), .. zip.ToArray(), .. BitConverter.GetBytes(length ?? zip.Length), .. "DORRIRA-PACKAGE-01"u8]);
        return path;
    }

    string Log(string name) => File.ReadAllText(Directory.GetFiles(temp, "*" + name).Single());

    // Clicks the first visible window whose name matches, once it shows, then does the xdotool commands that follow.
    static void Click(string name, params string[] then) =>
        Process.Start("timeout", ["60", "xdotool", "search", "--sync", "--onlyvisible", "--name", name, "mousemove", "--window", "%1", "5", "5", "click", "1", .. then]).WaitForExit();

    [Fact]
    public void VerifyPackage_PassesTheBuiltPackage() => Assert.Equal(0, Run(Built, "--verify-package"));

    [Fact]
    public void VerifyPackage_RefusesAnIncompleteOrDamagedPackage()
    {
        Assert.Equal(1, Run(Package(null, (Manifest, "{}")), "--verify-package"));
        Assert.Contains("Incomplete package", Log("verify.log"));
        Assert.Equal(1, Run(Plain, "--verify-package"));
        Assert.Equal(1, Run(Package(1L << 40, (Manifest, "{}"), (Script, "")), "--verify-package"));
        Assert.Equal(0, Run(Package(null, (@"extension\manifest.json", "{}"), (@"runtime\setup-bundled.ps1", "")), "--verify-package"));
    }

    [Fact]
    public void Silent_InstallsTheExtensionAndRegistersTheRuntime()
    {
        Assert.Equal(0, Run(Built, "--silent"));
        Assert.Single(Directory.GetFiles(data, "manifest.json", SearchOption.AllDirectories), path => path.EndsWith("/Extension/manifest.json"));
        Assert.Single(Directory.GetFiles(data, "*.runtime.json", SearchOption.AllDirectories), path => Path.GetFileName(Path.GetDirectoryName(path)) == "Runtime");
        Assert.Empty(Directory.GetDirectories(temp));
    }

    [Fact]
    public void Install_FailsWhenTheScriptFailsOrRegistersNothing()
    {
        Assert.Equal(1, Run(Package(null, (Manifest, "{}"), (Script, "'step one'; exit 3")), "--silent"));
        Assert.Contains("step one", Log("install.log"));
        Assert.Equal(1, Run(Package(null, (Manifest, "{}"), (Script, "'step one'")), "--silent"));
        Assert.Contains("IOException", Log("install.log"));
    }

    [Fact]
    public void Window_InstallsThenItsShortcutsOpenTheBrowsersAndCopyTheFolder()
    {
        using var setup = Start(Built, "");
        Click(" / ");
        Click("Edge$");
        // Clicks Chrome, then the copy button that stands just left of it.
        Click("Chrome$", "mousemove_relative", "--", "-15", "0", "click", "1");
        var clipboard = new ProcessStartInfo("xclip", "-o -selection clipboard") { RedirectStandardOutput = true };
        var copied = Process.Start(clipboard)!.StandardOutput.ReadToEnd();
        setup.Kill(true);
        var output = setup.StandardOutput.ReadToEnd();
        Assert.Equal(Path.GetDirectoryName(Directory.GetFiles(data, "manifest.json", SearchOption.AllDirectories).Single()), copied);
        Assert.Contains("chrome.exe opened chrome://extensions/", output);
        Assert.Contains("msedge.exe opened edge://extensions/", output);
    }
}
