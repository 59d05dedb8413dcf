using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.DeviceLib;

namespace Pritatro.IMPRESReprogrammer.Tests
{
    /// <summary>
    /// Runs stubs/charger.py on a pseudo-terminal linked as the given COM name in the working
    /// directory, where the adapters' SerialPort opens it.
    /// </summary>
    public sealed class ChargerStandIn : IDisposable
    {
        /// <summary>
        /// DeviceModel starts the event manager's endless worker when it is created; it is created
        /// off xunit's synchronization context, which would wait for that worker.
        /// </summary>
        public static readonly DeviceModel Devices = Task.Run(() => DeviceModel.Instance()).Result;

        private readonly Process Socat;
        public readonly string Port;

        /// <param name="arguments">charger.py's arguments; Mono's argument splitting unescapes a
        /// backslash once and socat twice, so each is passed as eight.</param>
        /// <param name="keepAcrossClose">false: socat, and the charger, end when the program closes
        /// the port; true: they stay for the port to be opened again.</param>
        public ChargerStandIn(string port, string arguments, bool keepAcrossClose = false)
        {
            Port = port;
            string link = Path.Combine(Environment.CurrentDirectory, port);
            File.Delete(link);
            string charger = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "charger.py");
            Socat = Process.Start(new ProcessStartInfo("socat",
                string.Format("PTY,link={0},raw,echo=0{3} \"EXEC:python3 {1} {2}\"", link, charger,
                    arguments.Replace(@"\", @"\\\\\\\\"), keepAcrossClose ? "" : ",wait-slave"))
            {
                UseShellExecute = false,
            });
            string announced = arguments.Contains("--announce") ? link + ".pnp" : link;
            if (!SpinWait.SpinUntil(() => File.Exists(link) && File.Exists(announced), 5000))
            {
                throw new TimeoutException("socat did not start " + announced);
            }
        }

        /// <summary>
        /// True once the program closed the port (socat and the charger end with it).
        /// </summary>
        public bool Closed
        {
            get { return Socat.HasExited; }
        }

        /// <summary>
        /// Adds the device as the program does and waits for its DetectedDeviceArgs (null when none
        /// comes in time).
        /// </summary>
        public static DetectedDeviceArgs AddAndWait(string port, string pid, int seconds = 15, string serial = "", string product = "")
        {
            return AddAndWait(new DeviceInfo(port, pid, serial, product), seconds);
        }

        public static DetectedDeviceArgs AddAndWait(DeviceInfo device, int seconds = 15)
        {
            string port = device.Port;
            var detected = new List<DetectedDeviceArgs>();
            EventHandler<DetectedDeviceArgs> handler = (sender, e) => { lock (detected) detected.Add(e); };
            EventSet.GetInstance().RealTimeDeviceEventHandler += handler;
            try
            {
                Devices.DeviceHandler_AddDevice(device, false);
                DetectedDeviceArgs found = null;
                SpinWait.SpinUntil(() => { lock (detected) return (found = detected.Find(d => d.PortName == port)) != null; }, seconds * 1000);
                return found;
            }
            finally
            {
                EventSet.GetInstance().RealTimeDeviceEventHandler -= handler;
            }
        }

        public static void Remove(string port, string pid)
        {
            Devices.DeviceHandler_RemoveDevice(new DeviceInfo(port, pid));
        }

        public void Dispose()
        {
            File.Delete(Path.Combine(Environment.CurrentDirectory, Port + ".pnp"));
            try
            {
                Socat.Kill();
            }
            catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception)
            {
                // socat had already ended, or ended between a check and the kill.
            }
        }
    }
}
