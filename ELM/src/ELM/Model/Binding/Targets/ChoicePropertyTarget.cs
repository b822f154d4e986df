/*
 * Exposes a ChoiceProperty as a discrete target whose raw value is an index into the property's
 * Values array. The normalized value is that index divided by the count minus one. Unlike the
 * other property targets, remote-control flags are kept on this object rather than on the
 * property.
 */
using System;
using static ELM.Model.Media.Anim.Configuration;
using ELM.View;

namespace ELM.Model.Binding.Targets
{
    public sealed class ChoicePropertyTarget<T> : IBindableTarget where T : struct
    {
        private readonly ChoiceProperty<T> m_p;
        public ChoicePropertyTarget(string stableId, ChoiceProperty<T> p) { StableId = stableId; m_p = p; }

        public string StableId { get; }
        public LocalizedString DisplayName => m_p.DisplayName;
        public BindableKind Kind => BindableKind.Choice;
        public double Min => 0.0;
        /// <summary>
        /// With 4 values Max is 3; with no array or a single value it is 0.
        /// </summary>
        public double Max => Math.Max(0, (m_p.Values?.Length ?? 1) - 1);
        public int? Steps => m_p.Values?.Length ?? 1;

        // Choice mapping: the normalized value is the index mapped linearly onto [Min, Max].
        public double GetNormalized()
        {
            int count = m_p.Values?.Length ?? 0;
            // Null or single-value arrays return 0 before CurrentIndex is reached.
            return (count <= 1) ? 0.0 : (double)CurrentIndex() / (count - 1);
        }

        public void SetNormalized(double v01) => SetRaw(Constants.restrainValue(v01, 0.0, 1.0) * Max);

        public void SetRaw(double native)
        {
            var values = m_p.Values;
            if (values == null || values.Length == 0) return;
            // Example: with 5 values, Max is 4, so SetNormalized(0.6) gives raw 2.4, which rounds
            // to index 2.
            int i = (int)Math.Round(Constants.restrainValue(native, 0.0, values.Length - 1));
            m_p.Value = values[i];
        }

        public void Pulse() { }

        private int CurrentIndex()
        {
            var values = m_p.Values;
            T current = m_p.RawValue;
            for (int i = 0; i < values.Length; i++)
                if (values[i].Value.Equals(current))
                    return i;
            // A current value not found in Values reads as index 0.
            return 0;
        }

        public bool IsRemotelyControlled { get; set; }
        public string RemoteName { get; set; } = "";
    }
}
