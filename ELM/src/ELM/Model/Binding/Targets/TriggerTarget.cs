/*
 * Turns a level into a one-shot action. Only a transition from below 0.5 to 0.5 or above fires the
 * callback; holding high or dropping low does nothing.
 */
using System;
using ELM.View;

namespace ELM.Model.Binding.Targets
{
    /// <summary>Action-with-no-value exposure. SetNormalized is treated as a rising-edge strobe:
    /// fire on an upward crossing, ignore hold and release.</summary>
    public sealed class TriggerTarget : IBindableTarget
    {
        private readonly Action m_pulse;
        /// <summary>
        /// Remembers whether the last level was high. It starts false, so a first value of 1 fires.
        /// </summary>
        private bool m_high;

        public TriggerTarget(string stableId, LocalizedString displayName, Action pulse)
        { StableId = stableId; DisplayName = displayName; m_pulse = pulse; }

        public string StableId { get; }
        public LocalizedString DisplayName { get; }
        public BindableKind Kind => BindableKind.Trigger;
        public double Min => 0.0;
        public double Max => 1.0;
        public int? Steps => 2;

        /// <summary>
        /// A trigger has no held state to report, so it always reads 0.
        /// </summary>
        public double GetNormalized() => 0.0;

        public void SetNormalized(double v01)
        {
            bool high = v01 >= 0.5;
            if (high && !m_high) Pulse();
            m_high = high;
        }

        /// <summary>
        /// Raw values use the same 0.5 threshold because the range is 0..1.
        /// </summary>
        public void SetRaw(double native) => SetNormalized(native);
        /// <summary>
        /// A direct call fires regardless of the edge state and leaves m_high unchanged.
        /// </summary>
        public void Pulse() => m_pulse?.Invoke();

        public bool IsRemotelyControlled { get; set; }
        public string RemoteName { get; set; } = "";
    }
}
