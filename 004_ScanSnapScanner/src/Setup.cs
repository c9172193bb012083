/*
 * Registers this program with the scanning vendor's software under HKEY_LOCAL_MACHINE and removes
 * that registration again. If the vendor key exists, Run writes an extension key whose default
 * value is the image receiver executable next to this assembly, plus Config and Path values. If
 * the vendor's software key exists, it also writes a version key. Cleanup deletes both keys if
 * present. On a 64-bit OS the keys go under Wow6432Node, where 32-bit programs' keys live. Writing
 * to HKEY_LOCAL_MACHINE needs administrator rights; without them the opens or writes throw, and
 * Cli logs the exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace ScanSnapScanner
{
    public class Setup
    {

        public void Run()
        {
            new Logger().Trace("Set Registry Keys ...");

            RegisterDeploymentToScanSnapHome();
            // An exception in the deployment step skips this step.
            RegisterVersionToScanSnapHome();
            new Logger().Trace("Set Registry Keys Done.");
        }


        private void RegisterDeploymentToScanSnapHome()
        {
            var folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var exePath = Path.Combine(folder, "ScanSnapScannerImageReceiver.exe");
            var generalSettingFile = Path.Combine(folder, "LinkageSettingFile.ini"); // doesn't matter.

            // Opened read-only just to test that the vendor key exists; without it, nothing is
            // registered.
            RegistryKey pfuKey = null;
            if (Environment.Is64BitOperatingSystem)
            {
                pfuKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\PFU");
            }
            else
            {
                pfuKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PFU");
            }
            if (pfuKey != null)
            {
                var scanSnapExtensionKey = pfuKey.OpenSubKey("ScanSnap Extension", true);
                if (scanSnapExtensionKey == null)
                {
                    // The extension key is missing, so the vendor key is reopened writable to
                    // create it.
                    var writablePfuKey = Registry.LocalMachine.OpenSubKey(Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node\PFU" : @"SOFTWARE\PFU", true);
                    scanSnapExtensionKey = writablePfuKey.CreateSubKey("ScanSnap Extension");
                    writablePfuKey.Close();
                }
                // CreateSubKey opens the key if it already exists, so running setup again
                // overwrites the three values.
                var subKey = scanSnapExtensionKey.CreateSubKey("WellaFen ScanSnapScanner");
                subKey.SetValue("", exePath);
                subKey.SetValue("Config", generalSettingFile);
                subKey.SetValue("Path", folder);
                subKey.Close();
                scanSnapExtensionKey.Close();
                pfuKey.Close();
            }
        }


        void RegisterVersionToScanSnapHome()
        {
            RegistryKey scanSnapSoftWareKey = null;
            if (Environment.Is64BitOperatingSystem)
            {
                scanSnapSoftWareKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\PFU\ScanSnap Software", true);
            }
            else
            {
                scanSnapSoftWareKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PFU\ScanSnap Software", true);
            }
            // When the vendor's software key is absent, no version is written.
            if (scanSnapSoftWareKey != null)
            {
                var subKey = scanSnapSoftWareKey.CreateSubKey("WellaFen ScanSnapScanner");
                subKey.SetValue("Version", @"0.1.0");
                subKey.Close();
                scanSnapSoftWareKey.Close();
            }
        }


        public void Cleanup()
        {
            new Logger().Trace("Clean up Registry Keys ...");

            RegistryKey extensionKey = null;
            if (Environment.Is64BitOperatingSystem)
            {
                extensionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\PFU\ScanSnap Extension", true);
            }
            else
            {
                extensionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PFU\ScanSnap Extension", true);
            }
            if (extensionKey != null)
            {
                // DeleteSubKeyTree throws when the key is missing, so its presence is checked
                // first, ignoring case as registry names do.
                if (extensionKey.GetSubKeyNames().Contains("WellaFen ScanSnapScanner", StringComparer.OrdinalIgnoreCase))
                {
                    extensionKey.DeleteSubKeyTree("WellaFen ScanSnapScanner");
                }
                extensionKey.Close();
            }

            RegistryKey swKey = null;
            if (Environment.Is64BitOperatingSystem)
            {
                swKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\PFU\ScanSnap Software", true);
            }
            else
            {
                swKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PFU\ScanSnap Software", true);
            }
            if (swKey != null)
            {
                if (swKey.GetSubKeyNames().Contains("WellaFen ScanSnapScanner", StringComparer.OrdinalIgnoreCase))
                {
                    swKey.DeleteSubKeyTree("WellaFen ScanSnapScanner");
                }
                swKey.Close();
            }
            new Logger().Trace("Clean up Registry Keys Done.");
        }
    }
}
