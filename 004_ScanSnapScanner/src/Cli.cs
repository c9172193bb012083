/*
 * Dispatches the command line: one "setup" or "cleanup" argument edits the registry through Setup,
 * and no argument runs the service. In service mode the Scanner is built first, because its
 * constructor starts the watchers and the image receiver. Then the client server starts, one scan
 * runs to completion, and console input is read until an exit word. After that the client server
 * stops before the scanner is disposed.
 */
using System;

namespace ScanSnapScanner
{
    public class Cli
    {
        public void Process(string[] args)
        {
            // Any other single argument, and any call with two or more arguments, falls through
            // both branches and does nothing.
            if (args.Length == 1)
            {
                if (args[0] == "setup")
                {
                    try
                    {
                        var setup = new Setup();
                        setup.Run();
                    }
                    catch (Exception e)
                    {
                        var logger = new Logger();
                        logger.Trace(e.ToString());
                    }
                }
                else if (args[0] == "cleanup")
                {
                    try
                    {
                        var setup = new Setup();
                        setup.Cleanup();
                    }
                    catch (Exception e)
                    {
                        var logger = new Logger();
                        logger.Trace(e.ToString());
                    }
                }
            }

            if (args.Length == 0)
            {
                using (var scanner = new Scanner())
                {
                    var adapterManager = new ScannerUserAdapterManager(scanner);
                    adapterManager.Start();
                    try
                    {
                        // Blocks until the scan task ends. GetResult rethrows the task's own
                        // exception rather than an AggregateException, so CodecException can be
                        // caught directly. Any other exception leaves Process, and the using block
                        // still disposes the scanner.
                        scanner.ScanAsync().GetAwaiter().GetResult();
                    }
                    catch (CodecException ce)
                    {
                        MessageDialog.Show(ce.Message);   
                    }

                    new Logger().Trace("ScanSnapScanner Started, Enter \"x\" or \"exit\" to exit.");

                    string line;
                    do
                    {
                        line = System.Console.ReadLine();
                    } while (line != "x" && line != "exit");

                    adapterManager.Stop();
                }
            }

        }

    }
}
