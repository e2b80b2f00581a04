// Stand-in for the package manager SDK's deployment namespace, which no registry serves. It holds only
// what PackageBuilderSupport calls. Export lays out the installer folder for real: it copies each
// inline package file into it and writes installer.txt, which lists the installer, the product and each
// source. With no feed here, installed and available packages are listed by id only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.PackageManagement.Core;

namespace NationalInstruments.PackageManagement.Deployment
{
    public abstract class DeploymentSource
    {
        private readonly PackageId m_MainPackage;

        protected DeploymentSource(PackageId mainPackage)
        {
            this.m_MainPackage = mainPackage;
        }

        public PackageId GetMainPackage()
        {
            return this.m_MainPackage;
        }
    }

    public class InlinePackageSource : DeploymentSource
    {
        public InlinePackageSource(string packagePath, PackageManager packageManager)
            : base(ReadPackageId(packagePath))
        {
            this.PackagePath = packagePath;
        }

        public string PackagePath { get; }

        // A package file is named name_version_architecture.nipkg; the architecture may hold
        // underscores of its own.
        private static PackageId ReadPackageId(string packagePath)
        {
            if (!File.Exists(packagePath))
                throw new NIPkgException("The package file '" + packagePath + "' does not exist.");
            string fileName = Path.GetFileNameWithoutExtension(packagePath);
            string[] parts = fileName.Split('_', 3);
            if (parts.Length < 3)
                return new PackageId(fileName, string.Empty, string.Empty);
            return new PackageId(parts[0], parts[1], parts[2]);
        }
    }

    public class InlinePackageDependenciesSource : InlinePackageSource
    {
        public InlinePackageDependenciesSource(string packagePath, PackageManager packageManager)
            : base(packagePath, packageManager)
        {
        }
    }

    public class InstalledPackageDependenciesSource : DeploymentSource
    {
        public InstalledPackageDependenciesSource(PackageId package) : base(package)
        {
        }
    }

    public class AvailablePackageDependenciesSource : DeploymentSource
    {
        public AvailablePackageDependenciesSource(PackageId package) : base(package)
        {
        }
    }

    public class SelfContainedProduct
    {
        public SelfContainedProduct(string name, string description, string majorVersion,
                                    PackageId mainPackage, IEnumerable<DeploymentSource> sources)
        {
            this.Name = name;
            this.Description = description;
            this.MajorVersion = majorVersion;
            this.MainPackage = mainPackage;
            this.Sources = sources;
        }

        public string Name { get; }
        public string Description { get; }
        public string MajorVersion { get; }
        public PackageId MainPackage { get; }
        public IEnumerable<DeploymentSource> Sources { get; }
    }

    public class PackageDeploymentOptions
    {
        public PackageDeploymentOptions(bool offline, StoreApiConfiguration storeApiConfiguration, object feedConfiguration)
        {
        }
    }

    public class ExportProgress
    {
        public ExportProgress(string text, double percentage)
        {
            this.Text = text;
            this.Percentage = percentage;
        }

        public string Text { get; }
        public double Percentage { get; }
    }

    public class PackageDeployment : IDisposable
    {
        private readonly string m_Name;
        private readonly string m_ShortDescription;
        private readonly SelfContainedProduct m_Product;

        public PackageDeployment(string name, string shortDescription, SelfContainedProduct product,
                                 PackageManager packageManager, PackageDeploymentOptions options)
        {
            this.m_Name = name;
            this.m_ShortDescription = shortDescription;
            this.m_Product = product;
        }

        // Nothing here goes through a proxy, so this event is never raised.
        public event EventHandler<ProxyAuthenticationRequiredEventArgs> ProxyAuthenticationRequired
        {
            add { }
            remove { }
        }

        public Task Export(string outputDir, IProgress<ExportProgress> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                Directory.CreateDirectory(outputDir);
                List<DeploymentSource> sources = new List<DeploymentSource>(this.m_Product.Sources);
                List<string> lines = new List<string>
                {
                    "Installer: " + this.m_Name,
                    "Description: " + this.m_ShortDescription,
                    "Product: " + this.m_Product.Name,
                    "Product description: " + this.m_Product.Description,
                    "Major version: " + this.m_Product.MajorVersion,
                    "Main package: " + this.m_Product.MainPackage,
                };
                for (int i = 0; i < sources.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PackageId package = sources[i].GetMainPackage();
                    progress.Report(new ExportProgress("Exporting " + package, 100.0 * i / sources.Count));
                    InlinePackageSource inline = sources[i] as InlinePackageSource;
                    if (inline != null)
                        File.Copy(inline.PackagePath, Path.Combine(outputDir, Path.GetFileName(inline.PackagePath)), true);
                    lines.Add("Source: " + sources[i].GetType().Name + " " + package);
                }
                File.WriteAllLines(Path.Combine(outputDir, "installer.txt"), lines);
                progress.Report(new ExportProgress("Export complete", 100));
            }, cancellationToken);
        }

        public void Dispose()
        {
        }
    }
}
