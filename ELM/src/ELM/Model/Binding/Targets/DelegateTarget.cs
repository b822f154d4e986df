/*
 * Wraps caller-supplied getter and setter delegates working in native units, mapping [min, max]
 * linearly onto [0, 1]. The range, kind and step count are fixed at construction.
 */
using System;
using ELM.View;

namespace ELM.Model.Binding.Targets
{
    /// <summary>Adapter that exposes a native-unit get/set pair as a bindable target.</summary>
    public sealed class DelegateTarget : IBindableTarget
    {
        private readonly Func<double> m_get;
        private readonly Action<double> m_set;
        public DelegateTarget(string stableId, LocalizedString displayName, BindableKind kind,
            double min, double max, Func<double> get, Action<double> set, int? steps = null)
        {
            StableId = stableId; DisplayName = displayName; Kind = kind;
            Min = min; Max = max; m_get = get; m_set = set; Steps = steps;
        }

        public string StableId { get; }
        public LocalizedString DisplayName { get; }
        public BindableKind Kind { get; }
        public double Min { get; }
        public double Max { get; }
        public int? Steps { get; }

        public double GetNormalized()
        {
            // A zero-width or inverted range reads as 0 rather than being scaled.
            return (Max > Min) ? Constants.scale(m_get(), Min, Max, 0.0, 1.0) : 0.0;
        }

        /// <summary>
        /// Example: with min 10 and max 20, v01 0.25 sets 12.5. restrainValue bounds v01 to [0, 1]
        /// first.
        /// </summary>
        public void SetNormalized(double v01) => SetRaw(Min + Constants.restrainValue(v01, 0.0, 1.0) * (Max - Min));
        public void SetRaw(double native) => m_set?.Invoke(native);
        /// <summary>
        /// Pulse drives the setter to Max. With a null setter, SetRaw and Pulse do nothing.
        /// </summary>
        public void Pulse() => m_set?.Invoke(Max);

        public bool IsRemotelyControlled { get; set; }
        public string RemoteName { get; set; } = "";
    }
}
