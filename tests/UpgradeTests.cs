using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.DeviceLib;
using Pritatro.IMPRESReprogrammer.ReprogrammerLib;
using Xunit;

namespace Pritatro.IMPRESReprogrammer.Tests
{
    /// <summary>
    /// The device side of an upgrade, raised as PageDataCommunication raises it.
    /// </summary>
    public class UpgradeTests
    {
        private static readonly string Work = Path.Combine(Path.GetTempPath(), "reprog-upgrade");

        private readonly List<string> Updates = new List<string>();

        /// <summary>
        /// Raises the event with images made by Reprogrammer.GetUpdateData, and waits for the
        /// completed result.
        /// </summary>
        private RemoteEventArgs Upgrade(string device, DeviceType type, List<string> usbLines, List<string> pocketLines, int seconds)
        {
            Directory.CreateDirectory(Work);
            string usb = usbLines == null ? null : Path.Combine(Work, device + ".usb");
            string pocket = pocketLines == null ? null : Path.Combine(Work, device + ".pocket");
            if (usb != null) TestFirmware.WriteEncrypted(usb, usbLines);
            if (pocket != null) TestFirmware.WriteEncrypted(pocket, pocketLines);
            FirmwareData data = new Reprogrammer().GetUpdateData(type, usb, pocket);

            var programEvent = new ProgramingEvent(SitePointHelper.TheSite, SitePointHelper.AnySite)
            {
                devType = type,
                device = device,
                usbImage = data.USBImage,
                pocketImage = data.PocketImage,
                ImageSize = data.ImageSize,
                hexfile = data.HexFile,
            };
            var completed = new ManualResetEventSlim();
            RemoteEventArgs final = null;
            var result = new DefaultAsyncRemoteResult
            {
                OnUpdate = e => { lock (Updates) Updates.Add(e.Result.Message); },
                OnComplete = e => { final = e; completed.Set(); },
            };
            Assert.True(RemoteEventManager.InstanceRemoteEventManager.RaiseEvent(programEvent, result));
            Assert.True(completed.Wait(TimeSpan.FromSeconds(seconds)), "no completed result");
            return final;
        }

        private static string Store(string port)
        {
            Directory.CreateDirectory(Work);
            string path = Path.Combine(Work, port + ".flash");
            File.Delete(path);
            return path;
        }

        [Fact]
        public void BdrIsReprogrammedWithTheHfxImage()
        {
            string store = Store("COM31");
            using (new ChargerStandIn("COM31", "BDR 1.0.0 --store " + store))
            {
                DetectedDeviceArgs device = ChargerStandIn.AddAndWait("COM31", "1602");
                byte[] image = TestFirmware.Data(1024, 11);
                var lines = TestFirmware.HfxLines(0, image);

                RemoteEventArgs final = Upgrade(device.DeviceName, DeviceType.BDR, lines, null, 60);

                Assert.Equal(AsyncRemoteState.Completed, final.Result.State);
                Assert.Equal("Finished", final.Result.Message);
                lock (Updates) Assert.Contains("TransferImage", Updates);
                Assert.Equal(image, File.ReadAllBytes(store));
                Context context = ChargerStandIn.Devices.GetContextByName(device.DeviceName);
                Assert.True(SpinWait.SpinUntil(() => context.CurrentState is BDRDeviceAvailableState, 5000));
                ChargerStandIn.Remove("COM31", "1602");
            }
        }

        [Fact]
        public void BdrThatStopsAnsweringEndsFailed()
        {
            using (new ChargerStandIn("COM32", "BDR 1.0.0 --fail-after 2"))
            {
                DetectedDeviceArgs device = ChargerStandIn.AddAndWait("COM32", "1602");
                var lines = TestFirmware.HfxLines(0, TestFirmware.Data(1024, 12));

                RemoteEventArgs final = Upgrade(device.DeviceName, DeviceType.BDR, lines, null, 60);

                Assert.Equal(AsyncRemoteState.Failed, final.Result.State);
                Assert.Equal("Failed", final.Result.Message);
                Context context = ChargerStandIn.Devices.GetContextByName(device.DeviceName);
                Assert.True(SpinWait.SpinUntil(() => context.CurrentState is BDRDeviceAvailableState, 5000));
                ChargerStandIn.Remove("COM32", "1602");
            }
        }

        [Fact]
        public void UnknownDeviceEndsDeviceIsNotFound()
        {
            GC.KeepAlive(ChargerStandIn.Devices);
            RemoteEventArgs final = Upgrade("Pritatro IMPRES CIU (COM99)", DeviceType.CIU, null, null, 15);

            Assert.Equal(AsyncRemoteState.Failed, final.Result.State);
            Assert.Equal("DeviceIsNotFound", final.Result.Message);
        }
    }
}
