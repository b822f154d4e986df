/*
 * Wraps an IntProperty as an Integer target. Normalized input is first converted to native units,
 * then clamped and rounded on write.
 */
using static ELM.Model.Media.Anim.Configuration;
using ELM.View;

namespace ELM.Model.Binding.Targets
{
    /// <summary>Integer property. Discrete: the native value is clamped and rounded on write.</summary>
    public sealed class IntPropertyTarget : IBindableTarget
    {
        private readonly IntProperty m_p;
        public IntPropertyTarget(string stableId, IntProperty p) { StableId = stableId; m_p = p; }

        public string StableId { get; }
        public LocalizedString DisplayName => m_p.DisplayName;
        public BindableKind Kind => BindableKind.Integer;
        public double Min => m_p.Min;
        public double Max => m_p.Max;
        /// <summary>
        /// A range of 0..10 gives 11 steps.
        /// </summary>
        public int? Steps => m_p.Max - m_p.Min + 1;

        public double GetNormalized() => (Max > Min) ? Constants.scale(m_p.Value, Min, Max, 0.0, 1.0) : 0.0;
        public void SetNormalized(double v01) => SetRaw(Min + Constants.restrainValue(v01, 0.0, 1.0) * (Max - Min));
        /// <summary>
        /// The value is clamped to [Min, Max] before rounding. Math.Round rounds midpoints to even,
        /// so 7.5 becomes 8 and 6.5 becomes 6.
        /// </summary>
        public void SetRaw(double native) => m_p.Value = (int)System.Math.Round(Constants.restrainValue(native, Min, Max));
        public void Pulse() { }

        public bool IsRemotelyControlled { get => m_p.IsRemotelyControlled; set => m_p.IsRemotelyControlled = value; }
        public string RemoteName { get => m_p.RemoteName; set => m_p.RemoteName = value; }
    }
}
