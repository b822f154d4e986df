/*
 * Drives the Device Manager's plan path: PlanBuilder turns a recipe and selected units into
 * proposed settings, PlanValidator checks them against gateways already on the network and the
 * known subnets, and NodeCapacityGate trims the validated plan. Each test builds a fresh schema
 * and fresh config states, so a change such as the network flag in the last test stays local.
 */
using System.Collections.Generic;
using System.Linq;
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using Xunit;

namespace ELM.Tests.Devices
{
    /// <summary>
    /// The Device Manager's recipe path: PlanBuilder and PlanValidator on a profile schema whose
    /// field ids are the program's own (hidden strings, read through its calls).
    /// </summary>
    public class DevicePlanTests
    {
        /// <summary>
        /// Read once and shared by the schema and the assertions, so both name the same field
        /// whatever its id is.
        /// </summary>
        private static readonly string s_nameField = awe.jlw(8197);

        /// <summary>
        /// A new schema on every call, with the DHCP flag, two ip-typed fields and the name field,
        /// so callers may change it without touching other tests.
        /// </summary>
        private static DeviceConfigSchema Schema() => new DeviceConfigSchema
        {
            Fields = new[]
            {
                new ConfigField { Id = FieldIds.IpDhcp },
                new ConfigField { Id = FieldIds.IpAddress, Type = "ip" },
                new ConfigField { Id = FieldIds.SubnetMask, Type = "ip" },
                new ConfigField { Id = s_nameField },
            },
        };

        /// <summary>
        /// The gateway key and the MAC both come from the position; Ip is the unit's current
        /// address, which the recipe replaces. The MAC is normalized so it matches the keys of the
        /// config-state dictionary built from it.
        /// </summary>
        private static SelectedDevice Unit(int position, string label, string ip) => new SelectedDevice
        {
            Device = new Gateway("gw-" + position) { Ip = ip },
            Position = position,
            Support = DeviceSupportLevel.Supported,
            Label = label,
            Mac = DeviceAssignmentTable.NormalizeMac("00:11:22:33:44:0" + position),
        };

        /// <summary>
        /// The overload for plans with no other gateway on the network.
        /// </summary>
        private static ValidatedPlan BuildAndValidate(Recipe recipe, params SelectedDevice[] units)
            => BuildAndValidate(recipe, [], units);

        private static ValidatedPlan BuildAndValidate(Recipe recipe, Gateway[] onNetwork, params SelectedDevice[] units)
        {
            DeviceConfigSchema schema = Schema();
            // One config state per unit, keyed by its MAC; ToDictionary throws if two units share
            // a MAC.
            Plan plan = PlanBuilder.Build(recipe, units, units.ToDictionary(u => u.Mac, _ => new DeviceConfigState(schema)));
            IpMath.TryToUInt("10.0.0.0", out uint net);
            return PlanValidator.Validate(plan, onNetwork, [new IpSubnet(net, 0xFFFFFF00u)]);
        }

        /// <summary>
        /// Static addressing from base .10, stepping by stride per unit; the name is "Truss "
        /// followed by the label token, giving "Truss Left" for a unit labelled Left.
        /// </summary>
        private static Recipe AutoIp(int stride) => new Recipe
        {
            // The name template's label token is the program's own string.
            NameTemplate = "Truss " + awe.jlw(5854),
            Ip = new IpRecipe { Static = true, BaseIp = "10.0.0.10", Stride = stride, Netmask = "255.255.255.0" },
        };

        [Fact]
        public void AutoIpRecipeGivesEachUnitItsAddressAndName()
        {
            ValidatedPlan plan = BuildAndValidate(AutoIp(2), Unit(1, "Left", "10.0.0.201"), Unit(2, "Right", "10.0.0.202"));

            // Stride 2 from .10: the first unit gets .10 and the second .12, replacing their
            // current .201 and .202.
            Assert.Equal(new[] { "10.0.0.10", "10.0.0.12" }, plan.Devices.Select(d => d.Proposed.Device[FieldIds.IpAddress]));
            Assert.Equal(new[] { "Truss Left", "Truss Right" }, plan.Devices.Select(d => d.Proposed.Device[s_nameField]));
            Assert.True(plan.CanApply);
        }

        [Fact]
        public void ValidatorBlocksEveryUnitGivenTheSameAddress()
        {
            // Stride 0 gives both units .10, so the duplicate blocks both rows, not just the
            // second.
            ValidatedPlan plan = BuildAndValidate(AutoIp(0), Unit(1, "Left", "10.0.0.201"), Unit(2, "Right", "10.0.0.202"));

            Assert.All(plan.Devices, d => Assert.Equal(RowVerdict.Blocked, d.Verdict));
            Assert.Equal(2, plan.Blocked);
            Assert.False(plan.CanApply);
        }

        [Fact]
        public void AddressHeldByAnotherGatewayIsBlockedButNotTheUnitsOwnOldOne()
        {
            // The planned unit's own entry on the network holds 10.0.0.10 already: the plan replaces it.
            var own = new Gateway("gw-1") { Ip = "10.0.0.10", MacAddress = "00-11-22-33-44-01" };
            var other = new Gateway("other") { Ip = "10.0.0.10", MacAddress = "AA:BB:CC:DD:EE:FF" };

            // Both runs plan .10 for gw-1. The own entry gives its MAC with dashes yet is still
            // recognized as the planned unit, so its old .10 is no clash; the other gateway's .10
            // is.
            ValidatedPlan replacing = BuildAndValidate(AutoIp(1), [own], Unit(1, "Left", "10.0.0.201"));
            ValidatedPlan clashing = BuildAndValidate(AutoIp(1), [other], Unit(1, "Left", "10.0.0.201"));

            Assert.Equal(RowVerdict.Ready, replacing.Devices[0].Verdict);
            Assert.Equal(RowVerdict.Blocked, clashing.Devices[0].Verdict);
        }

        [Fact]
        public void RowsPastTheNodeCapAreNotAppliedAfterValidation()
        {
            ValidatedPlan plan = BuildAndValidate(AutoIp(1), Unit(1, "A", "10.0.0.201"), Unit(2, "B", "10.0.0.202"), Unit(3, "C", "10.0.0.203"));

            // As the auto-config page gates a validated plan with the licence's node cap.
            NodeCapacityGate.Apply(plan, 2);

            // With a cap of 2 over three Ready rows, the third becomes OverCapacity and the first
            // two stay Ready.
            Assert.Equal(new[] { RowVerdict.Ready, RowVerdict.Ready, RowVerdict.OverCapacity }, plan.Devices.Select(d => d.Verdict));
        }

        [Fact]
        public void NewAddressOnANetworkFieldAsksForConfirmation()
        {
            // A profile whose address field restarts the device's network when it changes.
            DeviceConfigSchema schema = Schema();
            // With Network set, moving the address from .201 to .10 makes the row a Warning rather
            // than Ready.
            schema.Field(FieldIds.IpAddress).Network = true;
            SelectedDevice unit = Unit(1, "Left", "10.0.0.201");
            Plan plan = PlanBuilder.Build(AutoIp(1), [unit], new Dictionary<string, DeviceConfigState> { [unit.Mac] = new DeviceConfigState(schema) });
            IpMath.TryToUInt("10.0.0.0", out uint net);

            ValidatedPlan validated = PlanValidator.Validate(plan, [], [new IpSubnet(net, 0xFFFFFF00u)]);

            Assert.Equal(RowVerdict.Warning, validated.Devices[0].Verdict);
        }
    }
}
