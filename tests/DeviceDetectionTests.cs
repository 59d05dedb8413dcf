/*
 * Tests that a charger on a serial port is detected and reported with its version, pocket count
 * and type, and that it is forgotten once removed. Each test opens a ChargerStandIn on a COM name
 * with an argument string describing the device. It raises an arrival with a USB product id
 * through AddAndWait and checks the DetectedDeviceArgs or context that result. It then removes the
 * device and waits for the port to close. Every case uses its own COM name, so one test's contexts
 * never answer another's lookups.
 */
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
        /// <summary>
        /// Product ids 1602, 1603 and 1604 pair with the BDR, CIU and DUC strings; the BDR string
        /// has no --pockets and is expected to report zero pockets.
        /// </summary>
        [Theory]
        [InlineData("COM21", "1602", "BDR 3.4.5", "3.4.5", 0)]
        [InlineData("COM22", "1603", "CIU 2.10.7 --pockets 4", "2.10.7", 4)]
        [InlineData("COM23", "1604", "DUC 1.05.2 --pockets 2", "1.05.2", 2)]
        public void ChargerIsReportedWithItsVersion(string port, string pid, string standIn, string version, int pockets)
        {
            using (var charger = new ChargerStandIn(port, standIn))
            {
                DetectedDeviceArgs found = ChargerStandIn.AddAndWait(port, pid);
                Assert.NotNull(found);
                Assert.Equal(version, found.Version);
                Assert.Equal(pockets, found.NumberOfPockets);
                Assert.Equal(pid, found.DeviceType);

                ChargerStandIn.Remove(port, pid);
                // Removal completes asynchronously, so the port is polled for up to five seconds
                // before the context lookup, which must then return null.
                Assert.True(SpinWait.SpinUntil(() => charger.Closed, 5000));
                Assert.Null(ChargerStandIn.Devices.GetContextByName(found.DeviceName));
            }
        }

        [Theory]
        [InlineData("COM26", "1606", "GEN2", "GEN2")]
        [InlineData("COM27", "1611", "GEN2V", "GEN2V")]
        public void Gen2ChargerIsReportedWithItsPocketsAndTier(string port, string pid, string tier, string type)
        {
            using (var charger = new ChargerStandIn(port, "GEN2 V02.07 --pockets 3 --tier " + tier))
            {
                // The name checked below carries "Charger:0042", matching the last two arguments
                // given here.
                DetectedDeviceArgs found = ChargerStandIn.AddAndWait(port, pid, 30, "0042", "Charger");
                Assert.NotNull(found);
                Assert.Equal("V02.07", found.Version);
                Assert.Equal(3, found.NumberOfPockets);
                Assert.Equal(tier, found.Gen2Tier);
                // Looking up the composed name and the reported name must give the same object, so
                // both names lead to one device.
                Context context = ChargerStandIn.Devices.GetContextByName("Pritatro IMPRES GEN2 Charger:0042 (" + port + ")");
                Assert.Same(context, ChargerStandIn.Devices.GetContextByName(found.DeviceName));
                Assert.Equal(type, context.DeviceNode.Type);
                ChargerStandIn.Remove(port, pid);
                Assert.True(SpinWait.SpinUntil(() => charger.Closed, 5000));
            }
        }

        [Fact]
        public void SilentBdrIsReportedUnknownAfterItsRetries()
        {
            using (new ChargerStandIn("COM24", "BDR 1.0.0 --silent"))
            {
                // The return value is not checked because a silent BDR never answers; the poll on
                // DeviceInformation below waits for the retries to end.
                ChargerStandIn.AddAndWait("COM24", "1602", 1);
                Context context = ChargerStandIn.Devices.GetContextByName("Pritatro IMPRES BDR (COM24)");
                Assert.True(SpinWait.SpinUntil(() => context.DeviceNode.DeviceInformation != null, 10000));
                // Once the retries run out, the first version entry holds the fixed unknown text
                // and the adapter flags its id as unknown.
                Assert.Equal("Unknown Device Information", context.DeviceNode.DeviceInformation.VersionNum[0]);
                Assert.True(context.Adapter.hasUnknownId);
                ChargerStandIn.Remove("COM24", "1602");
            }
        }

        [Fact]
        public void ChargerWithManufactureNumberIsFoundUnderBothNames()
        {
            using (new ChargerStandIn("COM25", "CIU 2.00.0 --pockets 1 --id 7788"))
            {
                Assert.NotNull(ChargerStandIn.AddAndWait("COM25", "1603"));
                Context byPort = ChargerStandIn.Devices.GetContextByName("Pritatro IMPRES CIU (COM25)");
                Assert.NotNull(byPort);
                // The manufacture number arrives after detection, so the name is polled until it
                // gains the "(ID: 7788)" suffix; the new name must then find the same context as
                // the port name.
                Assert.True(SpinWait.SpinUntil(() => byPort.Adapter.DeviceName.Contains("(ID: 7788)"), 5000));
                Assert.Same(byPort, ChargerStandIn.Devices.GetContextByName(byPort.Adapter.DeviceName));
                ChargerStandIn.Remove("COM25", "1603");
            }
        }
    }
}
