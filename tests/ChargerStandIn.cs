using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Pritatro.IMPRESReprogrammer.Tests
{
    /// <summary>
    /// Runs stubs/charger.py on a pseudo-terminal linked as the given COM name in the working
    /// directory, where the adapters' SerialPort opens it.
    /// </summary>
    public sealed class ChargerStandIn : IDisposable
    {
        private readonly Process Socat;
        public readonly string Port;

        public ChargerStandIn(string port, string arguments)
        {
            Port = port;
            string link = Path.Combine(Environment.CurrentDirectory, port);
            File.Delete(link);
            string charger = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "charger.py");
            Socat = Process.Start(new ProcessStartInfo("socat",
                string.Format("PTY,link={0},raw,echo=0,wait-slave \"EXEC:python3 {1} {2}\"", link, charger, arguments))
            {
                UseShellExecute = false,
            });
            if (!SpinWait.SpinUntil(() => File.Exists(link), 5000))
            {
                throw new TimeoutException("socat did not link " + link);
            }
        }

        /// <summary>
        /// True once the program closed the port (socat and the charger end with it).
        /// </summary>
        public bool Closed
        {
            get { return Socat.HasExited; }
        }

        public void Dispose()
        {
            if (!Socat.HasExited)
            {
                Socat.Kill();
            }
        }
    }
}
