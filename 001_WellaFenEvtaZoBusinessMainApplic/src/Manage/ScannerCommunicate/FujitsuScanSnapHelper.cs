/*
 * Reads installed scanner software versions from the local machine registry, each getter returning
 * a Version value as a string. DeviceInfo holds name, status, device ID and serial number strings.
 */
using System;
using Microsoft.Win32;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.ScannerCommunicate
{
    public class DeviceInfo
    {
        public string DeviceName { get; set; }
        public string Status { get; set; }
        public string PnpDeviceID { get; set; }
        public string SerialNumber { get; set; }
    }

    public class ScannerDriverHelper
    {
        /// <summary>
        /// Gets the ScanSnap Manager Version 32-bit
        /// </summary>
        /// <returns></returns>
        public string GetScanSnapManagerx86Version()
        {
            // Registry.GetValue returns null when the key is missing, so the result is null then,
            // and an empty string when the key exists without a Version value.
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\PFU\ScanSnap Software\ScanSnap Manager", "Version", "")?.ToString();
        }

        /// <summary>
        /// Gets the ScanSnap Manager Version 64-bit
        /// </summary>
        /// <returns></returns>
        public string GetScanSnapManagerx64Version()
        {
            // Same lookup under the WOW6432Node view, where 32-bit entries live on 64-bit Windows.
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Wow6432Node\PFU\ScanSnap Software\ScanSnap Manager", "Version", "")?.ToString();
        }

        /// <summary>
        /// GetScanSnapHomeVersion
        /// </summary>
        /// <returns></returns>
        public string GetScanSnapHomeVersion()
        {
            // Read from the WOW6432Node path; registry key paths match case-insensitively.
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\PFU\ScanSnap Software\ScanSnap Home", "Version", "")?.ToString();
        }
    }
}
