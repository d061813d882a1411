/*
 * Integration tests that run PhoneKink.exe either as a child mono process or by invoking its entry
 * point on a background thread, with PATH led by the stubs folder and XDG_DATA_HOME set to a fresh
 * temporary folder. StartPhoneLink runs the stubs folder's explorer.exe and waits for the three
 * component processes, and Refresh reads the log file the program writes. Tests compare process
 * ids from before and after a refresh, and Dispose kills whatever component processes remain so
 * the next test starts without them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share Phone Link's stand-in processes and the session's mutex, so they run one at a time
// in one class.
public sealed class PhoneKinkTests : IDisposable
{
    private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Four directories up from the build output, then into stubs.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(Output, "..", "..", "..", "..", "stubs"));
    /// <summary>
    /// Entry point invoked by reflection by the in-process tests.
    /// </summary>
    private static readonly MethodInfo Main = Assembly.LoadFrom(Path.Combine(Output, "PhoneKink.exe")).EntryPoint;
    private static readonly string[] Components = { "PhoneExperienceHost", "YourPhoneAppProxyHost", "CrossDeviceService" };
    private const string App = "Microsoft.YourPhone_8wekyb3d8bbwe!App";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty data folder.
    /// </summary>
    private readonly string data = Folder();

    private static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    /// <summary>
    /// Sorted so that two snapshots compare equal with Assert.Equal regardless of enumeration
    /// order.
    /// </summary>
    private static int[] Pids() => Components.SelectMany(Process.GetProcessesByName).Select(process => process.Id).OrderBy(id => id).ToArray();

    private static int[] WaitForPhoneLink()
    {
        // Polls up to 50 times at 100 ms, about 5 s, and may return fewer than three ids, so
        // callers assert the count.
        for (int attempt = 0; attempt < 50 && Pids().Length < 3; attempt++) { Thread.Sleep(100); }
        return Pids();
    }

    private Process Start(string file, string arguments, string apps = null)
    {
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
        // Colon is the Unix path separator; the stubs folder comes first, so its executables are
        // found before any others.
        start.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        // Only set when a test supplies a folder; passing an empty one makes the app appear
        // absent.
        if (apps != null) { start.EnvironmentVariables["APPS_FOLDER"] = apps; }
        return Process.Start(start);
    }

    private int[] StartPhoneLink()
    {
        using (var explorer = Start(Path.Combine(Stubs, "explorer.exe"), "shell:AppsFolder\\" + App)) { explorer.WaitForExit(); }
        var pids = WaitForPhoneLink();
        Assert.Equal(3, pids.Length);
        return pids;
    }

    // Runs the program as its users do, without --preview, and returns the log of the refresh it starts.
    private string Refresh(string apps = null)
    {
        string log = Path.Combine(data, "PhoneKink", "last-refresh.log");
        using (var program = Start("mono", "\"" + Path.Combine(Output, "PhoneKink.exe") + "\"", apps))
        {
            try
            {
                // Polls up to 400 times at 100 ms, then waits 300 ms more so the log is complete;
                // a log that never appears makes ReadAllText throw and fail the test.
                for (int attempt = 0; attempt < 400 && !File.Exists(log); attempt++) { Thread.Sleep(100); }
                Thread.Sleep(300);
                return File.ReadAllText(log);
            }
            finally { program.Kill(); program.WaitForExit(); }
        }
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException for a process that has already exited, which is
        // ignored.
        foreach (var process in Components.SelectMany(Process.GetProcessesByName)) { try { process.Kill(); } catch (InvalidOperationException) { } }
    }

    [Fact]
    public void RefreshRestartsPhoneLinksComponents()
    {
        var before = StartPhoneLink();
        string log = Refresh();
        foreach (string component in Components) { Assert.Contains("Restart requested: " + component, log); }
        Assert.Contains("Phone Link reopened", log);
        var after = WaitForPhoneLink();
        Assert.Equal(3, after.Length);
        // No id survives, so every component was replaced.
        Assert.Empty(after.Intersect(before));
    }

    [Fact]
    public void RefreshStopsNothingWhenPhoneLinkIsNotInstalled()
    {
        var before = StartPhoneLink();
        string log = Refresh(Folder());
        Assert.Contains("Phone Link is not installed for this Windows account.", log);
        Assert.DoesNotContain("Restart requested", log);
        // Identical ids show nothing was stopped or started.
        Assert.Equal(before, Pids());
    }

    [Fact]
    public void RefreshReportsPhoneLinkThatDoesNotReopen()
    {
        StartPhoneLink();
        string apps = Folder(), broken = Path.Combine(apps, App);
        // A script with only a shebang line, named after the app id, so launching it starts
        // nothing.
        File.WriteAllText(broken, "#!/bin/sh\n");
        using (var chmod = Process.Start("chmod", "+x \"" + broken + "\"")) { chmod.WaitForExit(); }
        Assert.Contains("Phone Link did not reopen", Refresh(apps));
    }

    [Fact]
    public void PreviewWaitsForTheButtonAndClosingWaitsForTheRefresh()
    {
        var before = StartPhoneLink();
        // Main runs inside this process, so the variables are set on it rather than on a child.
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var program = new Thread(() => Main.Invoke(null, new object[] { new[] { "--preview" } })) { IsBackground = true };
        program.Start();
        for (int attempt = 0; attempt < 100 && Application.OpenForms.Count == 0; attempt++) { Thread.Sleep(100); }
        var form = Application.OpenForms[0];
        var button = form.Controls.OfType<Button>().Single();
        // Unchanged ids after 2 s show the preview does nothing until the button is clicked.
        Thread.Sleep(2000);
        Assert.Equal(before, Pids());
        // Click and close run together on the form's thread; the thread still running a second
        // later shows closing waits for the refresh.
        form.Invoke((Action)(() => { button.PerformClick(); form.Close(); }));
        Assert.False(program.Join(1000));
        // The button is enabled again once the refresh finishes; waits up to 300 × 100 ms.
        for (int attempt = 0; attempt < 300 && !(bool)form.Invoke((Func<bool>)(() => button.Enabled)); attempt++) { Thread.Sleep(100); }
        Assert.Empty(WaitForPhoneLink().Intersect(before));
        form.Invoke((Action)form.Close);
        Assert.True(program.Join(5000));
    }

    [Fact]
    public void SecondCopyInTheSessionExitsAtOnce()
    {
        // Owning the named mutex first means Main must return within 5 s without throwing.
        using (new Mutex(true, @"Local\PhoneKink.Recovery", out _))
        {
            Exception error = null;
            var copy = new Thread(() => { try { Main.Invoke(null, new object[] { new string[0] }); } catch (Exception e) { error = e; } }) { IsBackground = true };
            copy.Start();
            Assert.True(copy.Join(5000));
            Assert.Null(error);
        }
    }
}
