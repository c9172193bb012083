using System.Runtime.CompilerServices;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction;

// Burn's managed host creates the bootstrapper application named here.
[assembly: BootstrapperApplication(typeof(Entry))]
[assembly: InternalsVisibleTo("EvtaZo.Tests")]
