/*
 * Checks how ProjectControllerPlanner picks a static address for a project controller: it keeps
 * the gateway's current address when no one else holds it, else moves to a free one found from the
 * controller's position, with the subnet's netmask.
 */
using System;
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using Xunit;

namespace ELM.Tests.Devices
{
    public class ProjectControllerNetworkTests
    {
        [Fact]
        public void ControllerKeepsAFreeStaticAddressElseTakesTheNextFreeOneFromItsPosition()
        {
            var controller = new ProjectController("C3", 3, "Stage left", Array.Empty<ProjectControllerOutput>());
            IpMath.TryToUInt("10.0.0.0", out uint net);
            IpSubnet[] subnets = [new IpSubnet(net, 0xFFFFFF00u)];

            // The taken list holds only .103, so the current .50 is kept.
            ProjectControllerNetwork kept = ProjectControllerPlanner.ProposeNetwork(controller,
                new Gateway("gw") { Ip = "10.0.0.50" }, false, subnets, ["10.0.0.103"]);
            // Now .50 is taken too; the expected .104 is the next free address past the taken .103
            // for position 3.
            ProjectControllerNetwork moved = ProjectControllerPlanner.ProposeNetwork(controller,
                new Gateway("gw") { Ip = "10.0.0.50" }, false, subnets, ["10.0.0.50", "10.0.0.103"]);

            Assert.Equal("10.0.0.50", kept.Ip);
            Assert.Equal("10.0.0.104", moved.Ip);
            Assert.Equal("255.255.255.0", moved.Netmask);
        }
    }
}
