/*
 * Checks how ChargerStandIn.Devices lists chargers on serial ports and maps USB plug and unplug
 * notifications back to ports. Each test opens one ChargerStandIn per port, passing an argument
 * line that sets the device type, version and what it announces, and the using blocks close them
 * all when the test ends. The results are checked by Port, Type, PID and Name, and a port that has
 * been found once is not returned again.
 */
using System.Linq;
using System.Threading;
using Pritatro.IMPRESReprogrammer.CommonUtilsLib;
using Pritatro.IMPRESReprogrammer.DeviceLib;
using Xunit;

namespace Pritatro.IMPRESReprogrammer.Tests
{
    /// <summary>
    /// DeviceModel finding chargers through the WMI and Cypress stand-ins, which read what the
    /// charger stand-ins announce.
    /// </summary>
    public class PortEnumerationTests
    {
        [Fact]
        public void EnumPortsListsEachAnnouncedChargerOnce()
        {
            using (new ChargerStandIn("COM41", @"BDR 4.1.0 --port COM41 --announce USB\VID_0CAD&PID_1602\0041", true))
            using (new ChargerStandIn("COM42", @"GEN2 V04.20 --pockets 1 --port COM42 --announce USB\VID_0CAD&PID_1608\G42 --product Hub", true))
            using (new ChargerStandIn("COM43", @"BDR 0 --silent --port COM43 --announce USB\VID_04B4&PID_0003\0043", true))
            {
                // COM41 and COM42 announce one vendor ID, while COM43 is started with --silent and
                // a different vendor ID, and the assertions below expect COM43 to be left out.
                var found = ChargerStandIn.Devices.EnumPorts();

                DeviceInfo bdr = found.Single(d => d.Port == "COM41");
                Assert.Equal("BDR", bdr.Type);
                Assert.Equal("1602", bdr.PID);
                DeviceInfo gen2 = found.Single(d => d.Port == "COM42");
                Assert.Equal("GEN2", gen2.Type);
                // The Name joins the product given with --product and the announced serial, as in
                // Hub:G42.
                Assert.Contains("Hub:G42", gen2.Name);
                Assert.DoesNotContain(found, d => d.Port == "COM43");
                Assert.True(ChargerStandIn.Devices.IsProgramCommModuleNeeded);
                // A second EnumPorts leaves out both ports that the first call listed, so ports
                // already listed are not listed again.
                Assert.DoesNotContain(ChargerStandIn.Devices.EnumPorts(), d => d.Port == "COM41" || d.Port == "COM42");

                // The ports found are opened and reported with their versions.
                DetectedDeviceArgs reported = ChargerStandIn.AddAndWait(bdr);
                Assert.Equal("4.1.0", reported.Version);
                // Devices is shared by every test, so the device added here is removed before the
                // port closes.
                ChargerStandIn.Remove("COM41", "1602");
            }
        }

        [Fact]
        public void PluggedChargerIsFoundAndItsRemovalMappedBackOnce()
        {
            using (new ChargerStandIn("COM44", @"CIU 1.00.0 --pockets 1 --port COM44 --announce USB\VID_0CAD&PID_1603\0044", true))
            {
                const string notification = @"USB#VID_0CAD&PID_1603#0044#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";

                // The notification carries the same PID and serial that COM44 announces.
                DeviceInfo added = ChargerStandIn.Devices.GetPortInfoOnAdding("1603", notification);

                Assert.Equal("COM44", added.Port);
                Assert.Equal("CIU", added.Type);
                // A second add for the same notification gives null, and removal maps back only
                // once, so a repeated notification yields nothing.
                Assert.Null(ChargerStandIn.Devices.GetPortInfoOnAdding("1603", notification));
                Assert.Equal("COM44", ChargerStandIn.Devices.GetPortInfoOnRemoving("1603", notification).Port);
                Assert.Null(ChargerStandIn.Devices.GetPortInfoOnRemoving("1603", notification));
            }
        }

        [Fact]
        public void PluggedGen2MissingFromTheCypressListIsNotMappedToAnotherPort()
        {
            using (new ChargerStandIn("COM45", @"GEN2 V04.20 --pockets 1 --port COM45 --announce USB\VID_0CAD&PID_1608\G45", true))
            using (new ChargerStandIn("COM46", @"BDR 4.1.0 --port COM46 --announce USB\VID_0CAD&PID_1602\0046", true))
            {
                // Unlike COM42, COM45 is started without --product, and its notification must give
                // null rather than the BDR on COM46, which is the only other open port.
                Assert.Null(ChargerStandIn.Devices.GetPortInfoOnAdding("1608", @"USB#VID_0CAD&PID_1608#G45#{a5dcbf10-6530-11d2-901f-00c04fb951ed}"));
                Assert.Equal("COM46", ChargerStandIn.Devices.GetPortInfoOnAdding("1602", @"USB#VID_0CAD&PID_1602#0046#{a5dcbf10-6530-11d2-901f-00c04fb951ed}").Port);
            }
        }
    }
}
