// Stand-in for the package manager SDK's core namespace, which no registry serves. It holds only what
// PackageBuilderSupport calls: a session that opens and closes, package ids, the SDK's exception and
// the settings it is handed. It has no feed, contacts no server and shows no dialog.
using System;
using System.Globalization;

namespace NationalInstruments.PackageManagement.Core
{
    public class PackageManager : IDisposable
    {
        private bool m_SessionOpen = false;

        public PackageManager(CultureInfo culture)
        {
        }

        public void InitializeSession(string applicationName, string applicationVersion, object options)
        {
            this.m_SessionOpen = true;
        }

        public void FinalizeSession()
        {
            this.m_SessionOpen = false;
        }

        // There is no feed to refresh here; only the session is checked.
        public void UpdateFeed()
        {
            if (!this.m_SessionOpen)
                throw new NIPkgException("No package manager session is open.");
        }

        public void Dispose()
        {
        }
    }

    public class PackageId
    {
        public PackageId(string name, string version, string architecture)
        {
            this.Name = name;
            this.Version = version;
            this.Architecture = architecture;
        }

        public string Name { get; }
        public string Version { get; }
        public string Architecture { get; }

        public override string ToString()
        {
            return this.Name + "_" + this.Version + "_" + this.Architecture;
        }
    }

    public class NIPkgException : Exception
    {
        public NIPkgException(string message) : base(message)
        {
        }

        public static string GetErrorDescription(NIPkgException exception, CultureInfo culture, PackageManager packageManager)
        {
            return exception.Message;
        }
    }

    // Holds the store's settings; nothing here contacts that address or any other.
    public class StoreApiConfiguration
    {
        public StoreApiConfiguration(Uri locatorUrl, string clientId, bool useProxy, string userAgentProductName, string userAgentComment)
        {
        }
    }

    public class ProxyAuthenticationRequiredEventArgs : EventArgs
    {
        public ProxyAuthenticationRequiredEventArgs(string proxyUrl)
        {
            this.ProxyUrl = proxyUrl;
        }

        public string ProxyUrl { get; }
        public bool Handled { get; set; }
    }

    public static class ProxyCredentialsHelper
    {
        // No credentials dialog is shown here, so no credentials are ever given.
        public static bool PromptForCredentials(string proxyUrl, string caption, CultureInfo culture, IntPtr ownerWindow)
        {
            return false;
        }
    }
}
