/*
 * Runs full firmware upgrades against ChargerStandIn devices and checks how each one ends. Each
 * test opens a device on its own COM port, with an argument line that sets its type, version,
 * pocket count, storage file or a fault. It waits until the device is detected, then calls
 * Upgrade, which builds the images through GetUpdateData and raises a ProgramingEvent carrying
 * them. The checks cover the final state and message, the progress messages gathered in Updates,
 * the bytes the device stored, and the Context returning to its available state. Each test removes
 * its device before the using block closes the port.
 */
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
        /// <summary>
        /// This folder is shared by the encrypted input files and the flash files, and names carry
        /// the device or port so that tests do not overwrite each other's files.
        /// </summary>
        private static readonly string Work = Path.Combine(Path.GetTempPath(), "reprog-upgrade");

        /// <summary>
        /// Filled by OnUpdate; every write and every read takes a lock on the list.
        /// </summary>
        private readonly List<string> Updates = new List<string>();

        /// <summary>
        /// Raises the event with images made by Reprogrammer.GetUpdateData, and waits for the
        /// completed result.
        /// </summary>
        private RemoteEventArgs Upgrade(string device, DeviceType type, List<string> usbLines, List<string> pocketLines, int seconds)
        {
            Directory.CreateDirectory(Work);
            // A null line list means no file of that kind, and GetUpdateData then receives null
            // for that path.
            string usb = usbLines == null ? null : Path.Combine(Work, device + ".usb");
            string pocket = pocketLines == null ? null : Path.Combine(Work, device + ".pocket");
            if (usb != null) TestFirmware.WriteEncrypted(usb, usbLines);
            if (pocket != null) TestFirmware.WriteEncrypted(pocket, pocketLines);
            FirmwareData data = new Reprogrammer().GetUpdateData(type, usb, pocket);

            // The event carries only what GetUpdateData produced, so the device receives the same
            // images that the tests later rebuild for comparison.
            var programEvent = new ProgramingEvent(SitePointHelper.TheSite, SitePointHelper.AnySite)
            {
                devType = type,
                device = device,
                usbImage = data.USBImage,
                pocketImage = data.PocketImage,
                ImageSize = data.ImageSize,
                hexfile = data.HexFile,
            };
            // Set by OnComplete. The wait below gives up after the given number of seconds, and
            // that fails the test with "no completed result".
            var completed = new ManualResetEventSlim();
            RemoteEventArgs final = null;
            var result = new DefaultAsyncRemoteResult
            {
                OnUpdate = e => { lock (Updates) Updates.Add(e.Result.Message); },
                OnComplete = e => { final = e; completed.Set(); },
            };
            // RaiseEvent must accept the event, and the outcome arrives later through OnUpdate and
            // OnComplete.
            Assert.True(RemoteEventManager.InstanceRemoteEventManager.RaiseEvent(programEvent, result));
            Assert.True(completed.Wait(TimeSpan.FromSeconds(seconds)), "no completed result");
            // final is read only after Wait has returned true, so OnComplete has already assigned
            // it.
            return final;
        }

        /// <summary>
        /// Returns the base path passed to --store. The tests read the stored bytes from this path
        /// plus .0 for the first image or pocket, and .1 for the second pocket.
        /// </summary>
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
                // AddAndWait returns the detected device, and its DeviceName is the name that
                // Upgrade targets.
                DetectedDeviceArgs device = ChargerStandIn.AddAndWait("COM31", "1602");
                byte[] image = TestFirmware.Data(1024, 11);
                // The image is 1024 bytes from address 0, written as hfx records, the format in
                // which BDR firmware is read.
                var lines = TestFirmware.HfxLines(0, image);

                RemoteEventArgs final = Upgrade(device.DeviceName, DeviceType.BDR, lines, null, 60);

                Assert.Equal(AsyncRemoteState.Success, final.Result.State);
                Assert.Equal("Finished", final.Result.Message);
                // TransferImage is the progress step that BDR and CIU report, while DUC reports
                // separate USB and pocket steps.
                lock (Updates) Assert.Contains("TransferImage", Updates);
                // The BDR stores exactly the image, with no padding before or after it.
                Assert.Equal(image, File.ReadAllBytes(store + ".0"));
                Context context = ChargerStandIn.Devices.GetContextByName(device.DeviceName);
                // The context may still be changing state when the result arrives, so the state is
                // polled for up to 5 seconds.
                Assert.True(SpinWait.SpinUntil(() => context.CurrentState is BDRDeviceAvailableState, 5000));
                ChargerStandIn.Remove("COM31", "1602");
            }
        }

        [Fact]
        public void BdrThatStopsAnsweringEndsFailed()
        {
            // With --fail-after 2 the device stops answering partway through. The result is Fail
            // with the message Failed, and the context must still return to its available state.
            using (new ChargerStandIn("COM32", "BDR 1.0.0 --fail-after 2"))
            {
                DetectedDeviceArgs device = ChargerStandIn.AddAndWait("COM32", "1602");
                var lines = TestFirmware.HfxLines(0, TestFirmware.Data(1024, 12));

                RemoteEventArgs final = Upgrade(device.DeviceName, DeviceType.BDR, lines, null, 60);

                Assert.Equal(AsyncRemoteState.Fail, final.Result.State);
                Assert.Equal("Failed", final.Result.Message);
                Context context = ChargerStandIn.Devices.GetContextByName(device.DeviceName);
                Assert.True(SpinWait.SpinUntil(() => context.CurrentState is BDRDeviceAvailableState, 5000));
                ChargerStandIn.Remove("COM32", "1602");
            }
        }

        /// <summary>
        /// The flash the stand-in stored is the image's start, blank blocks skipped but kept as
        /// 0xFF in between.
        /// </summary>
        private static void AssertStored(byte[] image, byte[] written, string file)
        {
            // written only sets a minimum length. The stored file must be at least that long, and
            // every stored byte must equal the image byte at the same offset.
            byte[] stored = File.ReadAllBytes(file);
            Assert.True(stored.Length >= written.Length);
            Assert.Equal(image.Take(stored.Length), stored);
        }

        [Fact]
        public void CiuIsReprogrammedWithTheUsbImage()
        {
            string store = Store("COM33");
            using (new ChargerStandIn("COM33", "CIU 1.00.0 --pockets 1 --store " + store))
            {
                DetectedDeviceArgs device = ChargerStandIn.AddAndWait("COM33", "1603");
                byte[] low = TestFirmware.Data(700, 21), high = TestFirmware.Data(100, 22);
                // The block at 0x1000 differs from blank flash only in its first byte.
                var lines = TestFirmware.HexLines(new KeyValuePair<int, byte[]>(0, low), new KeyValuePair<int, byte[]>(0x1000, new byte[] { 0x5A }), new KeyValuePair<int, byte[]>(0x2000, high));

                RemoteEventArgs final = Upgrade(device.DeviceName, DeviceType.CIU, lines, null, 60);

                Assert.Equal(AsyncRemoteState.Success, final.Result.State);
                // CIU reports Complete on success, whereas BDR reports Finished.
                Assert.Equal("Complete", final.Result.Message);
                lock (Updates) Assert.Contains("TransferImage", Updates);
                // The expected image is rebuilt from the same encrypted file, so the gaps are
                // compared as whatever GetUpdateData fills them with.
                byte[] image = new Reprogrammer().GetUpdateData(DeviceType.CIU, Path.Combine(Work, device.DeviceName + ".usb"), null).USBImage;
                // 0x2000 + 100 bytes reach the last data byte at 0x2063, so the stored flash must
                // run at least that far, including the single-byte block at 0x1000.
                AssertStored(image, new byte[0x2000 + 100], store + ".0");
                Context context = ChargerStandIn.Devices.GetContextByName(device.DeviceName);
                Assert.True(SpinWait.SpinUntil(() => context.CurrentState is CIUDeviceAvailableState, 5000));
                ChargerStandIn.Remove("COM33", "1603");
            }
        }

        [Fact]
        public void DucIsReprogrammedWithItsUsbAndPocketImages()
        {
            string store = Store("COM34");
            using (new ChargerStandIn("COM34", "DUC 1.00.0 --pockets 2 --store " + store))
            {
                DetectedDeviceArgs device = ChargerStandIn.AddAndWait("COM34", "1604");
                // The single byte at 0x400 lies past the 600-byte block, which ends at 0x257, so
                // the stored USB flash must reach 0x401 bytes.
                var usbLines = TestFirmware.HexLines(new KeyValuePair<int, byte[]>(0, TestFirmware.Data(600, 31)), new KeyValuePair<int, byte[]>(0x400, new byte[] { 0x5A }));
                // The pocket data is 900 bytes starting at 0x100, not at 0.
                var pocketLines = TestFirmware.HexLines(new KeyValuePair<int, byte[]>(0x100, TestFirmware.Data(900, 32)));

                RemoteEventArgs final = Upgrade(device.DeviceName, DeviceType.DUC, usbLines, pocketLines, 60);

                Assert.Equal(AsyncRemoteState.Success, final.Result.State);
                Assert.Equal("Complete", final.Result.Message);
                lock (Updates)
                {
                    Assert.Contains("TransferUsbImage", Updates);
                    Assert.Contains("TransferPocketImage", Updates);
                }
                FirmwareData data = new Reprogrammer().GetUpdateData(DeviceType.DUC, Path.Combine(Work, device.DeviceName + ".usb"), Path.Combine(Work, device.DeviceName + ".pocket"));
                AssertStored(data.USBImage, new byte[0x401], store + ".0");
                // The pocket is stored from its first data byte, so the expected bytes skip the
                // first 0x100 of the pocket image; pocket files use .1 here because .0 holds the
                // USB image.
                AssertStored(data.PocketImage.Skip(0x100).ToArray(), new byte[900], store + ".1");
                Context context = ChargerStandIn.Devices.GetContextByName(device.DeviceName);
                Assert.True(SpinWait.SpinUntil(() => context.CurrentState is DUCDeviceAvailableState, 5000));
                ChargerStandIn.Remove("COM34", "1604");
            }
        }

        [Theory]
        [InlineData("COM35", "--refuse 1", "PocketNotAvailable")] // refused at the start
        [InlineData("COM49", "--fail-flash 9", "ReprogrammingError")] // failed while flashing
        public void CiuThatFailsTheSessionEndsWithItsFault(string port, string fault, string message)
        {
            // Each row adds one fault flag and expects that fault's name as the failure message,
            // with a 30-second limit.
            using (new ChargerStandIn(port, "CIU 1.00.0 --pockets 1 " + fault))
            {
                DetectedDeviceArgs device = ChargerStandIn.AddAndWait(port, "1603");
                var lines = TestFirmware.HexLines(new KeyValuePair<int, byte[]>(0, TestFirmware.Data(300, 23)));

                RemoteEventArgs final = Upgrade(device.DeviceName, DeviceType.CIU, lines, null, 30);

                Assert.Equal(AsyncRemoteState.Fail, final.Result.State);
                Assert.Equal(message, final.Result.Message);
                Context context = ChargerStandIn.Devices.GetContextByName(device.DeviceName);
                // Even after a fault, the CIU context must return to its available state.
                Assert.True(SpinWait.SpinUntil(() => context.CurrentState is CIUDeviceAvailableState, 5000));
                ChargerStandIn.Remove(port, "1603");
            }
        }

        [Fact]
        public void Gen2PocketsAreReprogrammedLineByLine()
        {
            string store = Store("COM36");
            using (new ChargerStandIn("COM36", "GEN2 V02.00 --pockets 2 --store " + store))
            {
                DetectedDeviceArgs device = ChargerStandIn.AddAndWait("COM36", "1606", 30, "0036", "Charger");
                byte[] image = TestFirmware.Data(500, 41);
                // The image holds 500 bytes at 0x400 for a GEN2 with two pockets.
                var lines = TestFirmware.HexLines(new KeyValuePair<int, byte[]>(0x400, image));

                RemoteEventArgs final = Upgrade(device.DeviceName, DeviceType.GEN2, null, lines, 90);

                Assert.Equal(AsyncRemoteState.Success, final.Result.State);
                Assert.Equal("Complete", final.Result.Message);
                lock (Updates)
                {
                    // With two pockets, the progress must include preparing pocket 2, so both
                    // pockets are programmed in turn.
                    Assert.Contains("Begin Prepare Pocket 2", Updates);
                    Assert.Contains("TransferPocketImage", Updates);
                }
                // The second pocket's file holds exactly the 500 data bytes from 0x400, without
                // the leading blank bytes that the full image has.
                Assert.Equal(image, File.ReadAllBytes(store + ".1"));
                Context context = ChargerStandIn.Devices.GetContextByName(device.DeviceName);
                // Both the state and IsUpgradeInProgress must settle within 5 seconds before the
                // device is removed.
                Assert.True(SpinWait.SpinUntil(() => context.CurrentState is GEN2DeviceAvailableState && !context.IsUpgradeInProgress, 5000));
                ChargerStandIn.Remove("COM36", "1606");
            }
        }

        [Fact]
        public void Gen2WhosePocketsStopTakingTheImageEndsWithReprogrammingError()
        {
            // With --fail-after 1, GEN2 ends with ReprogrammingError rather than the Failed
            // message that BDR gives.
            using (new ChargerStandIn("COM40", "GEN2 V02.00 --pockets 2 --fail-after 1"))
            {
                DetectedDeviceArgs device = ChargerStandIn.AddAndWait("COM40", "1606", 30, "0040", "Charger");
                var lines = TestFirmware.HexLines(new KeyValuePair<int, byte[]>(0, TestFirmware.Data(64, 43)));

                RemoteEventArgs final = Upgrade(device.DeviceName, DeviceType.GEN2, null, lines, 60);

                Assert.Equal(AsyncRemoteState.Fail, final.Result.State);
                Assert.Equal("ReprogrammingError", final.Result.Message);
                ChargerStandIn.Remove("COM40", "1606");
            }
        }

        [Fact]
        public void Gen2WithABatteryInAPocketIsNotReprogrammed()
        {
            // --battery 2 marks pocket 2 as holding a battery, and the upgrade must end with
            // BatteryInPocketCannotReprogram.
            using (new ChargerStandIn("COM37", "GEN2 V02.00 --pockets 2 --battery 2"))
            {
                DetectedDeviceArgs device = ChargerStandIn.AddAndWait("COM37", "1606", 30, "0037", "Charger");
                var lines = TestFirmware.HexLines(new KeyValuePair<int, byte[]>(0, TestFirmware.Data(64, 42)));

                RemoteEventArgs final = Upgrade(device.DeviceName, DeviceType.GEN2, null, lines, 30);

                Assert.Equal(AsyncRemoteState.Fail, final.Result.State);
                Assert.Equal("BatteryInPocketCannotReprogram", final.Result.Message);
                ChargerStandIn.Remove("COM37", "1606");
            }
        }

        [Fact]
        public void Gen2EIsProgrammedThroughItsEntryModeUpToTheCodeFlashEnd()
        {
            string store = Store("COM38");
            using (new ChargerStandIn("COM38", "GEN2 V03.00 --pockets 1 --tier GEN2E --store " + store, true))
            {
                DetectedDeviceArgs device = ChargerStandIn.AddAndWait("COM38", "1606", 30, "0038", "Charger");
                // The three regions are 300 bytes at 0x400, 1024 bytes at 0x1800 ending at 0x1BFF,
                // and 64 bytes at 0x3000.
                var lines = TestFirmware.HexLines(new KeyValuePair<int, byte[]>(0x400, TestFirmware.Data(300, 51)),
                    new KeyValuePair<int, byte[]>(0x1800, TestFirmware.Data(1024, 52)),
                    new KeyValuePair<int, byte[]>(0x3000, TestFirmware.Data(64, 53)));

                RemoteEventArgs final = Upgrade(device.DeviceName, DeviceType.GEN2E, null, lines, 90);

                Assert.Equal(AsyncRemoteState.Success, final.Result.State);
                Assert.Equal("Complete", final.Result.Message);
                lock (Updates) Assert.Contains("TransferPocketImage", Updates);
                // The full 512 KiB pocket image is rebuilt from the same file for the comparison.
                byte[] image = new Reprogrammer().GetUpdateData(DeviceType.GEN2E, null, Path.Combine(Work, device.DeviceName + ".pocket")).PocketImage;
                byte[] stored = File.ReadAllBytes(store + ".0");
                // Blocks 1 (from 0x400) to 6 (to 0x1BFF): the data at 0x3000 lies past the code flash.
                Assert.Equal(0x1C00 - 0x400, stored.Length);
                // Stored bytes match the image from 0x400, including the gap from 0x52C to 0x17FF,
                // which is compared as the image holds it.
                Assert.Equal(image.Skip(0x400).Take(stored.Length), stored);
                // The adapter is taken from the device's Context so that its RTS line can be read
                // after the upgrade.
                GEN2Adapter adapter = (GEN2Adapter)ChargerStandIn.Devices.GetContextByName(device.DeviceName).Adapter;
                Assert.False(adapter.rts_status()); // the serial port is open again
                ChargerStandIn.Remove("COM38", "1606");
            }
        }

        [Fact]
        public void Gen2EThatRefusesTheEraseEndsFailed()
        {
            // --refuse 1 makes this GEN2E refuse the erase, and the result must be
            // ReprogrammingError.
            using (new ChargerStandIn("COM39", "GEN2 V03.00 --pockets 1 --tier GEN2E --refuse 1", true))
            {
                DetectedDeviceArgs device = ChargerStandIn.AddAndWait("COM39", "1606", 30, "0039", "Charger");
                var lines = TestFirmware.HexLines(new KeyValuePair<int, byte[]>(0, TestFirmware.Data(64, 54)));

                RemoteEventArgs final = Upgrade(device.DeviceName, DeviceType.GEN2E, null, lines, 60);

                Assert.Equal(AsyncRemoteState.Fail, final.Result.State);
                Assert.Equal("ReprogrammingError", final.Result.Message);
                ChargerStandIn.Remove("COM39", "1606");
            }
        }

        [Fact]
        public void UnknownDeviceEndsDeviceIsNotFound()
        {
            // This reads Devices so it exists before the event is raised, even though no device is
            // opened in this test.
            GC.KeepAlive(ChargerStandIn.Devices);
            // No device is open on COM99, so no file is given, and the result must name
            // DeviceIsNotFound within 15 seconds.
            RemoteEventArgs final = Upgrade("Pritatro IMPRES CIU (COM99)", DeviceType.CIU, null, null, 15);

            Assert.Equal(AsyncRemoteState.Fail, final.Result.State);
            Assert.Equal("DeviceIsNotFound", final.Result.Message);
        }
    }
}
