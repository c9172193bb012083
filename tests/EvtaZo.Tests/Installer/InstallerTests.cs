using System;
using System.Configuration;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Reflection;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction;
using WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.Resources.Strings;
using Xunit;

namespace EvtaZo.Tests.Installer
{
    public class InstallerTests
    {
        private static readonly Assembly Installer = typeof(Entry).Assembly;

        [Fact]
        public void BurnHost_ConfigNamesAssembly_WhoseAttributeNamesEntry()
        {
            // Read as the managed host reads it: BootstrapperCore.config beside the assembly (CodeBase,
            // not a shadow copy), section wix.bootstrapper/host, then the BootstrapperApplication attribute.
            var map = new ExeConfigurationFileMap
            {
                ExeConfigFilename = Path.Combine(Path.GetDirectoryName(new Uri(Installer.CodeBase).LocalPath), "BootstrapperCore.config")
            };
            var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            // The section is BootstrapperCore's own HostSection; the tests do not compile against it.
            ConfigurationSection host = config.GetSection("wix.bootstrapper/host");
            Assert.Equal(Installer.GetName().Name, host.GetType().GetProperty("AssemblyName").GetValue(host));

            CustomAttributeData attribute = Installer.GetCustomAttributesData()
                .Single(a => a.AttributeType.FullName == "Microsoft.Tools.WindowsInstallerXml.Bootstrapper.BootstrapperApplicationAttribute");
            Assert.Equal(typeof(Entry), attribute.ConstructorArguments[0].Value);
        }

        [Fact]
        public void TermsFile_ChosenByRegion_ShipsAsRtfResource()
        {
            string expected = RegionInfo.CurrentRegion.Name == "CN" ? "license_zhcn.rtf" : "license_enus.rtf";
            Assert.Equal(expected, CultureResFetcher.GetUiString("KEY_INSTALL_PRIVACY_FILE_PATH"));

            // Both regions' files must load under the name Privacy builds.
            foreach (string file in new[] { "license_enus.rtf", "license_zhcn.rtf" })
            {
                using (Stream stream = Installer.GetManifestResourceStream("WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.UI.Resources.Strings." + file))
                {
                    Assert.NotNull(stream);
                    Assert.StartsWith("{\\rtf", new StreamReader(stream).ReadLine());
                }
            }
        }
    }
}
