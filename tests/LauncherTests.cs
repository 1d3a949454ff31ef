/*
 * Runs the built launcher end to end under mono, with HOME, XDG_CONFIG_HOME and TMPDIR pointed
 * into a fresh temporary directory, and dismisses any dialog with xdotool while waiting. Each test
 * seeds, blocks or omits RustDesk2.toml there and then checks four things: the file's content, any
 * backup or temporary files, whether a dialog appeared, and whether the started client printed its
 * server and key lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Starts the built launcher as a user does, under Mono on the Xvfb display, in a fresh temporary HOME.
// One class: its tests run one at a time, so one launcher's dialog or RustDesk never meets another's.
public sealed class LauncherTests : IDisposable
{
    const string Host = "rustdesk.helpdesk.example", Key = "SERVER_PUBLIC_KEY_PLACEHOLDER";
    /// <summary>
    /// The launcher's Debug net48 build is reached four folders above the test output folder, so it
    /// must be built before these tests run.
    /// </summary>
    static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/Launcher.exe");
    /// <summary>
    /// xUnit makes a new instance for each test, so each launch gets its own empty home.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("dorvara-").FullName;
    string Dir => Path.Combine(home, ".config", "RustDesk", "config");
    string Cfg => Path.Combine(Dir, "RustDesk2.toml");

    public void Dispose() => Directory.Delete(home, true);

    // Returns what the launcher and the client it started printed, and whether a dialog was shown (answered OK).
    (string output, bool dialog) Launch()
    {
        var start = new ProcessStartInfo("mono", Exe) { RedirectStandardOutput = true };
        start.Environment["HOME"] = home;
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        start.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName;
        using var launcher = Process.Start(start);
        bool dialog = false;
        // The launcher is polled every 250 ms, so at i == 240 about 60 seconds have passed; its
        // whole process tree is then killed and the test fails.
        for (int i = 0; !launcher.WaitForExit(250); i++)
        {
            if (i == 240) { launcher.Kill(true); Assert.Fail("the launcher did not end"); }
            // xdotool exits with 0 only if a visible window titled exactly "DORVARA Assistance"
            // was found and sent Return. A single success keeps the dialog flag true.
            var search = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"^DORVARA Assistance$\" key --window %1 Return") { RedirectStandardOutput = true, RedirectStandardError = true });
            search.WaitForExit();
            dialog |= search.ExitCode == 0;
        }
        return (launcher.StandardOutput.ReadToEnd(), dialog);
    }

    [Fact]
    public void ConfiguresNewUserAndStartsClient()
    {
        var (output, dialog) = Launch();
        Assert.False(dialog);
        // Only whitespace may surround these lines, so a new user's file must hold exactly this
        // top-level line and these three options, in this order.
        Assert.Matches($"^\\s*rendezvous_server = '{Host}'\\s*\\[options\\]\\s*custom-rendezvous-server = '{Host}'\\s*relay-server = '{Host}'\\s*key = '{Key}'\\s*$", File.ReadAllText(Cfg));
        // These are the lines the stub client prints, which shows it read the values the launcher
        // wrote.
        Assert.Contains($"custom-rendezvous-server = {Host}\nrelay-server = {Host}\nkey = {Key}\n", output);
        Assert.Empty(Directory.GetDirectories(Path.Combine(home, "tmp"), "DORVARA-Assistance-*"));
    }

    [Fact]
    public void RelaunchLeavesConfiguredFileAsItIs()
    {
        string first = Launch().output, written = File.ReadAllText(Cfg);
        string second = Launch().output;
        Assert.Equal(written, File.ReadAllText(Cfg));
        // A single file means the second run left neither a backup nor a temporary file.
        Assert.Single(Directory.GetFiles(Dir));
        Assert.Contains(Key, first);
        Assert.Contains(Key, second);
    }

    [Fact]
    public void MovesPublicServerConfigToHelpdeskAndKeepsBackup()
    {
        const string old = "rendezvous_server = 'rs-ny.rustdesk.com:21116'\nnat_type = 1\n\n[options]\nenable-lan-discovery = 'N'\n";
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Cfg, old);
        Assert.False(Launch().dialog);
        string cfg = File.ReadAllText(Cfg);
        foreach (string line in new[] { $"rendezvous_server = '{Host}'", "nat_type = 1", "[options]", "enable-lan-discovery = 'N'",
                                        $"custom-rendezvous-server = '{Host}'", $"relay-server = '{Host}'", $"key = '{Key}'" })
            Assert.Contains(line + "\n", cfg);
        Assert.DoesNotContain("rs-ny", cfg);
        // The backup must hold the original text byte for byte.
        Assert.Equal(old, File.ReadAllText(Assert.Single(Directory.GetFiles(Dir, "RustDesk2.toml.dorvara-before-*.bak"))));
    }

    [Theory]
    [InlineData("[options]\ncustom-rendezvous-server = 'rustdesk.other.example'\n")]
    [InlineData("[options]\nkey = 'ANOTHER_KEY'\n")]
    [InlineData("rendezvous_server = 'rustdesk.other.example:21116'\n")]
    public void RefusesAnotherServerOrKeyAndChangesNothing(string old)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Cfg, old);
        var (output, dialog) = Launch();
        Assert.True(dialog);
        Assert.Equal(old, File.ReadAllText(Cfg));
        Assert.Single(Directory.GetFiles(Dir));
        Assert.Equal("", output);
    }

    [Fact]
    public void RefusesWhileRustDeskIsOpen()
    {
        string fake = Path.Combine(home, "rustdesk");
        // A copy of sleep named rustdesk stands for an open client for 60 seconds.
        File.Copy("/bin/sleep", fake);
        using var running = Process.Start(fake, "60");
        try
        {
            var (output, dialog) = Launch();
            Assert.True(dialog);
            Assert.False(Directory.Exists(Dir));
            Assert.Equal("", output);
        }
        finally { running.Kill(); }
    }

    [Fact]
    public void FailureWhileStartingShowsDialogAndLeavesNoTemporaryFile()
    {
        // Making a directory at the file's path makes writing the configuration fail.
        Directory.CreateDirectory(Cfg);
        var (output, dialog) = Launch();
        Assert.True(dialog);
        Assert.Empty(Directory.GetFiles(Dir, "RustDesk2.toml.dorvara-new-*"));
        Assert.Equal("", output);
    }
}
