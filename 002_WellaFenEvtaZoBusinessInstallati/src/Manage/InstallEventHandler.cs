/*
 * Relays setup signals (install start, uninstall start, exit, progress, opening the main
 * application) through static events; each Function method raises its matching event at once with
 * the value it is given, so the handlers run on the caller's thread.
 */
using System;

namespace WellaFen.EvtaZo.Business.Installation.CustomBootstrapperAction.Manage
{
    public static class InstallEventHandler
    {
        public static event Action<bool> InstallStartEvent;
        /// <summary>
        /// A handler must be subscribed before this call, because invoking an event with no
        /// subscribers throws NullReferenceException; the same holds for every Function here.
        /// </summary>
        public static void InstallStartFunction(bool IsInstallStart)
        {
            InstallStartEvent(IsInstallStart);
        }

        public static event Action<bool> UnInstallStartEvent;
        public static void UnInstallStartFunction(bool IsUnInstallStart)
        {
            UnInstallStartEvent(IsUnInstallStart);
        }

        public static event Action<bool> ExitEvent;
        public static void ExitFunction(bool IsOpen)
        {
            ExitEvent(IsOpen);
        }

        public static event Action<double> ProcessEvent;
        /// <summary>
        /// Percentage is passed on unchanged, with no range check.
        /// </summary>
        public static void ProcessFunction(double Percentage)
        {
            ProcessEvent(Percentage);
        }
        public static event Action<bool> IsOpenMainApplicationEvent;
        public static void IsOpenMainApplicationFunction(bool IsOpenMainApplication)
        {
            IsOpenMainApplicationEvent(IsOpenMainApplication);
        }
    }
}
