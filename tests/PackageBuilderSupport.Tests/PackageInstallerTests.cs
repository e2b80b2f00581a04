using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PackageBuilderSupport.Tests
{
    public class PackageInstallerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so tests never share a folder.
        /// </summary>
        private readonly string m_Dir = Directory.CreateTempSubdirectory("pkginstaller").FullName;

        public void Dispose()
        {
            Directory.Delete(this.m_Dir, true);
        }

        private string Package(string fileName)
        {
            string path = Path.Combine(this.m_Dir, fileName);
            File.WriteAllText(path, "package " + fileName);
            return path;
        }

        private PackageInstaller Installer(string mainPackagePath)
        {
            return new PackageInstaller("Setup", "Sets it up", "Product", "The product", "2", mainPackagePath, true);
        }

        [Fact]
        public void BuildsEverySourceIntoTheOutputFolderInOrder()
        {
            string output = Path.Combine(this.m_Dir, "out");
            using (PackageInstaller installer = Installer(Package("main_1.0.0_windows_x64.nipkg")))
            {
                installer.AddInlineDependency(Package("extra_2.1_all.nipkg"), false);
                // The expected line runtime_3.0_windows_x86 shows the arguments are taken as name,
                // architecture, version.
                installer.AddInstalledDependency("runtime", "windows_x86", "3.0");
                Assert.True(installer.StartPackageInstallerBuild(out Task export, output, true));
                Assert.True(installer.FinalizePackageInstallerBuild(export, 30));
                installer.getErrors(out string[] errors);
                Assert.Empty(errors);
            }
            // Only inline packages are copied. The installed dependency has no file, so it appears
            // only in installer.txt.
            Assert.True(File.Exists(Path.Combine(output, "main_1.0.0_windows_x64.nipkg")));
            Assert.True(File.Exists(Path.Combine(output, "extra_2.1_all.nipkg")));
            // Order is the main package (as a dependencies source), then the added inline package,
            // then the installed one, then ni-certificates, which the installer adds by itself.
            // "main_1.0.0_windows_x64" splits into at most three parts: main, 1.0.0, windows_x64.
            // The double underscore in ni-certificates__windows_x64 is its empty version.
            Assert.Equal(new[]
                {
                "Installer: Setup",
                "Description: Sets it up",
                "Product: Product",
                "Product description: The product",
                "Major version: 2",
                "Main package: main_1.0.0_windows_x64",
                "Source: InlinePackageDependenciesSource main_1.0.0_windows_x64",
                "Source: InlinePackageSource extra_2.1_all",
                "Source: InstalledPackageDependenciesSource runtime_3.0_windows_x86",
                "Source: AvailablePackageDependenciesSource ni-certificates__windows_x64",
                }, File.ReadAllLines(Path.Combine(output, "installer.txt")));
        }

        [Fact]
        public void PollReportsTheProgressOfACompletedBuild()
        {
            using (PackageInstaller installer = Installer(Package("main_1.0_all.nipkg")))
            {
                Assert.True(installer.StartPackageInstallerBuild(out Task export, Path.Combine(this.m_Dir, "out"), false));
                Assert.True(installer.FinalizePackageInstallerBuild(export, 30));
                string text = null;
                double percent = 0;
                // cancelled starts as true, so the later assertion shows the poll really wrote
                // false.
                bool completed = false, cancelled = true;
                // Progress<T> posts its reports, so they may arrive after the export has finished.
                for (int i = 0; i < 100 && text == null; i++, Thread.Sleep(50))
                    installer.PollPackageInstallerBuild(ref export, false, out text, out percent, out completed, out cancelled);
                Assert.True(completed);
                Assert.False(cancelled);
                // With one source, the reports are "Exporting main_1.0_all" at 100 * 0 / 1 = 0 and
                // then "Export complete" at 100. Either may be the last one seen.
                Assert.Contains(text, new[] { "Exporting main_1.0_all", "Export complete" });
                Assert.Contains(percent, new[] { 0.0, 100.0 });
            }
        }

        // Holds the export at its first progress report until the test lets it go on.
        private class GateContext : SynchronizationContext
        {
            /// <summary>
            /// The count starts at 0, so every Post blocks until the test releases it.
            /// </summary>
            internal readonly SemaphoreSlim Gate = new SemaphoreSlim(0);

            /// <summary>
            /// Progress&lt;T&gt; posts each report to the context it captured, from the thread that
            /// calls Report. Waiting here therefore stalls the export task itself, not a reporting
            /// callback.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                this.Gate.Wait();
                base.Post(d, state);
            }
        }

        [Fact]
        public void AbortCancelsTheBuild()
        {
            using (PackageInstaller installer = Installer(Package("main_1.0_all.nipkg")))
            {
                installer.AddInlineDependency(Package("extra_1.0_all.nipkg"), false);
                GateContext context = new GateContext();
                SynchronizationContext previous = SynchronizationContext.Current;
                // The gate is current only while the build starts, so only the progress set up
                // there captures it. The previous context is restored right after.
                SynchronizationContext.SetSynchronizationContext(context);
                Assert.True(installer.StartPackageInstallerBuild(out Task export, Path.Combine(this.m_Dir, "out"), false));
                SynchronizationContext.SetSynchronizationContext(previous);
                // The abort is requested while the export is held at its first report. After
                // release, the loop's cancellation check at the next source throws before any
                // further report.
                installer.PollPackageInstallerBuild(ref export, true, out _, out _, out _, out _);
                // Three releases cover every report the export can make before it notices the
                // cancellation, so it is never left blocked.
                context.Gate.Release(3);
                // A cancelled build makes finalizing return false.
                Assert.False(installer.FinalizePackageInstallerBuild(export, 30));
                installer.PollPackageInstallerBuild(ref export, false, out _, out _, out bool completed, out bool cancelled);
                Assert.True(completed);
                Assert.True(cancelled);
                installer.getErrors(out string[] errors);
                // Comparing against a fresh exception's default message avoids hard-coding its
                // text.
                Assert.Equal(new[] { new TaskCanceledException().Message }, errors);
            }
        }

        [Fact]
        public void ErrorsAreRecordedInsteadOfThrown()
        {
            // This file is never written, so reading its package id fails when the installer is
            // constructed.
            string missing = Path.Combine(this.m_Dir, "missing_1.0_all.nipkg");
            using (PackageInstaller installer = Installer(missing))
            {
                installer.getErrors(out string[] errors);
                Assert.Equal(new[] { "The package file '" + missing + "' does not exist." }, errors);
                // A failed start gives no task and records a second error alongside the
                // construction error.
                Assert.False(installer.StartPackageInstallerBuild(out Task export, Path.Combine(this.m_Dir, "out"), false));
                Assert.Null(export);
                installer.getErrors(out errors);
                Assert.Equal(2, errors.Length);
            }
            using (PackageInstaller installer = Installer(Package("main_1.0_all.nipkg")))
            {
                // An empty output folder passes the start because the export runs later on a task.
                // Directory.CreateDirectory("") then throws inside it, and finalizing records that
                // as the single error.
                Assert.True(installer.StartPackageInstallerBuild(out Task export, "", false));
                Assert.False(installer.FinalizePackageInstallerBuild(export, 30));
                installer.getErrors(out string[] errors);
                Assert.Single(errors);
            }
        }

        [Fact]
        public void DisposeEndsTheSession()
        {
            PackageInstaller installer = Installer(Package("main_1.0_all.nipkg"));
            installer.Dispose();
            Assert.False(installer.StartPackageInstallerBuild(out Task export, Path.Combine(this.m_Dir, "out"), false));
            Assert.Null(export);
            installer.getErrors(out string[] errors);
            Assert.Equal(new[] { "No package manager session is open." }, errors);
        }
    }
}
