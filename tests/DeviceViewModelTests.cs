/*
 * Tests the view model behind the device screens against chargers opened on COM ports and a
 * LocalServer holding an UpdateFile.xml. Every test uses the single shared DeviceViewModel, so
 * each test uses its own COM names, clears the upgrade selections it makes, and removes its
 * devices before leaving. The cases cover listing with versions, comparison with the newest
 * version on the server, and selection for upgrade. They also cover versions reported late, and
 * plug-in, removal and stop handling.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.DeviceLib;
using Pritatro.IMPRESReprogrammer.DownloadLib;
using Pritatro.IMPRESReprogrammer.UI.ViewModels;
using Xunit;

namespace Pritatro.IMPRESReprogrammer.Tests
{
    /// <summary>
    /// The screens' view model, with the charger stand-ins and a local update server.
    /// </summary>
    public class DeviceViewModelTests
    {
        // Created off xunit's synchronization context, like the device model.
        private static readonly DeviceViewModel ViewModel = Task.Run(() =>
        {
            // Reading ChargerStandIn.Devices before the view model instance is fetched makes that
            // static object exist first, on this worker thread; GC.KeepAlive keeps the read from
            // being dropped.
            GC.KeepAlive(ChargerStandIn.Devices);
            return DeviceViewModel.InstanceDevViewModel;
        }).Result;

        private static DeviceInfo Listed(string port)
        {
            DeviceInfo device = null;
            // Polls for up to 15 seconds for the port's entry with a version set, because a device
            // can be listed before its version arrives; it returns null on timeout.
            SpinWait.SpinUntil(() => (device = ViewModel.ListOfConnectedDevices.FirstOrDefault(d => d.Port == port && d.UIVersionNum != null)) != null, 15000);
            return device;
        }

        /// <summary>
        /// Writes an UpdateFile.xml offering only BDR versions, in the given order, into the
        /// server's Updates folder; the caller disposes the returned server.
        /// </summary>
        private static LocalServer ServeVersions(params string[] bdrVersions)
        {
            var server = new LocalServer();
            var update = new UpdateFile();
            var bdr = new Device(DeviceType.BDR);
            foreach (string version in bdrVersions)
            {
                bdr.Versions.Add(new VersionInfo { Text = version });
            }
            update.Devices.Add(bdr);
            using (var writer = new StreamWriter(Path.Combine(server.Updates, "UpdateFile.xml")))
            {
                new XmlSerializer(typeof(UpdateFile)).Serialize(writer, update);
            }
            return server;
        }

        [Fact]
        public void ChargersAreListedWithVersionsAndUpgradesOffered()
        {
            using (new ChargerStandIn("COM51", @"BDR 2.9.0 --port COM51 --announce USB\VID_0CAD&PID_1602\0051", true))
            using (new ChargerStandIn("COM52", @"BDR 2.10.0 --port COM52 --announce USB\VID_0CAD&PID_1602\0052", true))
            using (ServeVersions("2.9.0", "2.10.0", "2.2.0"))
            {
                // Getdevices lists the connected chargers, and Listed then waits for each one's
                // version.
                ViewModel.Getdevices();
                DeviceInfo old = Listed("COM51"), current = Listed("COM52");
                Assert.Equal("2.9.0", old.UIVersionNum);
                Assert.Equal("2.10.0", current.UIVersionNum);

                // The server lists 2.9.0, 2.10.0 and 2.2.0 in that order, so the newest must be
                // chosen by version number rather than by position or text; as text, "2.9.0" sorts
                // above "2.10.0".
                ViewModel.CheckForLatestVersion(null);

                // COM51 at 2.9.0 is behind 2.10.0 and gets a recommendation, while COM52 already
                // runs 2.10.0.
                Assert.Equal("2.10.0", old.NewVersionNum);
                Assert.True(old.HasVerDiff);
                Assert.Equal("Update recommended", old.Recommendation);
                Assert.False(current.HasVerDiff);
                Assert.Equal("No update required", current.Recommendation);

                ViewModel.PrepareDevicesToUpgrade();
                // Nothing is ticked yet, so the upgrade list is empty and the upgrade command is
                // disabled.
                Assert.Empty(ViewModel.ListOfRepDevices);
                Assert.False(ViewModel.IsUpgradeEnabled);

                old.IsUpadtedReq = true;
                current.IsUpadtedReq = true;
                Assert.True(ViewModel.IsUpgradeEnabled);
                ViewModel.PrepareDevicesToUpgrade();
                // Only ticked devices that are behind are taken: COM52 is ticked but already
                // current, so it is left out.
                Assert.Equal(new[] { old }, ViewModel.ListOfRepDevices);
                // Selections are reset because the view model is shared with the other tests.
                old.IsUpadtedReq = current.IsUpadtedReq = false;

                ChargerStandIn.Remove("COM51", "1602");
                ChargerStandIn.Remove("COM52", "1602");
            }
        }

        [Fact]
        public void ChargersThatReportAfterTheCheckAreComparedWhenTheirVersionsArrive()
        {
            using (new ChargerStandIn("COM55", @"BDR 2.0.0 --silent --port COM55 --announce USB\VID_0CAD&PID_1602\0055", true))
            using (new ChargerStandIn("COM56", @"BDR 1.10.0 --silent --port COM56 --announce USB\VID_0CAD&PID_1602\0056", true))
            using (ServeVersions("1.10.0", "2.0.0"))
            {
                // At start the check runs before any charger has answered.
                ViewModel.Getdevices();
                // Single is used instead of Listed because these chargers never report a version,
                // so Listed would wait until it times out.
                DeviceInfo current = ViewModel.ListOfConnectedDevices.Single(d => d.Port == "COM55");
                DeviceInfo old = ViewModel.ListOfConnectedDevices.Single(d => d.Port == "COM56");
                // With no device version known yet, the check finds no difference and leaves the
                // recommendation empty.
                ViewModel.CheckForLatestVersion(null);
                Assert.False(current.HasVerDiff);
                Assert.Equal(string.Empty, current.Recommendation);

                // The stand-ins stay silent; the versions arrive as the device states send them.
                EventSet.GetInstance().Fire(EventSet.DeviceVersionKey, null, new DetectedDeviceArgs(current.Name, "BDR", "COM55", "2.0.0", 0));
                // The view model must compare each version as it arrives, against the server
                // versions fetched by the earlier check: 1.10.0 is behind 2.0.0, and 2.0.0 matches
                // it.
                EventSet.GetInstance().Fire(EventSet.DeviceVersionKey, null, new DetectedDeviceArgs(old.Name, "BDR", "COM56", "1.10.0", 0));

                Assert.False(current.HasVerDiff);
                Assert.Equal("No update required", current.Recommendation);
                Assert.True(old.HasVerDiff);
                Assert.Equal("2.0.0", old.NewVersionNum);
                Assert.Equal("Update recommended", old.Recommendation);

                ChargerStandIn.Remove("COM55", "1602");
                ChargerStandIn.Remove("COM56", "1602");
            }
        }

        [Fact]
        public void PluggedChargerIsAddedAndRemovedAndStopClosesThePorts()
        {
            using (var charger = new ChargerStandIn("COM53", "CIU 1.02.0 --pockets 3"))
            using (new ChargerStandIn("COM54", @"BDR 1.0.0 --port COM54 --announce USB\VID_0CAD&PID_1602\0054", true))
            {
                // COM53 is already open through an earlier plug-in; COM54 is plugged in now.
                ChargerStandIn.AddAndWait("COM53", "1603");
                // The interface path carries the same product id and the USB device-interface
                // GUID, in the form a WM_DEVICECHANGE message delivers.
                ViewModel.ProcessDeviceInsert("1602", @"USB#VID_0CAD&PID_1602#0054#{a5dcbf10-6530-11d2-901f-00c04fb951ed}");
                Assert.Equal("1.0.0", Listed("COM54").UIVersionNum);

                ViewModel.ProcessDeviceRemove("1602", @"USB#VID_0CAD&PID_1602#0054#{a5dcbf10-6530-11d2-901f-00c04fb951ed}");
                // Removal takes the device off both the view model's list and the device contexts.
                Assert.DoesNotContain(ViewModel.ListOfConnectedDevices, d => d.Port == "COM54");
                Assert.Null(ChargerStandIn.Devices.GetContextByName("Pritatro IMPRES BDR (COM54)"));

                // Stop must close every open port, including COM53, which was opened through
                // AddAndWait rather than ProcessDeviceInsert.
                ViewModel.Stop();
                // The program stops its event manager on exit; the tests go on with it, so it is
                // started again at once (its receive loop keeps its registrations).
                Task.Run(() => RemoteEventManager.InstanceRemoteEventManager.Start()).Wait();
                // The port closes asynchronously, so it is polled before its context is expected
                // to be gone.
                Assert.True(SpinWait.SpinUntil(() => charger.Closed, 5000));
                Assert.Null(ChargerStandIn.Devices.GetContextByName("Pritatro IMPRES CIU (COM53)"));
            }
        }
    }
}
