/*
 * Wraps a DoubleProperty whose Min, Max and value are read live, so a range change on the property
 * immediately changes how normalized values map. Remote-control flags are stored on the property
 * itself, so every target wrapping the same property shares them.
 */
using static ELM.Model.Media.Anim.Configuration;
using ELM.View;

namespace ELM.Model.Binding.Targets
{
    /// <summary>Binds a media slot's shared double property, mapping its [Min, Max] linearly onto [0, 1].</summary>
    public sealed class DoublePropertyTarget : IBindableTarget
    {
        private readonly DoubleProperty m_p;
        private readonly LocalizedString m_displayName;
        public DoublePropertyTarget(string stableId, DoubleProperty p, LocalizedString displayName = null)
        { StableId = stableId; m_p = p; m_displayName = displayName; }

        // Exposes the underlying property.
        public DoubleProperty Property => m_p;

        public string StableId { get; }
        public LocalizedString DisplayName => m_displayName ?? m_p.DisplayName;   // an explicit name overrides the property's own
        public BindableKind Kind => BindableKind.Continuous;
        public double Min => m_p.Min;
        public double Max => m_p.Max;
        public int? Steps => null;

        public double GetNormalized()
        {
            // A zero-width or inverted range reads as 0 rather than being scaled.
            return (Max > Min) ? Constants.scale(m_p.Value, Min, Max, 0.0, 1.0) : 0.0;
        }

        /// <summary>
        /// Example: for a range of -1..1, v01 0.75 writes 0.5.
        /// </summary>
        public void SetNormalized(double v01) => SetRaw(Min + Constants.restrainValue(v01, 0.0, 1.0) * (Max - Min));
        /// <summary>
        /// Raw writes go straight to the property with no clamping in this class.
        /// </summary>
        public void SetRaw(double native) => m_p.Value = native;
        public void Pulse() { }

        public bool IsRemotelyControlled { get => m_p.IsRemotelyControlled; set => m_p.IsRemotelyControlled = value; }
        public string RemoteName { get => m_p.RemoteName; set => m_p.RemoteName = value; }
    }
}
