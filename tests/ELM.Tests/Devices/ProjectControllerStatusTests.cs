/*
 * Checks how ProjectControllerStatusEvaluator rates an sACN controller linked to an online
 * gateway, before and after it is marked done.
 */
using System;
using ELM.Model;
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using Xunit;

namespace ELM.Tests.Devices
{
    public class ProjectControllerStatusTests
    {
        [Fact]
        public void SacnControllerNeedsSetupUntilMarkedLive()
        {
            // sACN universes are never compared, so the done mark and the address decide the state.
            var controller = new ProjectController("C1", 1, "Truss", Array.Empty<ProjectControllerOutput>()) { Protocol = StripFixture.EDMXUniverseType.sACN };
            // Colon MAC here and dashes on the gateway: the evaluator still pairs the two.
            controller.LinkedMac = "00:11:22:33:44:01";
            var gateway = new Gateway("gw") { MacAddress = "00-11-22-33-44-01", Ip = "10.0.0.5", Presence = GatewayPresence.Online };

            ProjectControllerState before = ProjectControllerStatusEvaluator.Evaluate(controller, [gateway]).State;
            controller.MarkedDone = true;
            // Same controller and gateway; only MarkedDone changes between the two evaluations.
            ProjectControllerState after = ProjectControllerStatusEvaluator.Evaluate(controller, [gateway]).State;

            Assert.Equal(ProjectControllerState.NeedsSetup, before);
            Assert.Equal(ProjectControllerState.Ready, after);
        }
    }
}
