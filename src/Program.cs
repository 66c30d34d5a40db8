/*
 * Entry point. It builds the WebServer, runs its blocking request loop, then disposes it. An
 * exception from construction or from the loop is logged as fatal, and the log is flushed before
 * exit.
 */
using Atol.Drivers10.Fptr;
using NLog;
using System;

namespace AtolWebService
{
    public class Program
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private static void Main(string[] args)
        {
            try
            {
                var webServer = new WebServer();
                webServer.StartWebServer();
                webServer.Dispose();
            }
            catch (Exception e)
            {
                logger.Fatal(e, "FATAL EXCEPTION");
                LogManager.Flush();
            }
        }
    }
}
