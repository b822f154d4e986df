using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELM.Model.Devices.DeviceManager
{
    /// <summary>
    /// One physical controller in a design — the unit the plan-driven pass addresses, with its pixel
    /// outputs and the physical device it is linked to.
    /// </summary>
    public partial class ProjectController : ObservableObject
    {
        public ProjectController(
            string id,
            int position,
            string name,
            IReadOnlyList<ProjectControllerOutput> outputs)
        {
            // Null text arguments become empty strings, so callers can read them without null
            // checks.
            Id = id ?? "";
            Position = position;
            Name = name ?? "";
            Outputs = outputs ?? [];
        }

        public string Id { get; }
        public int Position { get; }
        public string Name { get; }
        public string Model { get; init; } = "";
        public string Sku { get; init; } = "";
        public string DesignRef { get; init; } = "";
        public string ShowName { get; init; } = "";

        public StripFixture.EDMXUniverseType Protocol { get; init; }
        public System.Nullable<int> Ports { get; init; }
        public System.Nullable<int> UniversesPerPort { get; init; }
        public IReadOnlyList<ProjectControllerOutput> Outputs { get; }

        /// <summary>The controller is paired to a physical device (its MAC is recorded).</summary>
        public bool IsLinked => LinkedMac.Length > 0;

        /// <summary>
        /// Every universe the controller's outputs claim, deduplicated and ascending.
        /// </summary>
        public IReadOnlyList<int> ExpectedUniverses
            => [.. Outputs.SelectMany(a => a.Universes).Distinct().OrderBy(a => a)];

        /// <summary>Total pixel nodes across the outputs.</summary>
        public int PixelCount => Outputs.Sum(a => a.PixelCount);

        /// <summary>The MAC recorded for this controller. Empty when unlinked.</summary>
        [ObservableProperty] private string m_linkedMac = "";

        /// <summary>The IP recorded for this controller, if any. Empty when unknown.</summary>
        [ObservableProperty] private string m_assignedIp = "";

        /// <summary>This controller's wiring matches what is plugged in (operator checkbox).</summary>
        [ObservableProperty] private bool m_markedDone;

        /// <summary>
        /// IsLinked is computed, so binding views need this extra notification whenever the MAC
        /// changes.
        /// </summary>
        partial void OnLinkedMacChanged(string value) => OnPropertyChanged(nameof(IsLinked));
    }
}
