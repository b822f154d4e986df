/*
 * Checks that a device assignment table imported from text matches gateways by MAC address
 * whatever the separator style, and that the selection it drives keeps the table's order and
 * labels.
 */
using System.Linq;
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using Xunit;

namespace ELM.Tests.Devices
{
    public class DeviceAssignmentTests
    {
        [Fact]
        public void ImportedTableSelectsTheGatewaysInItsOrderAndReportsBadLines()
        {
            var table = new DeviceAssignmentTable();
            // The first line starts with # and is not reported as invalid; the two good lines
            // write their MACs with dashes and with dotted groups of four, unlike the gateways'
            // colon form.
            ImportResult result = table.ImportFromText(
                "# mac,label,zone\r\n00-11-22-33-44-02,Right,Truss\r\nnot-a-mac,Middle\r\n0011.2233.4401,Left,Truss\r\n");

            var gateways = new[]
            {
                new Gateway("gw-1") { MacAddress = "00:11:22:33:44:01" },
                new Gateway("gw-2") { MacAddress = "00:11:22:33:44:02" },
                new Gateway("gw-3") { MacAddress = "00:11:22:33:44:03" },
            };
            // gw-3 has no row in the table, so the result holds only the two listed gateways, in
            // file order with gw-2 first.
            var selected = SelectionResolver.Resolve(new SelectionSpec { SupportedOnly = false }, table, gateways);

            Assert.Equal(2, result.Assigned);
            Assert.Equal(new[] { "not-a-mac,Middle" }, result.InvalidLines);
            Assert.Equal(new[] { "gw-2", "gw-1" }, selected.Select(d => d.Device.Key));
            Assert.Equal(new[] { "Right", "Left" }, selected.Select(d => d.Label));
        }
    }
}
