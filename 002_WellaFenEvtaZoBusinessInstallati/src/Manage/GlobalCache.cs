using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.IO;

namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.Manage
{
    /// <summary>
    /// Global Cache
    /// </summary>
    internal static class GlobalCache
    {
        /// <summary>
        /// Gets or sets the Bootstrapper of the setup.
        /// </summary>
        public static BootstrapperApplication Bootstrapper { get; set; }

        /// <summary>
        /// Gets the LogDirectory used by the setup.
        /// </summary>
        public static readonly string LogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvtaZoConnectorforScannersSetUp");
    }
}
