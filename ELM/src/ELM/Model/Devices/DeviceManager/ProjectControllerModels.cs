/*
 * Builds device-facing work for imported project controllers. A controller gets a display model
 * and a device profile, and the profile decides whether a discovered gateway could be its
 * hardware. The planner clones a device's current configuration, writes the controller's name,
 * address and per-port universes into the clone, and diffs the two to get a verdict. Routing
 * points a controller's output universes at its address. The status evaluator compares a linked
 * controller with the gateway that has the same MAC. The table holds the controllers, republishes
 * the distinct linked MACs and raises Changed after each list edit or watched property edit.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System;


namespace ELM.Model.Devices.DeviceManager
{
	public static class ProjectControllerModels
	{
		/// <summary>
		/// Fallback from SKU to model name, used only when a controller has no model of its own;
		/// keys match regardless of case.
		/// </summary>
		static readonly Dictionary<string, string> s_skuModels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [global::awe.jlw(499977)] = global::awe.jlw(499991), [global::awe.jlw(500207)] = global::awe.jlw(500215), [global::awe.jlw(500178)] = global::awe.jlw(503691), [global::awe.jlw(503377)] = global::awe.jlw(499689) };
		/// <summary>
		/// An explicit model wins, trimmed. Otherwise the trimmed SKU is looked up, and an unknown,
		/// blank or null SKU yields an empty string rather than null, so callers such as
		/// IsCandidate can read Length directly.
		/// </summary>
		public static string DisplayModel(string model, string sku)
		{
			if (!string.IsNullOrWhiteSpace(model))
				return model.Trim();
			return !string.IsNullOrWhiteSpace(sku) && s_skuModels.TryGetValue(sku.Trim(), out string name) ? name : "";
		}

		public static string DisplayModel(ProjectController c)
		{
			return c == null ? "" : DisplayModel(c.Model, c.Sku);
		}

		/// <summary>
		/// Blank input gives an empty string. One specific IC name, compared case-insensitively, is
		/// swapped for a label chosen by bit depth 8 or 16; any other depth or IC returns the
		/// trimmed name as given.
		/// </summary>
		public static string PixelTypeLabel(string pixelIc, int bitDepth)
		{
			if (string.IsNullOrWhiteSpace(pixelIc))
				return "";
			string t = pixelIc.Trim();
			if (string.Equals(t, global::awe.jlw(505874), StringComparison.OrdinalIgnoreCase) && (bitDepth == 8 || bitDepth == 16))
				return bitDepth == 16 ? global::awe.jlw(500030) : global::awe.jlw(500050);
			return t;
		}

		/// <summary>
		/// Resolves by display model, so a controller known only by a listed SKU still finds a
		/// profile; the shared resolver is used when none is passed.
		/// </summary>
		public static DeviceProfile ProfileFor(ProjectController c, ProfileResolver resolver = null)
		{
			return (resolver ?? ProfileResolver.Shared).ResolveByModelName(DisplayModel(c));
		}

		public static bool CanConfigure(ProjectController c, ProfileResolver resolver = null)
		{
			DeviceProfile p = ProfileFor(c, resolver);
			// A profile alone is not enough: it must also be flagged ConfigReady and carry a
			// Config.
			return p != null && p.ConfigReady && p.Config != null;
		}

		/// <summary>
		/// Is this discovered device a candidate for an imported controller? With a known profile its
		/// model-name pattern decides; otherwise the declared model is compared with the device's names.
		/// </summary>
		public static bool IsCandidate(ProjectController c, Gateway gateway, ProfileResolver resolver = null)
		{
			if (c == null || gateway == null)
				return false;
			DeviceProfile p = ProfileFor(c, resolver);
			if (p != null)
				return ProfileResolver.NameMatches(p.ModelNameRegex, gateway);
			// Without a profile, names are compared after Squash, e.g. model "XY-200" becomes
			// "xy200" and is found inside a long name "XY200 Pro" squashed to "xy200pro". Models
			// under three characters are rejected outright.
			string model = Squash(DisplayModel(c));
			if (model.Length < 3)
				return false;
			return SameModel(model, Squash(gateway.ShortName)) || SameModel(model, Squash(gateway.LongName));
		}

		/// <summary>
		/// Containment is tested both ways, so a name inside the model matches too; the name must
		/// itself have at least three characters.
		/// </summary>
		static bool SameModel(string model, string name)
		{
			return name.Length >= 3 && (name.Contains(model, StringComparison.Ordinal) || model.Contains(name, StringComparison.Ordinal));
		}

		/// <summary>
		/// Null becomes empty; only letters and digits survive, lower-cased with the invariant
		/// culture.
		/// </summary>
		static string Squash(string a)
		{
			return new string((a ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
		}
	}

	/// <summary>
	/// Address pair proposed for a controller; ProposeNetwork returns null instead of an instance
	/// when it finds nothing.
	/// </summary>
	public sealed class ProjectControllerNetwork
	{
		public string Ip = "";
		public string Netmask = "";
	}

	public static class ProjectControllerPlanner
	{
		/// <summary>
		/// Edits go to a clone of the current state, which is diffed against the original at the
		/// end. Problems that stop an output from being applied are collected as notes instead of
		/// thrown, and any note makes the verdict NeedsAttention even when other changes were
		/// planned.
		/// </summary>
		public static DevicePlan Build(ProjectController controller, SelectedDevice device, DeviceConfigState current, ProjectControllerNetwork network, out IReadOnlyList<string> problems)
		{
			if (controller == null)
				throw new ArgumentNullException(global::awe.jlw(499292));
			if (device == null)
				throw new ArgumentNullException(global::awe.jlw(499244));
			if (current == null)
				throw new ArgumentNullException(global::awe.jlw(492562));
			List<string> notes = new List<string>();
			DeviceConfigSchema schema = current.Schema;
			DeviceConfigState proposed = current.Clone();
			int portCount = proposed.Ports.Count;
			ConfigField deviceName = schema.Field(global::awe.jlw(492775));
			if (deviceName != null && !deviceName.ReadOnly)
			{
				// The controller id and name are joined with a separator; with a positive Max the
				// result is cut, e.g. 20 characters with Max 16 keeps the first 16, then trailing
				// spaces go.
				string name = (controller.Id + global::awe.jlw(492710) + controller.Name).Trim();
				if (deviceName.Max > 0 && name.Length > deviceName.Max)
					name = name.Substring(0, deviceName.Max).TrimEnd();
				proposed.Device[deviceName.Id] = name;
			}
			// Set writes only fields the schema has as device-level and writable, so on a device
			// lacking one of them that step is skipped without a note. An empty netmask leaves the
			// current one in place.
			if (network != null)
			{
				Set(proposed, global::awe.jlw(492333), global::awe.jlw(492289));
				Set(proposed, global::awe.jlw(556239), network.Ip);
				if (!string.IsNullOrEmpty(network.Netmask))
					Set(proposed, global::awe.jlw(555884), network.Netmask);
			}
			ConfigField universe = schema.Field(global::awe.jlw(555892));
			ConfigField universeCount = schema.Field(global::awe.jlw(555844));
			ConfigField secondUniverse = schema.Field(global::awe.jlw(555862));
			ConfigField protocol = schema.Field(global::awe.jlw(555815));
			// Any protocol other than sACN gets the same code string that is written into the
			// first network field above.
			string protocolCode = controller.Protocol == StripFixture.EDMXUniverseType.sACN ? global::awe.jlw(555984) : global::awe.jlw(492289);
			// Without a per-port universe field nothing can be mapped, so a single note covers the
			// whole controller.
			if (universe == null || !universe.PerPort)
			{
				notes.Add(global::awe.jlw(555939));
			}
			else
			{
				// Outputs with no universes are skipped and leave their ports unchanged.
				foreach (ProjectControllerOutput output in controller.Outputs.Where(a => a.Universes.Count > 0))
				{
					// Outputs are numbered from 1, so 0 or below cannot be placed on a port.
					if (output.Output < 1)
					{
						notes.Add($"{output.StringCount}{(global::awe.jlw(547162))}");
						continue;
					}
					int slot = output.Output - 1;
					// Output 5 on a 4-port device gives slot 4, past the last port, so it is noted
					// and skipped.
					if (slot >= portCount)
					{
						notes.Add($"{(global::awe.jlw(547314))}{output.Output}{(global::awe.jlw(547232))}{portCount}{(global::awe.jlw(547256))}");
						continue;
					}
					IReadOnlyList<int> ranges = output.Universes;
					var port = proposed.Ports[slot];
					if (protocol != null && protocol.PerPort)
						port[protocol.Id] = protocolCode;
					// The first universe is written before the layout checks, so an output that
					// ends in a note still has its start universe set on the port.
					port[universe.Id] = Str(ranges[0]);
					// Layouts are tried in order: one universe sets the count field to a fixed
					// code; exactly two universes use the second-universe field when the count
					// allows two, even if not consecutive; a consecutive run such as 10,11,12
					// becomes start 10 with count 3 if 3 is within Max. Anything else, e.g.
					// 10,12,14, is noted.
					if (ranges.Count == 1)
					{
						if (universeCount != null && universeCount.PerPort)
							port[universeCount.Id] = global::awe.jlw(555984);
					}
					else if (ranges.Count == 2 && secondUniverse != null && secondUniverse.PerPort && universeCount != null && universeCount.PerPort && universeCount.Max >= 2)
					{
						port[universeCount.Id] = global::awe.jlw(547219);
						port[secondUniverse.Id] = Str(ranges[1]);
					}
					else if (IsContiguous(ranges) && universeCount != null && universeCount.PerPort && ranges.Count <= universeCount.Max)
					{
						port[universeCount.Id] = Str(ranges.Count);
					}
					else
					{
						notes.Add($"{(global::awe.jlw(547314))}{output.Output}{(global::awe.jlw(546883))}{ProjectControllerStatusEvaluator.FormatRanges(ranges)}{(global::awe.jlw(546975))}{output.Output}{(global::awe.jlw(532716))}");
					}
				}
			}
			// CurrentIp is empty when the selected device carries no discovered device.
			DevicePlan plan = new DevicePlan
			{
				Device = device,
				Current = current,
				Proposed = proposed,
				Schema = schema,
				CurrentIp = device.Device?.Ip ?? "",
			};
			plan.Changes = PlanBuilder.BuildFieldChanges(current, proposed, portCount);
			// DiffTo is called here only for its network-changed flag; the field list comes from
			// PlanBuilder.
			current.DiffTo(proposed, out bool networkChanged);
			plan.NetworkChanged = networkChanged;
			// Precedence: any note gives NeedsAttention, otherwise any change gives Drifted,
			// otherwise Match.
			plan.Verdict = notes.Count > 0 ? RowVerdict.NeedsAttention : plan.Changes.Count > 0 ? RowVerdict.Drifted : RowVerdict.Match;
			problems = notes;
			return plan;
		}

		/// <summary>
		/// Proposes a free, in-subnet address for a controller. A static, usable and unused current address is kept;
		/// otherwise the first free usable address from 100 + the controller's position onwards is taken.
		/// </summary>
		public static ProjectControllerNetwork ProposeNetwork(ProjectController controller, Gateway gateway, bool currentlyDhcp, IReadOnlyList<IpSubnet> subnets, IEnumerable<string> addressesInUse)
		{
			if (controller == null || gateway == null || subnets == null || subnets.Count == 0)
				return null;
			// Addresses that fail to parse map to 0 and are dropped, so 0 is never in the taken
			// set.
			var taken = new HashSet<uint>((addressesInUse ?? Enumerable.Empty<string>()).Select(a => IpMath.TryToUInt(a, out uint u) ? u : 0u).Where(a => a != 0));
			IpMath.TryToUInt(gateway.Ip, out uint current);
			// The subnet holding the gateway's address is preferred; when none holds it the result
			// has Mask 0 and the first subnet is used.
			IpSubnet subnet = subnets.FirstOrDefault(a => a.Contains(current));
			if (subnet.Mask == 0)
				subnet = subnets[0];
			string netmask = IpMath.FromUInt(subnet.Mask);
			// The current address is kept only when static, non-zero, inside the subnet, neither
			// network nor broadcast, and not used elsewhere.
			if (!currentlyDhcp && current != 0 && subnet.Contains(current) && Usable(subnet, current) && !taken.Contains(current))
				return new ProjectControllerNetwork { Ip = gateway.Ip, Netmask = netmask };
			uint network = subnet.Network & subnet.Mask;
			// The inverted mask is the host range, e.g. 255 for a /24.
			uint hostCount = ~subnet.Mask;
			uint start = (uint)(100 + Math.Max(1, controller.Position));
			for (uint i = 0; i < hostCount; i++)
			{
				uint host = (start + i) % hostCount;
				uint candidate = network | host;
				// The device's own current address is skipped too, since keeping it was already
				// ruled out above.
				if (Usable(subnet, candidate) && !taken.Contains(candidate) && candidate != current)
					return new ProjectControllerNetwork { Ip = IpMath.FromUInt(candidate), Netmask = netmask };
			}
			return null;
		}

		/// <summary>
		/// Rejects the all-zeros network address and the all-ones broadcast address of the subnet.
		/// </summary>
		static bool Usable(IpSubnet subnet, uint ip)
		{
			uint host = ip & ~subnet.Mask;
			return host != 0 && host != ~subnet.Mask;
		}

		/// To check whether the array of int contiguous.
		static bool IsContiguous(IReadOnlyList<int> universes)
		{
			// Lists of zero or one entry pass; order matters, so 12,11 fails.
			for (int i = 1; i < universes.Count; i++)
			{
				if (universes[i] != universes[i - 1] + 1)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Unknown, per-port or read-only fields are skipped without any note.
		/// </summary>
		static void Set(DeviceConfigState state, string id, string value)
		{
			ConfigField f = state.Schema.Field(id);
			if (f != null && !f.PerPort && !f.ReadOnly) state.Device[f.Id] = value;
		}

		static string Str(int a)
		{
			// Invariant culture keeps the digits unlocalised for device fields.
			return a.ToString(CultureInfo.InvariantCulture);
		}
	}

	public static class ProjectControllerRouting
	{
		/// <summary>Which universe addresses are to be rewritten for this controller.</summary>
		public static IReadOnlyDictionary<int, string> Plan(ProjectController controller, string ip, IReadOnlyList<string> currentRawIps, string defaultToken, int sAcnFirstDisplayUniverse)
		{
			if (controller == null || string.IsNullOrEmpty(ip) || currentRawIps == null)
				return new Dictionary<int, string>();
			// sACN display universes are shifted down by the first display universe to get list
			// indexes, e.g. with first 1, universe 1 is index 0; other protocols use the number
			// directly. Indexes outside the current list are dropped, and each kept one is mapped
			// to the controller's address before UniverseIpPlanner gets the current addresses and
			// default token.
			int offset = controller.Protocol == StripFixture.EDMXUniverseType.sACN ? sAcnFirstDisplayUniverse : 0;
			var current = controller.ExpectedUniverses
				.Select(a => a - offset)
				.Where(a => a >= 0 && a < currentRawIps.Count)
				.ToDictionary(a => a, a => ip);
			return ELM.Model.Output.UniverseIpPlanner.Plan(currentRawIps, current, defaultToken);
		}

		/// <summary>
		/// Writes the planned addresses into the live universe configs for the controller's
		/// protocol and returns how many were written, 0 when there is nothing to route.
		/// </summary>
		public static int Apply(ELM.Model.Output.OutputManager outputManager, ProjectController controller, string ip)
		{
			if (outputManager == null || controller == null)
				return 0;
			ELM.Model.Output.OutputManager.UniverseOutputConfig[] current = outputManager.universesConfigFor(controller.Protocol);
			if (current == null || current.Length == 0)
				return 0;
			ELM.Model.ACN.ACNServer acn = outputManager.ACNOutputServer;
			// The first display universe is the server's output offset plus its display offset, or
			// 1 without an ACN server; Plan applies it only to sACN.
			int first = acn != null ? acn.OutputUniverseOffset + acn.FirstUniverseDisplayOffset : 1;
			IReadOnlyDictionary<int, string> routes = Plan(controller, ip, current.Select(a => a.IP).ToList(), current[0].Server.DefaultOutputIP, first);
			// Keys index the same array that Plan checked against by length.
			foreach (KeyValuePair<int, string> route in routes.OrderBy(a => a.Key))
				current[route.Key].IP = route.Value;
			return routes.Count;
		}
	}

	/// <summary>
	/// Immutable result of Evaluate; a null missing list is stored as empty.
	/// </summary>
	public sealed class ProjectControllerStatus
	{
		public ProjectControllerStatus(ProjectControllerState state, Gateway gateway, IReadOnlyList<int> missingUniverses, bool universesChecked, string ipMismatch)
		{
			State = state;
			Gateway = gateway;
			MissingUniverses = missingUniverses ?? Array.Empty<int>();
			UniversesChecked = universesChecked;
			IpMismatch = ipMismatch;
		}

		public ProjectControllerState State {
			get;
		}

		public Gateway Gateway {
			get;
		}

		public IReadOnlyList<int> MissingUniverses {
			get;
		}

		/// <summary>
		/// True only when the Art-Net universe comparison actually ran.
		/// </summary>
		public bool UniversesChecked {
			get;
		}

		/// The address the device really holds, when it isn't the configured one. <c>null</c> when it is.
		public string IpMismatch {
			get;
		}
	}

	public static class ProjectControllerStatusEvaluator
	{
		/// <summary>
		/// Checks go from coarse to fine: no link, gateway absent or missing, gateway unreachable,
		/// then address and universe comparison.
		/// </summary>
		public static ProjectControllerStatus Evaluate(ProjectController controller, IEnumerable<Gateway> gateways)
		{
			if (controller == null) throw new ArgumentNullException(global::awe.jlw(503253));
			if (!controller.IsLinked)
				return new ProjectControllerStatus(ProjectControllerState.WaitingForHardware, null, null, false, null);
			Gateway gateway = FindByMac(gateways, controller.LinkedMac);
			if (gateway == null || gateway.Presence == GatewayPresence.Missing)
				return new ProjectControllerStatus(ProjectControllerState.NotSeen, gateway, null, false, null);
			if (gateway.Presence == GatewayPresence.Unreachable)
				return new ProjectControllerStatus(ProjectControllerState.Offline, gateway, null, false, null);
			// A mismatch is reported only when an address was assigned, and it carries the
			// gateway's actual address.
			string mismatch = controller.AssignedIp.Length > 0
				&& !string.Equals(gateway.Ip, controller.AssignedIp, StringComparison.Ordinal)
				? gateway.Ip : null;
			IReadOnlyList<int> expected = controller.ExpectedUniverses;
			IReadOnlyList<int> reported = gateway.PortAddresses ?? Array.Empty<int>();
			// Universes are compared only for the Art-Net protocol and only when both lists are
			// non-empty. In every other case the state comes from the done mark and the address
			// match alone.
			if (controller.Protocol != StripFixture.EDMXUniverseType.ArtNet || expected.Count <= 0 || reported.Count <= 0)
				return new ProjectControllerStatus(controller.MarkedDone && mismatch == null
					? ProjectControllerState.Ready
					: ProjectControllerState.NeedsSetup, gateway, null, false, mismatch);
			var reportedSet = new HashSet<int>(reported);
			List<int> missing = expected.Where(a => !reportedSet.Contains(a)).ToList();
			// Expected 1,2,3 and reported 2,3 give missing [1] and Mismatch unless marked done; if
			// none of the expected universes is reported, NeedsSetup. A done mark yields Ready
			// even with missing universes or a differing address, and both are still returned.
			ProjectControllerState state = missing.Count == 0 && mismatch == null ? ProjectControllerState.Ready
				: controller.MarkedDone ? ProjectControllerState.Ready
				: missing.Count == expected.Count ? ProjectControllerState.NeedsSetup
				: ProjectControllerState.Mismatch;
			return new ProjectControllerStatus(state, gateway, missing, true, mismatch);
		}

		/// <summary>
		/// Both sides go through NormalizeMac before comparing; an empty normalised MAC or a null
		/// list matches nothing.
		/// </summary>
		public static Gateway FindByMac(IEnumerable<Gateway> gateways, string mac)
		{
			string normalized = DeviceAssignmentTable.NormalizeMac(mac);
			if (normalized.Length == 0 || gateways == null)
				return null;
			return gateways.FirstOrDefault(a => a != null && DeviceAssignmentTable.NormalizeMac(a.MacAddress) == normalized);
		}

		public static string FormatRanges(IEnumerable<int> universes)
		{
			// Duplicates are dropped and values sorted, so 5,1,2,3,3,9 becomes the runs 1–3, 5 and
			// 9 joined by the separator.
			List<int> sorted = (universes ?? Enumerable.Empty<int>()).Distinct().OrderBy(a => a).ToList();
			var result = new StringBuilder();
			for (int i = 0; i < sorted.Count; i++)
			{
				int start = sorted[i];
				// Advances i to the end of the current run, so the outer loop resumes after it.
				while (i + 1 < sorted.Count && sorted[i + 1] == sorted[i] + 1)
					i++;
				if (result.Length > 0)
					result.Append(global::awe.jlw(499570));
				result.Append(start.ToString(CultureInfo.InvariantCulture));
				if (sorted[i] != start)
					result.Append('–').Append(sorted[i].ToString(CultureInfo.InvariantCulture));
			}
			return result.ToString();
		}
	}

	public sealed class ProjectControllerTable
	{
		readonly ObservableCollection<ProjectController> m_controllers = new ObservableCollection<ProjectController>();
		/// <summary>
		/// Replaced as a whole array on each refresh and marked volatile, so readers on other
		/// threads see either the old or the new array.
		/// </summary>
		volatile IReadOnlyCollection<string> m_linkedMacs = Array.Empty<string>();

		public ProjectControllerTable()
		{
			Controllers = new ReadOnlyObservableCollection<ProjectController>(m_controllers);
		}

		public ReadOnlyObservableCollection<ProjectController> Controllers {
			get;
		}

		public event EventHandler Changed;

		public IReadOnlyCollection<string> LinkedMacs {
			get { return m_linkedMacs; }
		}

		public int Count {
			get { return m_controllers.Count; }
		}

		public void Add(ProjectController controller)
		{
			if (controller == null) throw new ArgumentNullException(global::awe.jlw(499467));
			// Subscribing lets edits to the watched properties refresh LinkedMacs.
			controller.PropertyChanged += OnControllerChanged;
			m_controllers.Add(controller);
			Refresh();
		}

		/// <summary>
		/// Adds the whole batch, then refreshes once, so Changed fires a single time.
		/// </summary>
		public void AddRange(IEnumerable<ProjectController> controllers)
		{
			foreach (ProjectController controller in controllers ?? Enumerable.Empty<ProjectController>())
			{
				controller.PropertyChanged += OnControllerChanged;
				m_controllers.Add(controller);
			}
			Refresh();
		}

		public bool Remove(ProjectController controller)
		{
			// Returns false without refreshing when the controller is not in the table.
			if (controller == null || !m_controllers.Remove(controller))
				return false;
			controller.PropertyChanged -= OnControllerChanged;
			Refresh();
			return true;
		}

		public void Clear()
		{
			// Handlers are detached before clearing so the table stops reacting to the removed
			// controllers.
			foreach (ProjectController controller in m_controllers)
				controller.PropertyChanged -= OnControllerChanged;
			m_controllers.Clear();
			Refresh();
		}

		/// Sets (or clears, with an empty/unknown MAC) the hardware a controller is linked to.
		public void Link(ProjectController controller, string mac)
		{
			if (controller == null) throw new ArgumentNullException(global::awe.jlw(499678));
			string normalized = DeviceAssignmentTable.NormalizeMac(mac);
			if (normalized.Length > 0)
			{
				foreach (ProjectController other in m_controllers.Where(a => a != controller && a.LinkedMac == normalized))
				{
					other.LinkedMac = "";
					other.AssignedIp = "";
					other.MarkedDone = false;
				}
			}
			if (controller.LinkedMac != normalized)
			{
				// Changing the hardware behind a controller invalidates everything learned about
				// the old device — including the address we assigned to it.
				controller.AssignedIp = "";
				controller.MarkedDone = false;
			}
			// The normalised form is stored, matching how FindByMac normalises its argument.
			controller.LinkedMac = normalized;
		}

		public void Unlink(ProjectController controller)
		{
			Link(controller, "");
		}

		public ProjectController FindByMac(string mac)
		{
			string normalized = DeviceAssignmentTable.NormalizeMac(mac);
			if (normalized.Length == 0)
				return null;
			return m_controllers.FirstOrDefault(a => a.LinkedMac == normalized);
		}

		/// <summary>
		/// Only three specific property names trigger a refresh; other edits leave LinkedMacs and
		/// Changed alone.
		/// </summary>
		void OnControllerChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == global::awe.jlw(492986) || e.PropertyName == global::awe.jlw(557005) || e.PropertyName == global::awe.jlw(556940))
				Refresh();
		}

		void Refresh()
		{
			// Distinct collapses duplicate MACs that controllers added without Link may share.
			m_linkedMacs = m_controllers.Where(a => a.IsLinked).Select(a => a.LinkedMac).Distinct().ToArray();
			Changed?.Invoke(this, EventArgs.Empty);
		}
	}
}
