/*
 * Dispatches on the first argument: "--self-test" writes a self-check to the given path or to
 * self-check.json beside the executable, "--probe-ssl" runs the hardware probe, "--verify-ui" runs
 * UI checks, and otherwise the main window opens.
 */
using System.IO;
using SyreLor.Verification;

namespace SyreLor;
public static class Program
{
    [System.STAThread]
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--self-test")
        {
            string output = args.Length > 1 ? args[1] : Path.Combine(System.AppContext.BaseDirectory,"self-check.json");
            return SelfCheck.Run(output);
        }
        // Without a path argument, "--probe-ssl" falls through to the later branches and ends up
        // opening the main window.
        if (args.Length > 1 && args[0] == "--probe-ssl") return HardwareProbe.Run(args[1]);
        // The Application is created before the "--verify-ui" branch, so UI checks run with an
        // Application instance present.
        var app = new System.Windows.Application();
        if (args.Length > 0 && args[0] == "--verify-ui")
        {
            var dir = args.Length > 1 ? args[1] : System.AppContext.BaseDirectory;
            return UiCheck.Run(dir);
        }
        return app.Run(new SyreLor.Ui.MainWindow());
    }
}
