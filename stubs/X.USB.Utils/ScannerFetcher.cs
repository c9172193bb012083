// Stand-in for X.USB.Utils, the library that lists the ScanSnap scanners plugged in over USB.
// Only what the desktop app (001: UI/WalkThroughWindow.xaml.cs ConfigScanSnap, Manage/ScannerCommunicate/UsbDeviceDetecter.cs) calls: GetScanSnapUsbIds().
// Here the plugged-in scanner is the one of the ScanSnap Home stand-in (stubs/ScanSnapHome), which keeps its
// state in the registry: HKLM\SOFTWARE\Wow6432Node\PFU\ScanSnap Software\ScanSnap Home, values Connected
// (DWORD 1 while the scanner is plugged in) and ScannerId (the device id).
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace X.USB.Utils
{
    public static class ScannerFetcher
    {
        private const string ScanSnapHomeKey = @"SOFTWARE\Wow6432Node\PFU\ScanSnap Software\ScanSnap Home";

        /// <summary>The device ids of the ScanSnap scanners plugged in; empty when there is none.</summary>
        public static List<string> GetScanSnapUsbIds()
        {
            var ids = new List<string>();
            using (var home = Registry.LocalMachine.OpenSubKey(ScanSnapHomeKey))
            {
                if (home != null && Convert.ToInt32(home.GetValue("Connected", 0)) == 1)
                {
                    var id = home.GetValue("ScannerId") as string;
                    if (!string.IsNullOrEmpty(id))
                    {
                        ids.Add(id);
                    }
                }
            }
            return ids;
        }
    }
}
