/*
 * Wraps a shortcut with a double, int or bool value in a DelegateTarget whose getter and setter
 * work in doubles; any other value type gives null.
 */
using System;
using ELM.Model.Binding;
using ELM.Model.Binding.Targets;

namespace ELM.ViewModel.Shortcuts
{
    public static class FeatureShortcutTarget
    {
        public static IBindableTarget For(IFeatureShortcut shortcut)
        {
            if (shortcut is FeatureShortcut<double> d)
                return new DelegateTarget(d.Id, d.Name, BindableKind.Continuous, d.Minimum, d.Maximum,
                    () => d.Value, value => d.Value = value, null);

            // Math.Round rounds halves to even, so 2.5 becomes 2; the last argument counts the
            // integers in range, e.g. 10 for 0 to 9.
            if (shortcut is FeatureShortcut<int> i)
                return new DelegateTarget(i.Id, i.Name, BindableKind.Integer, i.Minimum, i.Maximum,
                    () => i.Value, value => i.Value = (int) Math.Round(value), i.Maximum - i.Minimum + 1);

            // Incoming values of 0.5 or more set true, so 0.49 gives false.
            if (shortcut is FeatureShortcut<bool> b)
                return new DelegateTarget(b.Id, b.Name, BindableKind.Toggle, 0, 1,
                    () => b.Value ? 1 : 0, value => b.Value = value >= 0.5, 2);

            return null;
        }
    }
}
