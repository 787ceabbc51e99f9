// Stand-in for Squirrel.Windows' Setup.exe of Mago Local, the native program that a
// release embeds in Setup.exe as InstallerPayload. No registry serves a runnable one.
// As the payload it installs a copy of itself as Update.exe into
// LocalApplicationData/MagoLocal; as that Update.exe, given --processStart, it prints
// the program it was asked to start, since there is no Mago Local app here.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

internal static class SquirrelSetup
{
    private const string StartArgsSwitch = "--process-start-args=";

    private static int Main(string[] args)
    {
        if (args.Length > 1 && args[0] == "--processStart")
        {
            var startArgs = args.Skip(2).FirstOrDefault(arg => arg.StartsWith(StartArgsSwitch));
            Console.WriteLine("Update.exe starting " + args[1] + " " +
                              (startArgs ?? StartArgsSwitch).Substring(StartArgsSwitch.Length));
            return 0;
        }

        foreach (var arg in args)
            Console.WriteLine("Setup.exe argument: " + arg);
        try
        {
            var appFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MagoLocal");
            Directory.CreateDirectory(appFolder);
            File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(appFolder, "Update.exe"), true);
            return 0;
        }
        catch (Exception failure)
        {
            Console.WriteLine("Setup.exe could not install: " + failure.Message);
            return 2;
        }
    }
}
