/*
 * Entry point: starts the log writer under the per-user roaming application data folder, logs a
 * start banner and hands the arguments to Cli. It then stops the writer so the process can exit.
 */
using System;
using System.IO;

namespace ScanSnapScanner
{
    static class Program
    {
        
        public static string DATA_DIR = Path.Combine(
           Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
           "WellaFen ScanSnapScanner");

        static void Main(string[] args)
        {
            Logger.Initialize(Path.Combine(DATA_DIR, "logs"));

            var logger = new Logger();
            logger.Info("==================================");
            logger.Info("application start");
            logger.Info("vertion: 1.0.0");


            var cli = new Cli();
            cli.Process(args);

            Logger.Uninitialize();
        }
    }
}
