/*
 * Maps one ISF parameter to the bindable targets a binding can drive, choosing the target type
 * from the parameter's runtime type. Scalars give one target under baseId itself. Colors and 2D
 * points are split into one double target per channel, with the channel letter appended to the id.
 */
using System.Collections.Generic;
using ELM.Model.Binding.Targets;
using ELM.Model.Media.GLSL.Isf;

namespace ELM.Model.Binding
{
    /// <summary>Builds the bindable leaves for an ISF custom parameter. Parameters without
    /// scalar leaves yield an empty list.</summary>
    public static class BindableTargetFactory
    {
        public static IReadOnlyList<IBindableTarget> ForIsfParam(IIsfParameter p, string baseId)
        {
            var list = new List<IBindableTarget>();
            // Only the listed parameter types add targets; any other type, or a null parameter,
            // falls through and leaves the returned list empty.
            switch (p)
            {
                case IsfFloatParameter f:
                    list.Add(new DoublePropertyTarget(baseId, f.Property));
                    break;
                case IsfIntParameter i:
                    list.Add(new IntPropertyTarget(baseId, i.Property));
                    break;
                case IsfBoolParameter b:
                    list.Add(new BoolPropertyTarget(baseId, b.Property));
                    break;
                case IsfColorParameter c:
                    // Example: baseId "p" gives the ids "p.r", "p.g" and "p.b", each tied to its
                    // own channel property.
                    list.Add(new DoublePropertyTarget(baseId + ".r", c.R, ChannelName(c.DisplayName, c.R.DisplayName)));
                    list.Add(new DoublePropertyTarget(baseId + ".g", c.G, ChannelName(c.DisplayName, c.G.DisplayName)));
                    list.Add(new DoublePropertyTarget(baseId + ".b", c.B, ChannelName(c.DisplayName, c.B.DisplayName)));
                    break;
                case IsfPoint2DParameter pt:
                    list.Add(new DoublePropertyTarget(baseId + ".x", pt.X, ChannelName(pt.DisplayName, pt.X.DisplayName)));
                    list.Add(new DoublePropertyTarget(baseId + ".y", pt.Y, ChannelName(pt.DisplayName, pt.Y.DisplayName)));
                    break;
                case IsfEventParameter ev:
                    // The lambda captures the parameter, so Trigger runs each time the target
                    // fires, not here.
                    list.Add(new TriggerTarget(baseId, ev.DisplayName, () => ev.Trigger()));
                    break;
            }

            return list;
        }

        /// <summary>
        /// Joins the two default texts with a space; for example, "Tint" and "R" give "Tint R".
        /// </summary>
        private static ELM.View.LocalizedString ChannelName(ELM.View.LocalizedString a, ELM.View.LocalizedString channel)
            => new ELM.View.LocalizedString(a.Default + " " + channel.Default);
    }
}
