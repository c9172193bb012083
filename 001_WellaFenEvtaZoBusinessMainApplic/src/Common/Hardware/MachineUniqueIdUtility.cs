using System;
using Microsoft.Win32;

namespace WellaFen.EvtaZo.Business.MainApplication.Common.Hardware
{
    /// <summary>
    /// A stable id of this machine: the MD5 of Windows' MachineGuid, or of the machine name when
    /// that cannot be read.
    /// </summary>
    internal static class MachineUniqueIdUtility
    {
        private static string _machineUniqueId;

        public static string MachineUniqueId
        {
            get { return _machineUniqueId ?? (_machineUniqueId = DataEncryptUtility.GetStringMD5(ReadMachineGuid() ?? System.Environment.MachineName)); }
        }

        private static string ReadMachineGuid()
        {
            try
            {
                // The 64-bit view holds MachineGuid; a 32-bit process would otherwise read the
                // redirected key, which lacks it.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    var value = key == null ? null : key.GetValue("MachineGuid") as string;
                    return string.IsNullOrEmpty(value) ? null : value;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(null, "Read MachineGuid fail", ex);
                return null;
            }
        }
    }
}
