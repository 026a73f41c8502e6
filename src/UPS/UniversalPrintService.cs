/*
 * Runs an LPD server as a Windows service. OnStart builds a "spool" directory path beside the
 * assembly, creates the server with this instance as upsInstance, and starts it; OnStop stops the
 * server, and debug prints a line to the console.
 */
using System;
using System.IO;
using System.ServiceProcess;
using LPD;

namespace UPS
{
    public class UniversalPrintService : ServiceBase
    {
        private LpdServer _lpdServer;

        public UniversalPrintService()
        {
            this.ServiceName = "UniversalPrintService";
        }

        protected override void OnStart(string[] args)
        {
            string spoolDir = Path.Combine(Path.GetDirectoryName(typeof(UniversalPrintService).Assembly.Location), "spool");
            _lpdServer = new LpdServer(spoolDir, upsInstance: this);
            _lpdServer.Start();
        }

        protected override void OnStop()
        {
            // The null-conditional lets OnStop run even when OnStart never created a server.
            _lpdServer?.Stop();
        }

        public void debug(string str)
        {
            Console.WriteLine(str);
        }
    }
}
