/// <summary>
/// Runs the agent setup either headless or through a small dialog. With --quiet it chooses
/// uninstall, repair or install from the arguments, runs that choice through SetupGate.Run under
/// the same global name the dialog uses, and reports only through the exit code; install reads the
/// enrollment token from the first line of standard input. Without --quiet it builds a fixed dialog
/// whose three buttons all go through the local Run helper. Run disables the buttons and sets a
/// working flag that blocks closing, then locks Install again whenever an existing service or
/// identity file is found.
/// </summary>
internal class Program
{
    static async Task Main(string[] args)
    {
        if (args.Contains("--quiet"))
        {
            try
            {
                await ElevateAdmin.SetupGate.Run(async () =>
                {
                    if (args.Contains("--update-envelope"))
                    {
                        // An update envelope permits only a plain repair, so a missing --repair or
                        // any --uninstall or --purge-data throws before anything changes; the
                        // generic catch then sets exit code 1.
                        if (!args.Contains("--repair") || args.Contains("--uninstall") || args.Contains("--purge-data"))
                            throw new InvalidDataException("Automatic updates may only repair the agent");
                        var ix = Array.IndexOf(args, "--update-envelope");
                        // The manifest is the argument right after the flag, so a flag given as
                        // the last argument (ix + 1 == args.Length) throws. Verification happens
                        // before the operation runs.
                        if (ix + 1 >= args.Length) throw new InvalidDataException("Missing update manifest");
                        ElevateAdmin.Setup.Installer.VerifyAutomaticUpdate(args[ix + 1]);
                    }
                    // Uninstall takes precedence when both --uninstall and --repair are present,
                    // and progress messages are discarded in quiet mode.
                    if (args.Contains("--uninstall"))
                        ElevateAdmin.Setup.Installer.Uninstall(args.Contains("--purge-data"), _ => { });
                    else if (args.Contains("--repair"))
                        await ElevateAdmin.Setup.Installer.Repair(_ => { });
                    else
                    {
                        var ix = Array.IndexOf(args, "--server");
                        // For example, "--quiet --server X" uses X, while "--server" given as the
                        // last argument falls back to the built-in default.
                        var server = ix >= 0 && ix + 1 < args.Length ? args[ix + 1] : "https://calsatoradmin.calsator.example";
                        using var input = new StreamReader(Console.OpenStandardInput());
                        // The token comes from standard input rather than the command line. A
                        // closed input gives null, which becomes an empty string before trimming.
                        var token = await input.ReadLineAsync() ?? "";
                        await ElevateAdmin.Setup.Installer.Install(server, token.Trim(), _ => { });
                    }
                    // "installed" is reported only after the chosen operation returned without
                    // throwing.
                    if (args.Contains("--update-envelope")) ElevateAdmin.Setup.Installer.UpdateResult("installed");
                }, "Global\\ElevateAdminSetup");
                Environment.ExitCode = 0;
                return;
            }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1618)
            {
                // Exit code 1618 is passed through unchanged so a caller can tell it apart from
                // the generic failure code 1.
                Environment.ExitCode = 1618; return;
            }
            catch
            {
                // The failure report is wrapped in its own catch, so an error while reporting
                // cannot replace exit code 1.
                if (args.Contains("--update-envelope")) { try { ElevateAdmin.Setup.Installer.UpdateResult("failed"); } catch { } }
                Environment.ExitCode = 1; return;
            }
        }
        ApplicationConfiguration.Initialize();
        var form = new Form
        {
            Text = "Elevate Admin — Audit Agent Setup 0.4.6", Width = 620, Height = 465,
            StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false
        };
        var title = new Label { Text = "Elevate Admin • Windows x64 audit preview", Left = 24, Top = 24, Width = 560, Height = 30, Font = new System.Drawing.Font("Segoe UI", 14) };
        var body = new Label
        {
            Text = "Reports inventory and process observations, accepts authenticated diagnostic actions, and discovers an existing RustDesk service for graphical support. Native UAC elevation and blocking remain unavailable.",
            Left = 24, Top = 65, Width = 550, Height = 52
        };
        var url = new TextBox { Text = "https://calsatoradmin.calsator.example", Left = 24, Top = 140, Width = 550 };
        var token = new TextBox { PlaceholderText = "New installation only: enrollment token (not needed for upgrades)", UseSystemPasswordChar = true, Left = 24, Top = 180, Width = 550 };
        var install = new Button { Text = "Install audit agent", Left = 24, Top = 225, Width = 170, Height = 36 };
        var repair = new Button { Text = "Repair / upgrade", Left = 204, Top = 225, Width = 170, Height = 36 };
        var uninstall = new Button { Text = "Uninstall", Left = 384, Top = 225, Width = 170, Height = 36 };
        var purge = new CheckBox { Text = "Erase local identity and queued observations on uninstall", Left = 24, Top = 280, Width = 550, Height = 28 };
        var result = new Label { Left = 24, Top = 320, Width = 550, Height = 85 };
        form.Controls.AddRange(new Control[]{title, body, url, token, install, repair, uninstall, purge, result});
        // Detection errors are swallowed so the dialog still opens. A found service or identity
        // file disables the token box and Install, which leaves Repair and Uninstall.
        try {
            if (ElevateAdmin.WindowsService.Installed() || System.IO.File.Exists(ElevateAdmin.IdentityStore.FilePath)) {
                token.Enabled = false; install.Enabled = false;
                result.Text = "Existing endpoint detected. Click Repair / upgrade. No token required; identity is retained.";
            }
        } catch { }
        var working = false;
        // While an operation runs, closing is cancelled and a status message is shown instead.
        form.FormClosing += (_, e) => {
            if (!working) return;
            e.Cancel = true;
            Status("Wait for the current installation operation to complete before closing.");
        };
        // Every button goes through this helper, so operations never overlap in one dialog, and
        // the shared gate name serialises them against quiet runs too.
        async Task Run(Func<Task> operation)
        {
            working = true;
            foreach (var b in new[] { install, repair, uninstall }) b.Enabled = false;
            try
            {
                await ElevateAdmin.SetupGate.Run(operation, "Global\\ElevateAdminSetup");
                // The token is cleared only on success, so after a failure it stays in the box for
                // a retry.
                token.Clear();
            }
            catch (Exception ex)
            {
                // Win32, invalid-operation, argument and timeout errors show their own text. Any
                // other exception shows only its type name, which keeps its message out of the
                // dialog.
                result.Text = ex is System.ComponentModel.Win32Exception w ? $"Windows error {w.NativeErrorCode}: {w.Message}. No enrollment token is required for Repair / upgrade." :
                    ex is InvalidOperationException or ArgumentException or TimeoutException ? ex.Message :
                    "Operation failed: " + ex.GetType().Name + ". Identity is retained after partial enrollment; use Repair / upgrade.";
            }
            finally
            {
                working = false;
                foreach (var b in new[] { install, repair, uninstall }) b.Enabled = true;
                token.Enabled = true;
                // The check is repeated after every operation. If the identity file remains after
                // an uninstall without erase, Install stays disabled.
                try { if (ElevateAdmin.WindowsService.Installed() || System.IO.File.Exists(ElevateAdmin.IdentityStore.FilePath)) { install.Enabled = false; token.Enabled = false; } } catch { }
            }
        }
        async void InstallClick(object? _, EventArgs __)
        {
            // Both values are read here on the UI thread, so the operation itself never touches
            // the controls.
            var server = url.Text; var enrollment = token.Text.Trim();
            await Run(() => ElevateAdmin.Setup.Installer.Install(server, enrollment, Status));
        }
        async void RepairClick(object? _, EventArgs __) => await Run(() => ElevateAdmin.Setup.Installer.Repair(Status));
        async void UninstallClick(object? _, EventArgs __)
        {
            // Anything other than Yes returns before the buttons are touched.
            if (MessageBox.Show(form, "Stop and remove only ElevateAdminAgent? Other services are unchanged.", "Remove Elevate Admin", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // The checkbox is read before Run starts, so changing it during the removal has no
            // effect.
            var erase = purge.Checked;
            // Uninstall is synchronous, so it is wrapped in a lambda that returns an already
            // completed task.
            await Run(() => { ElevateAdmin.Setup.Installer.Uninstall(erase, Status); return Task.CompletedTask; });
        }
        void Status(string message)
        {
            // Status can be called from outside the UI thread; BeginInvoke posts the update there
            // without waiting for it.
            if (form.InvokeRequired)
                form.BeginInvoke(() => result.Text = message);
            else
                result.Text = message;
        }
        install.Click += InstallClick;
        repair.Click += RepairClick;
        uninstall.Click += UninstallClick;
        // Outside quiet mode, --uninstall only shows this hint and does not start a removal.
        if (args.Contains("--uninstall")) result.Text = "Click Uninstall to remove ElevateAdminAgent. Local identity is retained unless you select erase.";
        Application.Run(form);
    }
}
