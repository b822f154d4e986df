using System;
using System.Collections.Generic;
using System.Linq;
using ELM.Model;
using ELM.Model.Devices.DeviceManager;
using ELM.Model.Output;
using ELM.Model.PixelDesigner;
using ELM.Model.Sentry;
using ELM.Model.Voxel;
using ELM.View;

namespace ELM.Command.Stage
{
	/// <summary> Import of a rendered Pixel Designer layout as its own undoable
	/// operation. Builds a 2D Stage or a 3D VoxelStage, applies its universe-IP plan,
	/// and registers the layout's controllers plus a generated gateway-offline rule.
	/// A failure during execute() undoes the partial work; undo/redo replay the
	/// captured IP snapshot. </summary>
	public class ImportPixelDesignerCommand : FixtureCommand, Command
	{
		private readonly IMainView m_view;
		private readonly PixelDesignerLayout m_layout;
		private ELM.Model.Stage m_stage;
		private VoxelStage m_voxelStage;
		private SentryRule m_rule;

		/// <summary> The (universe, previous-IP) snapshot captured while applying the
		/// plan; undo() replays the IPs in reverse, redo() re-applies by recapturing. </summary>
		private readonly List<(OutputManager.UniverseOutputConfig config, string previousIp)> m_previousIps = new();
		private List<StripFixture> m_fixtures = new();
		private List<ProjectController> m_controllers = new();

		public ImportPixelDesignerCommand(IMainView view, PixelDesignerLayout layout)
		{
			if (layout == null)
				throw new ArgumentNullException(nameof(layout));
			// Rejecting a malformed layout here keeps execute() from starting on data it cannot
			// import.
			if (!layout.IsValid)
				throw new ArgumentException("Pixel Designer layout is malformed.", nameof(layout));

			m_view = view;
			m_layout = layout;
		}

		/// <summary> No original fixtures are replaced; the import only adds. </summary>
		public IEnumerable<StripFixture> OriginalFixtures => Array.Empty<StripFixture>();

		/// <summary> The fixtures to select after execute/redo. </summary>
		public IEnumerable<StripFixture> ModifiedFixtures => m_fixtures;

		/// <summary> The 2D Stage the layout produced; <see langword="null"/> for a 3D
		/// layout. </summary>
		public ELM.Model.Stage Stage => m_stage;

		/// <summary> The 3D VoxelStage the layout produced; <see langword="null"/> for a 2D
		/// layout. </summary>
		public VoxelStage VoxelStage => m_voxelStage;

		/// <summary> Creates the stage (2D) or voxel stage (3D), applies the universe-IP
		/// plan, and registers controllers and their rule. Any exception undoes the
		/// partial work before rethrowing. </summary>
		public bool execute()
		{
			try
			{
				if (m_layout.Is3D)
				{
					var voxelStage = createVoxelStage();
					applyUniverseIps();
					m_view.Console.addVoxelStage(voxelStage);
					// Assigned only after the console has accepted the stage, so a throw earlier
					// in this path leaves m_voxelStage null and undo() skips its deletion.
					m_voxelStage = voxelStage;
					addProjectControllers();
					m_view.HasBeenModified = true;
					return true;
				}

				var fixtures = m_layout.Fixtures.Select(a => a.CreateFixture()).ToList();
				var stage = new ELM.Model.Stage(m_layout.StageWidth, m_layout.StageHeight);
				stage.Name = ViewConstants.findUniqueItemNameIfDuplicated(m_layout.StageName,
					m_view.StagesViewModel.Stages.Select(a => a.Name), out _);
				stage.addFixtures(fixtures, false);

				applyUniverseIps();

				m_view.Console.addStage(stage);
				// Set after addStage succeeds so a failed import never deletes a stage that was
				// never added.
				m_stage = stage;
				m_fixtures = fixtures;

				addProjectControllers();
				return true;
			}
			catch (Exception)
			{
				// Rolls back whatever was already applied, since undo() tests each piece for null
				// or emptiness and reverts only captured IPs; the exception then propagates
				// unchanged.
				undo();
				throw;
			}
		}

