/*
 * Reports an application launch to a statistics web service on a background thread, sending
 * machine ID, assembly file creation time, OS version, UI culture and assembly version.
 */
using System;
using System.IO;
using System.Threading;
using WellaFen.Tianshu.WebService;

namespace WellaFen.EvtaZo.Business.MainApplication.Manage.Statistics
{
	internal class StatisticDataSender
	{
        public static void SendStatisticDataToTs()    //发送统计数据服务端
        {
            new Thread(SendData)
            {
                // Background, so a pending send does not keep the process alive at exit.
                IsBackground = true,
                Name = "Send Statistic Data Thread"
            }.Start();
        }

        private static void SendData()
		{
			FileInfo app = new FileInfo(typeof(StatisticDataSender).Assembly.Location);
			UpdateArgs info = new UpdateArgs(Common.Hardware.MachineUniqueIdUtility.MachineUniqueId, app.CreationTime,
				"EvtaZo_Scanner_Connector", "Windows " + Environment.OSVersion.Version, System.Globalization.CultureInfo.CurrentUICulture,
				Common.GlobalCache.AssemblyVersion);
			try
			{
				// One attempt only; a failure is logged as a warning with the query details and is
				// not retried.
				new ApiQueryUpdates(info).Send();
			}
			catch (Exception ex)
			{
				Common.Logger.Instance.Log(Common.LogLevel.Warning, "StatisticDataSender", 
					string.Format("Failed to inform server of launching. Query string: {0}.\nExecption: {1}", info, ex.Message));
			}
		}
	}
}
