/*
 * Turns the command line into an installer build: args[0] is the output folder, args[1] the main
 * package, and any further arguments are inline dependencies. It starts the build, polls its
 * progress every 100 ms until it reports completion, then finalizes it and prints each recorded
 * error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PackageBuilderSupport;

namespace Example
{
    // Builds an installer out of package files the way the calling program does.
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- OUTPUT_DIR MAIN_PACKAGE [PACKAGE...]");
                return 1;
            }
            string[] errors;
            bool finished;
            using (PackageInstaller installer = new PackageInstaller("Example Installer", "Installs the example product",
                                                                     "Example Product", "The example product", "1",
                                                                     args[1], true))
            {
                // Dependencies start at index 2 because the first two arguments are the output
                // folder and the main package.
                for (int i = 2; i < args.Length; i++)
                    installer.AddInlineDependency(args[i], false);
                installer.StartPackageInstallerBuild(out Task export, args[0], true);
                bool completed = false;
                while (!completed)
                {
                    installer.PollPackageInstallerBuild(ref export, false, out string text, out double percent, out completed, out _);
                    Console.WriteLine("{0,5:0.#}% {1}", percent, text);
                    Thread.Sleep(100);
                }
                finished = installer.FinalizePackageInstallerBuild(export, 60);
                // The errors are read inside the using block, before the installer is disposed.
                installer.getErrors(out errors);
            }
            foreach (string error in errors)
                Console.WriteLine("error: " + error);
            // The exit code is 0 only when finalizing returned true and no error was recorded.
            return finished && errors.Length == 0 ? 0 : 1;
        }
    }
}
