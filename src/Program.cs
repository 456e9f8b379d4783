/*
 * Entry point that handles two kinds of start. A recognised first argument runs a one-shot command
 * and returns that command's exit code. With no such argument, a named mutex lets only one window
 * instance run, and a second launch brings the first instance to the front and exits with 0.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Illustrator2BrisaRa.App
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The checks run in order and the first match wins. --shot and --formshot also need a
            // second argument; with only one argument they fall through to the normal windowed
            // start.
            if (args.Length > 0 && string.Equals(args[0], "--selftest", StringComparison.OrdinalIgnoreCase))
                return SelfTest.Run(args.Skip(1).ToArray());
            if (args.Length > 0 && string.Equals(args[0], "--uninstall", StringComparison.OrdinalIgnoreCase))
                return Uninstaller.Run(args);
            if (args.Length > 0 && string.Equals(args[0], "--install-script", StringComparison.OrdinalIgnoreCase))
                return MenuScriptInstaller.Copy();
            if (args.Length > 1 && string.Equals(args[0], "--shot", StringComparison.OrdinalIgnoreCase))
                return ScreenShots.Run(args[1]);
            if (args.Length > 1 && string.Equals(args[0], "--formshot", StringComparison.OrdinalIgnoreCase))
                return ScreenShots.FormShot(args[1]);
            if (args.Length > 0 && string.Equals(args[0], "--apitest", StringComparison.OrdinalIgnoreCase))
                return ApiTest.Run(args.Skip(1).ToArray());
            bool created;
            // The mutex stays held while app.Run blocks, because it is disposed only when the
            // using block ends, after the main window closes.
            using (new Mutex(true, "Illustrator2BrisaRa.SingleInstance", out created))
            {
                if (!created)
                {
                    SingleInstance.BringExistingToFront();
                    return 0;
                }
                Application app = new Application();
                Theme.Apply();
                return app.Run(new MainWindow());
            }
        }
    }
}
