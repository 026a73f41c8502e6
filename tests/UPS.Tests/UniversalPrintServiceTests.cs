/*
 * Exercises UniversalPrintService as a host would. Drive uses reflection to call its protected
 * OnStart and OnStop, and CaptureConsole records what they print. One test spools a real job on
 * port 515 and then checks that the port is free again. Another checks that LpdServer's private
 * debug output reaches the console, and a third checks that the installer's service name matches.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using LPD;
using Xunit;

namespace UPS.Tests
{
    public class UniversalPrintServiceTests
    {
        /// <summary>
        /// This matches the path OnStart builds, so the test can inspect the service's spool files.
        /// </summary>
        private readonly string _spoolDir = Path.Combine(Path.GetDirectoryName(typeof(UniversalPrintService).Assembly.Location), "spool");

        // Calls OnStart or OnStop the way the service host does.
        private static void Drive(ServiceBase service, string method, params object[] args)
        {
            // GetMethod with NonPublic finds the protected members on ServiceBase, and Invoke
            // dispatches virtually to the service's override.
            typeof(ServiceBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        private static string CaptureConsole(Action action)
        {
            TextWriter original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Console.SetOut is process-wide, so the original writer is restored even if the
                // action throws.
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void Service_SpoolsAJobOnPort515BetweenStartAndStop()
        {
            Directory.CreateDirectory(_spoolDir);
            // If this file survived, Spooled would fail on it, since IndexOf('#') returns -1 and
            // Substring(-1) throws; so the later assertion also proves the directory was cleared.
            File.WriteAllText(Path.Combine(_spoolDir, "left-over"), "old");
            var service = new UniversalPrintService();
            byte[] response = null;

            string output = CaptureConsole(() =>
            {
                Drive(service, "OnStart", new object[] { new string[0] });
                try
                {
                    // Port 515 is the standard LPD port the service listens on; here the control
                    // file comes before the data file.
                    response = LpdServerTests.Exchange(515, "\u0002office\n"
                        + LpdServerTests.ReceiveFile('\u0002', "cfA001localhost", "Hlocalhost\nPalice\nldfA001localhost\n")
                        + LpdServerTests.ReceiveFile('\u0003', "dfA001localhost", "report\n"));
                }
                finally
                {
                    Drive(service, "OnStop");
                }
            });

            Assert.Contains("[LPD] Spooler directory cleared: " + _spoolDir, output);
            Assert.Contains("[LPD] Listening on port 515", output);
            Assert.Equal(new byte[5], response);
            Assert.Equal(new[] { "#office#alice#CTRL#cfA001localhost", "#office#alice#DATA#dfA001localhost", "#office#alice#DATA#dfA001localhost.done" }, LpdServerTests.Spooled(_spoolDir));
            Assert.Equal("report\n", File.ReadAllText(Directory.GetFiles(_spoolDir, "*#DATA#dfA001localhost").Single()));

            // Start throws a SocketException if the port is still bound, so this proves OnStop
            // released 515.
            var listener = new TcpListener(IPAddress.Loopback, 515);
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public void LpdServerDebug_IsWrittenOutByTheService()
        {
            string output = CaptureConsole(() =>
            {
                new LpdServer(_spoolDir, upsInstance: new UniversalPrintService());
                // The server's private static debug is invoked directly; the assertion expects its
                // text to reach the console through the service passed in above.
                typeof(LpdServer).GetMethod("debug", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { "[LPD] debug line" });
            });

            Assert.Contains("[LPD] debug line", output);
        }

        [Fact]
        public void Installer_InstallsTheServiceUnderTheServiceName()
        {
            // Single throws unless ProjectInstaller holds exactly one ServiceInstaller.
            ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();

            Assert.Equal(new UniversalPrintService().ServiceName, installer.ServiceName);
        }
    }
}