		/// <summary> Builds the 3D voxel stage from the layout's axis, slice count and
		/// volume bounds, patched after the first fixture's DMX settings. The name is
		/// de-duplicated against the existing voxel stages. </summary>
		private VoxelStage createVoxelStage()
		{
			// The run index passed to each fixture is its position in the layout's fixture list.
			var fixtures = m_layout.Fixtures.SelectMany((a, run) => a.CreateVoxelFixtures(m_layout.Axis, run)).ToList();
			// Patching follows the first fixture only; an empty fixture list throws here.
			var spec = m_layout.Fixtures[0];
			var stage = new VoxelStage(m_view.Console.EvaluateLock)
			{
				Name = ViewConstants.findUniqueItemNameIfDuplicated(m_layout.StageName,
					m_view.Console.VoxelStages.Select(a => a.Name).ToList(), out _),
				Axis = m_layout.Axis,
				SliceCount = m_layout.SliceCount,
				SliceCountPinned = false,
				Bounds = m_layout.VolumeBounds,
				Patching = new VoxelDmxConfig
				{
					LedType = spec.DmxConfig.ledType,
					BitDepth = spec.DmxConfig.bitDepth,
					UniverseType = spec.Source.Protocol,
					StartUniverse = spec.DmxConfig.startUniverse,
					StartAddress = spec.DmxConfig.startAddress
				},
				Wiring = new VoxelWiringConfig
				{
					RunAxis = EVoxelAxis.y,
					Serpentine = false,
					NewUniversePerStrip = false
				}
			};
			stage.addFixtures(fixtures);
			return stage;
		}

		/// <summary> Applies <see cref="PixelDesignerLayout.UniverseIps"/> onto
		/// Console.OutputManager per protocol. Each value is assigned through the property
		/// setter, and the previous IP is captured in the same loop so undo() is exact.
		/// </summary>
		private void applyUniverseIps()
		{
			var outputManager = m_view.Console.OutputManager;
			foreach (var protocol in m_layout.UniverseIps.Keys.Select(a => a.Item1).Distinct())
			{
				var configs = outputManager.universesConfigFor(protocol);
				var slotIps = m_layout.UniverseIps
					.Where(a => a.Key.Item1 == protocol && a.Key.Item2 < configs.Length)
					.ToDictionary(a => a.Key.Item2, a => a.Value);
				// Indexes configs[0], so each protocol in the plan must have at least one universe
				// config or this throws and the import is undone.
				var plan = UniverseIpPlanner.Plan(configs.Select(a => a.IP).ToList(), slotIps, configs[0].Server.DefaultOutputIP);
				foreach (var kvp in plan.OrderBy(a => a.Key))
				{
					var config = configs[kvp.Key];
					// Captured before the assignment, one entry per write, so undo() can restore
					// each universe to exactly the IP it held here.
					m_previousIps.Add((config, config.IP));
					config.IP = kvp.Value;
				}
			}
		}

		/// <summary> The controllers this command registered, for view selection. </summary>
		public IReadOnlyList<ProjectController> ProjectControllers => m_controllers;

		/// <summary> The gateway-offline rule this command registers, when the layout has
		/// controllers; <see langword="null"/> when nothing was registered (or a matching
		/// rule already existed). </summary>
		public SentryRule SentryRule => m_rule;

