/*
 * Each shortcut action stores an id, a display name and a delegate that receives the trigger
 * activation, the trigger's always-active flag and the owning shortcut, and changes that
 * shortcut's Value. Most actions change the value only when activation is above zero or the
 * trigger is always active, so a release with activation 0 does nothing.
 */
using System;
using static ELM.Model.Constants;
using static ELM.Model.Sequences.StagesGroupPerformer;
using ELM.View;

namespace ELM.ViewModel.Shortcuts
{
    public class FeatureShortcutAction<T> : IFeatureShortcutAction
    {
        private Action<double, bool, FeatureShortcut<T>> m_execute;

        public FeatureShortcutAction(LocalizedString name, string id, Action<double, bool, FeatureShortcut<T>> execute)
        {
            Name = name;
            Id = id;
            m_execute = execute;
        }

        public LocalizedString Name { get; }

        public string Id { get; }

        /// <summary>
        /// Records the activation first, then casts Feature to the shortcut type this action was
        /// built for; Feature is set by the FeatureShortcut.Actions setter, so the action must be
        /// attached there before it runs.
        /// </summary>
        public void execute(double activation, bool isAlwaysActive)
        {
            LastActivation = activation;
            m_execute(activation, isAlwaysActive, Feature as FeatureShortcut<T>);
        }

        public IFeatureShortcut Feature { get; set; }

        public double LastActivation { get; set; }
    }

    public class MomentaryFeatureShortcutAction : FeatureShortcutAction<bool>
    {
        /// <summary>
        /// Follows the trigger directly: activation 1 on press turns the feature on, activation 0
        /// on release turns it off, and the always-active flag is ignored.
        /// </summary>
        public MomentaryFeatureShortcutAction() : base(new LocalizedString("#Shortcut_Momentary"), "momentary", (a, b, c) => c.Value = a > 0)
        {
        }
    }

    public class OnceFeatureShortcutAction : FeatureShortcutAction<bool>
    {
        /// <summary>
        /// Unlike the momentary action, an always-active trigger sets the value to true even at
        /// activation 0.
        /// </summary>
        public OnceFeatureShortcutAction() : base(new LocalizedString(""), "", (a, b, c) => c.Value = a > 0 | b)
        {
        }
    }

    public class ToggleFeatureShortcutAction : FeatureShortcutAction<bool>
    {
        public ToggleFeatureShortcutAction() : base(new LocalizedString("#Shortcut_Toggle"), "toggle", (a, b, c) =>
        {
            // The non-short-circuit | evaluates both operands and is true when the trigger is
            // pressed or always active, so a MIDI control change at value 0 still toggles.
            if (a > 0 | b)
                c.Value = !c.Value;
        })
        {
        }
    }

    public class TurnOnFeatureShortcutAction : FeatureShortcutAction<bool>
    {
        public TurnOnFeatureShortcutAction() : base(new LocalizedString("#Shortcut_TurnOn"), "turnOn", (a, b, c) =>
        {
            if (a > 0 | b)
                c.Value = true;
        })
        {
        }
    }

    public class TurnOffFeatureShortcutAction : FeatureShortcutAction<bool>
    {
        public TurnOffFeatureShortcutAction() : base(new LocalizedString("#Shortcut_TurnOff"), "turnOff", (a, b, c) =>
        {
            if (a > 0 | b)
                c.Value = false;
        })
        {
        }
    }

    public class AbsoluteFeatureShortcutAction : FeatureShortcutAction<double>
    {
        /// <summary>
        /// Passes the activation with the range 0 to 1 and the shortcut's Minimum and Maximum to
        /// scale, and the result becomes the value.
        /// </summary>
        public AbsoluteFeatureShortcutAction() : base(new LocalizedString("#Shortcut_Absolute"), "absolute", (a, b, c) => c.Value = scale(a, 0, 1, c.Minimum, c.Maximum))
        {
        }
    }

    public class PresetIndexFeatureShortcutAction : FeatureShortcutAction<int>
    {
        /// <summary>
        /// The id carries the preset index, e.g. "preset3" for index 3, and the shortcut receives
        /// that same index.
        /// </summary>
        public PresetIndexFeatureShortcutAction(IPreset preset) : base(new LocalizedString("Recall"), "preset" + preset.Index, (a, b, c) =>
        {
            if (a > 0 | b)
                c.Value = preset.Index;
        })
        {
        }
    }

    public class FixedPresetFeatureShortcutAction : FeatureShortcutAction<double>
    {
        /// <summary>
        /// The value's text serves as the display name.
        /// </summary>
        public FixedPresetFeatureShortcutAction(double value) : base(new LocalizedString(value.ToString()), "", (a, b, c) =>
        {
            if (a > 0 | b)
                c.Value = value;
        })
        {
        }

        /// <summary>
        /// A named preset under its own id, the one the shortcut map keys on (e.g. "10" for the tenth sequence).
        /// </summary>
        public FixedPresetFeatureShortcutAction(string name, string id, double value) : base(new LocalizedString(name), id, (a, b, c) =>
        {
            if (a > 0 | b)
                c.Value = value;
        })
        {
        }
    }

    public class IncrementFeatureShortcutAction : FeatureShortcutAction<double>
    {
        public IncrementFeatureShortcutAction(double inc) : base(new LocalizedString("#Shortcut_Increment"), "increment", (a, b, c) =>
        {
            // Clamped at Maximum: with Value 9.5, inc 1 and Maximum 10 the result is 10, not 10.5.
            if (a > 0 | b)
                c.Value = Math.Min(c.Maximum, c.Value + inc);
        })
        {
        }
    }

    public class DecrementFeatureShortcutAction : FeatureShortcutAction<double>
    {
        public DecrementFeatureShortcutAction(double inc) : base(new LocalizedString("#Shortcut_Decrement"), "decrement", (a, b, c) =>
        {
            // Clamped at Minimum the same way: Value 0.5, inc 1 and Minimum 0 give 0.
            if (a > 0 | b)
                c.Value = Math.Max(c.Minimum, c.Value - inc);
        })
        {
        }
    }

    public class IncrementWrapFeatureShortcutAction : FeatureShortcutAction<double>
    {
        public IncrementWrapFeatureShortcutAction(double inc) : base(new LocalizedString("#Shortcut_IncrementWrap"), "incrementWrap", (a, b, c) =>
        {
            // Wraps by remainder against Maximum: Value 9, inc 1 and Maximum 10 give 0, while
            // Value 3 gives 4.
            if (a > 0 | b)
                c.Value = (c.Value + inc) % c.Maximum;
        })
        {
        }
    }

    public class DecrementWrapFeatureShortcutAction : FeatureShortcutAction<double>
    {
        public DecrementWrapFeatureShortcutAction(double inc) : base(new LocalizedString("#Shortcut_DecrementWrap"), "decrementWrap", (a, b, c) =>
        {
            if (a > 0 | b)
            {
                var v = c.Value - inc;
                // Below Minimum the value is lifted by Maximum: Value 0, inc 1, Minimum 0 and
                // Maximum 10 give -1, then 9.
                if (v < c.Minimum)
                    v += c.Maximum;
                c.Value = v;
            }
        })
        {
        }
    }
}
