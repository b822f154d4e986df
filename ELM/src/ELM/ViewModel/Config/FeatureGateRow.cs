namespace ELM.ViewModel.Config
{
    /// <summary>
    /// Display helper for one row of the config dialog's entitlement grid.
    /// </summary>
    public sealed class FeatureGateRow
    {
        public FeatureGateRow(string defaultName, bool granted, string capacityText)
        {
            DefaultName = defaultName;
            Granted = granted;
            // A null capacity is stored as empty, so the view never sees null and HasCapacity
            // stays false.
            CapacityText = capacityText ?? "";
            HasCapacity = !string.IsNullOrEmpty(CapacityText);
        }

        /// <summary>Rendered gate key.</summary>
        public string DefaultName { get; }

        public bool Granted { get; }

        /// <summary>Capacity text; empty when there is none.</summary>
        public string CapacityText { get; }
        /// <summary>
        /// Computed once in the constructor; true only when CapacityText has at least one
        /// character.
        /// </summary>
        public bool HasCapacity { get; }
    }
}
