/*
 * Starts the installer window and turns four optional command-line switches into its constructor
 * flags; any other argument is ignored.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace TaldaTra.Bootstrapper;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // A switch counts only when an argument equals it whole, ignoring case, so "/SILENT" sets
        // it but "/silent:yes" does not.
        bool HasArgument(string name) => args.Any(arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallerForm(
            HasArgument("/silent"),
            HasArgument("/update"),
            HasArgument("/skipcleanup"),
            HasArgument("/peruserrelaunch")));
    }
}
