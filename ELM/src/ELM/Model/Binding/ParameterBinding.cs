using ELM.View;

namespace ELM.Model.Binding
{
    /// <summary>One DMX → target-parameter binding (one DMX channel, 8-bit or a 16-bit pair).</summary>
    public sealed class ParameterBinding
    {
        public ParameterBinding(IBindableTarget target) { Target = target; }

        /// <summary>Where the DMX value lands.</summary>
        public IBindableTarget Target { get; }

        /// <summary>Universal lower/upper output range in the target's native units.</summary>
        public double ScaleMinimum { get; set; }
        public double ScaleMaximum { get; set; }

        /// <summary>1 for an 8-bit DMX channel (0–255), 2 for a 16-bit pair (0–65535).</summary>
        public int NbChannels { get; set; } = 1;

        /// <summary>Scale a 0–255 (8-bit) or 0–65535 (16-bit) DMX value into the target and apply it.
        /// Includes a range-overflow wrap so a value pushed past one end re-enters from the other.</summary>
        public void applyDmx(double dmxValue)
        {
            double dmxMax = (NbChannels == 1) ? 255.0 : 65535.0;
            // For a range like -10..10, one DMX step is taken off the top, so 127 of 254 lands
            // exactly on 0 instead of just below it.
            if (ScaleMinimum == -ScaleMaximum)
                dmxMax -= 1; // compensate a symmetric range

            double native = Constants.scale(dmxValue, 0.0, dmxMax, ScaleMinimum, ScaleMaximum);

            // Overflow continuity: wrap once past a limit.
            if (ScaleMaximum > Target.Max && native > Target.Max)
                native = (native - Target.Max) + Target.Min;
            else if (ScaleMinimum < Target.Min && native < Target.Min)
                native = (native - Target.Min) + Target.Max;

            Target.SetRaw(native);
        }
    }
}
