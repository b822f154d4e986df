/*
 * Exposes a BoolProperty as a two-step toggle whose normalized and raw values share the 0..1
 * scale. The display name and remote-control flags are read from and written to the property
 * itself.
 */
using static ELM.Model.Media.Anim.Configuration;
using ELM.View;

namespace ELM.Model.Binding.Targets
{
    public sealed class BoolPropertyTarget : IBindableTarget
    {
        private readonly BoolProperty m_p;
        public BoolPropertyTarget(string stableId, BoolProperty p) { StableId = stableId; m_p = p; }

        public string StableId { get; }
        public LocalizedString DisplayName => m_p.DisplayName;
        public BindableKind Kind => BindableKind.Toggle;
        public double Min => 0.0;
        public double Max => 1.0;
        public int? Steps => 2;

        public double GetNormalized() => m_p.Value ? 1.0 : 0.0;
        public void SetNormalized(double v01) => SetRaw(v01);                 // >= 0.5 → true
        /// <summary>
        /// The threshold is 0.5: a value of 0.49 writes false and 0.5 writes true.
        /// </summary>
        public void SetRaw(double native) => m_p.Value = native >= 0.5;
        /// <summary>
        /// A toggle has no pulse action, so this does nothing.
        /// </summary>
        public void Pulse() { }

        public bool IsRemotelyControlled { get => m_p.IsRemotelyControlled; set => m_p.IsRemotelyControlled = value; }
        public string RemoteName { get => m_p.RemoteName; set => m_p.RemoteName = value; }
    }
}
