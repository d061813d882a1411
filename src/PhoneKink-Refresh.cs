/*
 * Restarts Phone Link's processes for the current Windows session from a single small window. Main
 * holds a named mutex so only one copy runs per session, then shows RecoveryForm. The form starts
 * a refresh as soon as it appears, or waits for the button when "--preview" is passed. Recover
 * confirms the package is installed, kills matching processes in this session, waits for them to
 * exit, relaunches the app and polls until it reappears. The busy flag is shared by the button,
 * the Shown handler and FormClosing: it stops runs from overlapping and blocks closing mid-run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class RecoveryForm : Form
{
    /// <summary>
    /// Bare process names, compared case-insensitively, as GetProcessesByName expects them without
    /// an extension.
    /// </summary>
    private static readonly HashSet<string> Targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "PhoneExperienceHost", "YourPhoneAppProxyHost", "CrossDeviceService"
    };
    private readonly bool preview;
    private readonly Label status = new Label();
    private readonly Button action = new Button();
    private readonly Label detail = new Label();
    private readonly StringBuilder log = new StringBuilder();
    /// <summary>
    /// Set and cleared only inside Recover, whose awaits resume on the WinForms UI thread, so no
    /// lock guards it.
    /// </summary>
    private bool busy;

    public RecoveryForm(bool preview)
    {
        this.preview = preview;
        Text = "PhoneKink";
        ClientSize = new System.Drawing.Size(510, 330);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = System.Drawing.Color.FromArgb(20, 27, 39);
        ForeColor = System.Drawing.Color.White;
        Font = new System.Drawing.Font("Segoe UI", 10f);
        // A missing icon or logo resource throws here, so the form is never shown.
        using (var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PhoneKink.PhoneKink.ico"))
        {
            if (iconStream == null) { throw new InvalidOperationException("PhoneKink's embedded icon is missing."); }
            Icon = new System.Drawing.Icon(iconStream, 32, 32);
        }
        using (var logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PhoneKink.logo.png"))
        {
            if (logoStream == null) { throw new InvalidOperationException("Embedded logo missing."); }
            // The logo is copied into a new Bitmap because an Image from FromStream needs its
            // stream kept open; the copy lets both be disposed.
            using (var source = System.Drawing.Image.FromStream(logoStream))
            {
                var logo = new PictureBox { Location = new System.Drawing.Point(25, 24), Size = new System.Drawing.Size(78, 78), SizeMode = PictureBoxSizeMode.Zoom, Image = new System.Drawing.Bitmap(source) };
                var title = new Label { Text = "PhoneKink", Font = new System.Drawing.Font("Segoe UI", 25, System.Drawing.FontStyle.Bold), AutoSize = true, Location = new System.Drawing.Point(117, 24) };
                var subtitle = new Label { Text = "Give Phone Link a fresh connection.", AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(168, 191, 215), Location = new System.Drawing.Point(120, 76) };
                status.SetBounds(28, 128, 454, 55);
                status.Font = new System.Drawing.Font("Segoe UI", 13, System.Drawing.FontStyle.Bold);
                status.Text = "Ready to refresh";
                detail.SetBounds(28, 187, 454, 62);
                detail.Text = "Restarts Phone Link and its device broker.\nKeeps your pairing, messages, and settings.";
                detail.ForeColor = System.Drawing.Color.FromArgb(189, 202, 218);
                action.SetBounds(28, 265, 454, 40);
                action.Text = "Refresh Phone Link";
                action.BackColor = System.Drawing.Color.FromArgb(35, 151, 223);
                action.ForeColor = System.Drawing.Color.White;
                action.FlatStyle = FlatStyle.Flat;
                action.FlatAppearance.BorderSize = 0;
                action.Click += async (_, _) => await Recover();
                Controls.AddRange(new Control[] { logo, title, subtitle, status, detail, action });
                // Closing is refused while a refresh runs.
                FormClosing += (_, e) => { if (busy) { e.Cancel = true; } };
                // Without "--preview" the refresh starts unattended once the window is visible.
                Shown += async (_, _) => { if (!preview) { await Recover(); } };
            }
        }
    }

    /// <summary>
    /// The blocking wait runs on the thread pool so the UI stays responsive. A timeout becomes a
    /// TimeoutException, which Recover's catch shows to the user.
    /// </summary>
    private static async Task WaitForExit(Process process, int milliseconds)
    {
        if (!await Task.Run(() => process.WaitForExit(milliseconds))) { throw new TimeoutException("A Phone Link component did not respond in time. Please try again."); }
    }

    private async Task Recover()
    {
        if (busy) { return; }
        // The "o" format writes a round-trip ISO 8601 timestamp as the log's first line.
        busy = true; action.Enabled = false; log.Clear(); log.AppendLine(DateTimeOffset.Now.ToString("o"));
        try
        {
            var check = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            check.Arguments = "-NoProfile -NonInteractive -Command \"if (Get-AppxPackage -Name Microsoft.YourPhone) { 'PHONE_LINK_INSTALLED' }\"";
            using (var detector = Process.Start(check) ?? throw new Exception("Could not check Phone Link."))
            {
                // Both pipes are drained before waiting, so a full output buffer cannot stall
                // PowerShell until the 25-second timeout.
                var output = detector.StandardOutput.ReadToEndAsync();
                var error = detector.StandardError.ReadToEndAsync();
                await WaitForExit(detector, 25000);
                string result = await output; await error;
                // Only the marker on standard output counts; standard error is read but ignored.
                if (!result.Contains("PHONE_LINK_INSTALLED")) { throw new Exception("Phone Link is not installed for this Windows account."); }
            }
            status.Text = "Refreshing the connection…";
            detail.Text = "Phone Link will disconnect briefly and reopen.\nNo app data is being cleared.";
            // Only processes in this session are killed, which leaves other signed-in users
            // untouched.
            int session = Process.GetCurrentProcess().SessionId;
            var stopped = new List<Process>();
            try
            {
                foreach (string target in Targets)
                {
                    foreach (var process in Process.GetProcessesByName(target))
                    {
                        // A process that exits between enumeration and access throws
                        // InvalidOperationException and is skipped. Any other failure disposes the
                        // handle and aborts the run.
                        try
                        {
                            if (process.SessionId != session) { process.Dispose(); continue; }
                            process.Kill(); stopped.Add(process); log.AppendLine("Restart requested: " + target);
                        }
                        catch (InvalidOperationException) { process.Dispose(); }
                        catch { process.Dispose(); throw; }
                    }
                }
                // Each process gets up to 10 seconds, so three stopped processes can wait 30. The
                // finally below disposes every handle even if a wait times out.
                foreach (var process in stopped) { await WaitForExit(process, 10000); }
            }
            finally { foreach (var process in stopped) { process.Dispose(); } }
            await Task.Delay(1500);
            // Explorer opens the app by its AppsFolder ID. Its own handle, when one is returned,
            // is released at once.
            var launch = new ProcessStartInfo("explorer.exe") { UseShellExecute = true, Arguments = "shell:AppsFolder\\Microsoft.YourPhone_8wekyb3d8bbwe!App" };
            Process.Start(launch)?.Dispose();
            bool reopened = false;
            // Polls 20 times at 750 ms, about 15 seconds in all. Success is any
            // PhoneExperienceHost in this session.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                await Task.Delay(750);
                foreach (var process in Process.GetProcessesByName("PhoneExperienceHost"))
                {
                    using (process)
                    {
                        // A process that vanishes mid-check counts as not reopened.
                        try { reopened |= process.SessionId == session; }
                        catch (InvalidOperationException) { }
                    }
                }
                if (reopened) { break; }
            }
            if (!reopened) { throw new Exception("The connection components were stopped, but Phone Link did not reopen. Open Phone Link from Start, then try again if needed."); }
            status.Text = "Connection components refreshed";
            detail.Text = "Phone Link is open. Allow a moment to reconnect, then\ncheck that the battery level and newest texts update.";
            log.AppendLine("Phone Link reopened. Live phone syncing still requires verification.");
            action.Text = "Refresh again";
        }
        catch (Exception error)
        {
            // The user sees only the exception message; the full exception text, with its stack
            // trace, goes to the log.
            status.Text = "Couldn’t complete the refresh";
            detail.Text = error.Message;
            log.AppendLine(error.ToString());
            action.Text = "Try again";
        }
        finally
        {
            try
            {
                // The log is overwritten on each run at
                // LocalApplicationData\PhoneKink\last-refresh.log. A failed write is swallowed so
                // it cannot replace the refresh outcome.
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhoneKink");
                Directory.CreateDirectory(directory); File.WriteAllText(Path.Combine(directory, "last-refresh.log"), log.ToString());
            }
            catch { }
            busy = false; action.Enabled = true;
        }
    }
}

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The "Local\" prefix scopes the mutex to the session. A second launch finds it already
        // owned and exits without a window.
        using (var single = new Mutex(true, @"Local\PhoneKink.Recovery", out bool first))
        {
            if (!first) { return; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Preview mode needs the exact, case-sensitive argument "--preview".
            Application.Run(new RecoveryForm(Array.Exists(args, argument => argument == "--preview")));
        }
    }
}