		/// <summary> Registers the layout's controllers, stamped with the stage's name, and
		/// their generated gateway-offline rule. No rule is added when a gateway rule
		/// scoped to project controllers already exists. </summary>
		private void addProjectControllers()
		{
			var table = m_view.Console.DeviceManager?.ProjectControllers;
			if (table == null)
				return;

			// Stamps controllers and the rule with the de-duplicated stage name when one exists,
			// otherwise with the layout's own name.
			var showName = m_stage?.Name ?? m_voxelStage?.Name ?? m_layout.StageName;
			// The list is only built once; a redo re-adds the same controllers.
			if (m_controllers.Count == 0)
				m_controllers = m_layout.Controllers.Select(a => CreateController(a, m_layout.DesignRef, showName)).ToList();
			// Added even when the rule store is absent, so the controllers are registered
			// independently of monitoring.
			table.AddRange(m_controllers);

			var store = m_view.Console.RuleStore;
			// No rule is built for a layout without controllers, leaving m_rule null.
			if (store == null || m_controllers.Count == 0)
				return;
			// A redo reuses the rule as-is.
			if (m_rule == null)
			{
				// A gateway rule scoped to project controllers already exists; a second
				// copy would duplicate its notifications.
				if (store.Rules.Any(a => a.Subject == SentrySubject.Gateway && a.ScopeKind == SentryScopeKind.ProjectControllers))
					return;
				m_rule = CreateSentryRule(showName);
			}
			store.AddOrUpdateRule(m_rule);
		}

		/// <summary> Builds a controller from its layout spec, using the model mapping for
		/// the display model and stamping the layout's design ref and show name. </summary>
		public static ProjectController CreateController(PixelDesignerControllerSpec spec, string designRef, string showName)
		{
			// A missing channel order becomes an empty string and a missing bit depth becomes 0.
			var outputs = spec.Outputs.Select(a => new ProjectControllerOutput(a.Output, a.Universes, a.PixelCount, a.StringCount, a.ChannelOrder?.ToString() ?? "", a.BitDepth.HasValue ? (int) a.BitDepth.Value : 0, a.PixelIc)).ToList();
			return new ProjectController(spec.Id, spec.Position, spec.Name, outputs)
			{
				Model = ProjectControllerModels.DisplayModel(spec.Model, spec.Sku),
				Sku = spec.Sku ?? "",
				DesignRef = designRef ?? "",
				ShowName = showName ?? "",
				Protocol = spec.Protocol,
				Ports = spec.Ports,
				UniversesPerPort = spec.UniversesPerPort
			};
		}

		/// <summary> The gateway rule this command registers: watch the project
		/// controllers, offline when missing or stale, debounced, with an Error severity
		/// and a recovery notification. Named after the show. </summary>
		public static SentryRule CreateSentryRule(string showName)
		{
			return new SentryRule
			{
				Name = showName + " - gateway offline",
				Enabled = true,
				Subject = SentrySubject.Gateway,
				Kind = SentryRuleKind.DeviceOffline,
				ScopeKind = SentryScopeKind.ProjectControllers,
				OfflineDetection = SentryOfflineDetection.MissingOrStale,
				StalenessTimeoutSeconds = 30,
				DebounceSeconds = 30,
				Severity = SentrySeverity.Error,
				NotifyOnRecovery = true
			};
		}

		public void undo()
		{
			// Each step tolerates partial state so this also serves as rollback from execute().
			if (m_stage != null)
				m_view.Console.deleteStage(m_stage);
			if (m_voxelStage != null)
				m_view.Console.deleteVoxelStage(m_voxelStage);
			var table = m_view.Console.DeviceManager?.ProjectControllers;
			foreach (var controller in m_controllers)
				table?.Remove(controller);
			if (m_rule != null)
				m_view.Console.RuleStore?.RemoveRule(m_rule.Id);
			// Restored in reverse so that, when the same config was captured twice, the oldest
			// previous IP is the one written last.
			for (var i = m_previousIps.Count - 1; i >= 0; i--)
				m_previousIps[i].config.IP = m_previousIps[i].previousIp;
		}

		public void redo()
		{
			// Runs only if execute() produced a stage; otherwise redo does nothing.
			if (m_stage != null || m_voxelStage != null)
			{
				// Cleared and recaptured because undo() restored the earlier IPs; replaying the
				// old snapshot would restore stale values on the next undo.
				m_previousIps.Clear();
				applyUniverseIps();
				if (m_stage != null)
					m_view.Console.addStage(m_stage);
				if (m_voxelStage != null)
					m_view.Console.addVoxelStage(m_voxelStage);
				addProjectControllers();
			}
		}

		public string Name => "Import Pixel Designer layout";

		public bool canMerge(Command other)
		{
			return false;
		}

		public void merge(Command other) { }
	}
}
