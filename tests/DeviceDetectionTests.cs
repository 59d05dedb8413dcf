using System;
using System.Collections.Generic;
using System.Threading;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.DeviceLib;
using Xunit;

namespace Pritatro.IMPRESReprogrammer.Tests
{
    public class DeviceDetectionTests
    {
        private readonly List<DetectedDeviceArgs> Detected = new List<DetectedDeviceArgs>();

        private DetectedDeviceArgs AddAndWait(string port, string pid, int seconds = 15)
        {
            EventHandler<DetectedDeviceArgs> handler = (sender, e) => { lock (Detected) Detected.Add(e); };
            EventSet.GetInstance().RealTimeDeviceEventHandler += handler;
            try
            {
                DeviceModel.Instance().DeviceHandler_AddDevice(new DeviceInfo(port, pid), false);
                DetectedDeviceArgs found = null;
                SpinWait.SpinUntil(() => { lock (Detected) return (found = Detected.Find(d => d.PortName == port)) != null; }, seconds * 1000);
                return found;
            }
            finally
            {
                EventSet.GetInstance().RealTimeDeviceEventHandler -= handler;
            }
        }

        private static void Remove(string port, string pid)
        {
            DeviceModel.Instance().DeviceHandler_RemoveDevice(new DeviceInfo(port, pid));
        }

        [Theory]
        [InlineData("COM21", "1602", "BDR 3.4.5", "3.4.5", 0)]
        [InlineData("COM22", "1603", "CIU 2.10.7 --pockets 4", "2.10.7", 4)]
        [InlineData("COM23", "1604", "DUC 1.05.2 --pockets 2", "1.05.2", 2)]
        public void ChargerIsReportedWithItsVersion(string port, string pid, string standIn, string version, int pockets)
        {
            using (var charger = new ChargerStandIn(port, standIn))
            {
                DetectedDeviceArgs found = AddAndWait(port, pid);
                Assert.NotNull(found);
                Assert.Equal(version, found.Version);
                Assert.Equal(pockets, found.NumberOfPockets);
                Assert.Equal(pid, found.DeviceType);

                Remove(port, pid);
                Assert.True(SpinWait.SpinUntil(() => charger.Closed, 5000));
                Assert.Null(DeviceModel.Instance().GetContextByName(found.DeviceName));
            }
        }

        [Fact]
        public void SilentBdrIsReportedUnknownAfterItsRetries()
        {
            using (new ChargerStandIn("COM24", "BDR 1.0.0 --silent"))
            {
                AddAndWait("COM24", "1602", 1);
                Context context = DeviceModel.Instance().GetContextByName("Pritatro IMPRES BDR (COM24)");
                Assert.True(SpinWait.SpinUntil(() => context.DeviceNode.DeviceInformation != null, 10000));
                Assert.Equal("Unknown Device Information", context.DeviceNode.DeviceInformation.VersionNum[0]);
                Assert.True(context.Adapter.hasUnknownId);
                Remove("COM24", "1602");
            }
        }

        [Fact]
        public void ChargerWithManufactureNumberIsFoundUnderBothNames()
        {
            using (new ChargerStandIn("COM25", "CIU 2.00.0 --pockets 1 --id 7788"))
            {
                Assert.NotNull(AddAndWait("COM25", "1603"));
                Context byPort = DeviceModel.Instance().GetContextByName("Pritatro IMPRES CIU (COM25)");
                Assert.NotNull(byPort);
                Assert.True(SpinWait.SpinUntil(() => byPort.Adapter.DeviceName.Contains("(ID: 7788)"), 5000));
                Assert.Same(byPort, DeviceModel.Instance().GetContextByName(byPort.Adapter.DeviceName));
                Remove("COM25", "1603");
            }
        }
    }
}
