/*
 * Installs the application by extracting an embedded setup executable and running it, either
 * silently or behind a borderless splash window. In silent mode Main calls Install directly.
 * Otherwise Install runs on a worker task once the splash has been shown, and a failure opens a
 * message box that points to the log. Install copies the payload into a fresh temporary folder,
 * forwards the re-quoted arguments with a forced silent switch, optionally starts the installed
 * app through Update.exe, and always deletes the folder. Nonzero exit codes from either child
 * process become the launcher's own exit code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class SetupLauncher
{
    /// <summary>
    /// Shared by Log and the failure message, so the user is pointed at the same file that was
    /// written.
    /// </summary>
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MagoLocalInstaller",
        "installer.log");

    /// <summary>
    /// Matching is exact apart from case, so "/SILENT" counts but "--silent=true" does not.
    /// </summary>
    private static bool IsSilent(string[] args)

    {
        return args.Any(arg => arg.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||

                               arg.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||

                               arg.Equals("-s", StringComparison.OrdinalIgnoreCase));

    }



    [STAThread]

    private static int Main(string[] args)

    {

        // The silent path creates no window and passes launchApp as false, so the installed app is
        // not started.
        if (IsSilent(args))

            return Install(args, false);



        Application.EnableVisualStyles();

        Application.SetCompatibleTextRenderingDefault(false);

        // Stays 1 unless the Shown handler finishes and stores Install's result.
        var exitCode = 1;



        using (var splashStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InstallerSplash"))

        using (var splash = Image.FromStream(splashStream))

        using (var window = new Form())

        {

            window.Text          = "Installing Mago Local";

            window.ClientSize    = new Size(320, 320);

            window.StartPosition = FormStartPosition.CenterScreen;

            window.FormBorderStyle = FormBorderStyle.None;

            window.ControlBox      = false;

            // Magenta serves as the transparency key, so the background and any magenta pixels in
            // the splash are see-through and only the artwork appears.
            window.BackColor       = Color.Magenta;

            window.TransparencyKey = window.BackColor;

            window.ForeColor       = Color.White;

            window.Font     = new Font("Segoe UI", 10f);

            using (var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InstallerIcon"))

            {

                window.Icon = new Icon(iconStream);

            }



            var picture = new PictureBox

            {

                Image = splash,

                SizeMode = PictureBoxSizeMode.Normal,

                BackColor = Color.Transparent,

                Location = Point.Empty,

                Size = window.ClientSize

            };

            // Builds the caption as a path at the origin, then shifts it by its measured bounds.
            // This centres it horizontally and puts its top at y 284. For example, a width of 200
            // with X 2 gives an x shift of (320-200)/2-2 = 58. The black pen is stroked before the
            // white fill, so only the outer half of the 3px outline remains visible.
            picture.Paint += delegate(object sender, PaintEventArgs eventArgs)

            {

                eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                using (var path = new GraphicsPath())

                using (var family = new FontFamily("Segoe UI"))

                using (var outline = new Pen(Color.Black, 3f))

                using (var transform = new Matrix())

                {

                    path.AddString("Installing Mago...", family, (int)FontStyle.Bold,

                        18f, PointF.Empty, StringFormat.GenericDefault);

                    var bounds = path.GetBounds();

                    transform.Translate(

                        (picture.Width - bounds.Width) / 2f - bounds.X,

                        284f - bounds.Y);

                    path.Transform(transform);

                    outline.LineJoin = LineJoin.Round;

                    eventArgs.Graphics.DrawPath(outline, path);

                    eventArgs.Graphics.FillPath(Brushes.White, path);

                }

            };

            window.Controls.Add(picture);



            window.Shown += async delegate

            {

                // Let Windows paint the completed splash first. The managed
                // installer remains in-process, but the payload extraction and
                // Squirrel launch run behind the message pump.

                await Task.Yield();

                exitCode = await Task.Run(() => Install(args, true));

                if (exitCode != 0)

                    MessageBox.Show(window,

                        "Installation could not finish.\n\nDiagnostic log: " + LogPath,

                        "Mago Local installation failed",

                        MessageBoxButtons.OK,

                        MessageBoxIcon.Error);

                // Closing the window ends Application.Run, and Main then returns the stored exit
                // code.
                window.Close();
            };



            Application.Run(window);

        }



        return exitCode;

    }



    private static int Install(string[] args, bool launchApp)

    {

        // A GUID in "N" format makes the folder unique per run, which lets FileMode.CreateNew
        // below succeed.
        var root = Path.Combine(Path.GetTempPath(), "MagoLocalSetup-" + Guid.NewGuid().ToString("N"));

        try

        {

            Log("Preparing installer");

            Directory.CreateDirectory(root);

            var setup = Path.Combine(root, "Setup.exe");

            using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("InstallerPayload"))

            using (var output = new FileStream(setup, FileMode.CreateNew, FileAccess.Write, FileShare.None))

            {

                payload.CopyTo(output);

            }



            // Each argument is re-quoted so spaces and quotes survive. "--silent" is appended
            // unless a silent switch is already present.
            var arguments = string.Join(" ", args.Select(Quote));

            if (!IsSilent(args)) arguments += " --silent";

            Log("Starting installation");

            using (var install = Process.Start(new ProcessStartInfo(setup, arguments)

            {

                UseShellExecute = false,

                CreateNoWindow = true,

                WorkingDirectory = root

            }))

            {

                install.WaitForExit();

                Log("Installer exited with code " + install.ExitCode);

                // A failing setup returns its own code and skips the app launch.
                if (install.ExitCode != 0) return install.ExitCode;

            }



            if (launchApp)

            {

                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                var updateExe = Path.Combine(localAppData, "MagoLocal", "Update.exe");

                // Update.exe in the per-user MagoLocal folder is asked to start the app with a
                // first-run flag. A nonzero exit from it is reported as failure.
                using (var launch = Process.Start(new ProcessStartInfo(updateExe,

                    "--processStart mago-local.exe --process-start-args=--squirrel-firstrun")

                {

                    UseShellExecute = false,

                    CreateNoWindow = true,

                    WorkingDirectory = Path.GetDirectoryName(updateExe)

                }))

                {

                    launch.WaitForExit();

                    if (launch.ExitCode != 0) return launch.ExitCode;

                }

                Log("Installation finished; application launched");

            }

            return 0;

        }

        catch (Exception failure)

        {

            // Any exception, including a missing resource or executable, is logged with its stack
            // trace and mapped to exit code 1.
            Log(failure.ToString());

            return 1;

        }

        finally

        {

            // This runs after every return above. Cleanup errors are only logged, so they never
            // replace the result.
            try

            {

                if (Directory.Exists(root))

                    Directory.Delete(root, true);

            }

            catch (Exception cleanupFailure)

            {

                Log("Temporary installer cleanup: " + cleanupFailure.Message);

            }

        }

    }



    /// <summary>
    /// Follows the Windows command-line convention. Backslashes are literal unless they precede a
    /// quote. Before an embedded quote they are doubled plus one, so a\"b becomes "a\\\"b".
    /// Trailing ones are doubled because the closing quote follows, so C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static string Quote(string value)

    {

        var quoted = new System.Text.StringBuilder("\"");

        var backslashes = 0;

        foreach (var character in value)

        {

            if (character == '\\')

            {

                backslashes++;

                continue;

            }

            quoted.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);

            quoted.Append(character);

            backslashes = 0;

        }

        quoted.Append('\\', backslashes * 2);

        return quoted.Append('"').ToString();

    }



    /// <summary>
    /// Recreates the directory on every call and writes a round-trip UTC timestamp. Any failure is
    /// swallowed, so logging can never abort the install.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            File.AppendAllText(LogPath, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
        }
        catch { }
    }
}
