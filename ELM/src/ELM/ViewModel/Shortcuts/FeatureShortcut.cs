/*
 * Wraps a feature value behind getter and setter delegates so that shortcut actions can read and
 * change it, with fixed Minimum and Maximum bounds that default to default(T) when not given.
 * Value calls the delegates on every access and holds no copy of its own.
 */
using System;
using System.Collections.Generic;
using ELM.View;

namespace ELM.ViewModel.Shortcuts
{
    public class FeatureShortcut<T> : IFeatureShortcut
    {
        private IReadOnlyList<IFeatureShortcutAction> m_actions = Array.Empty<IFeatureShortcutAction>();
        private Func<T> m_getValue;
        private Action<T> m_setValue;

        public bool ApplyToCurrentGroup { get; set; } = true;

        public FeatureShortcut(LocalizedString name, string id, Func<T> getValue, Action<T> setValue, T minimum = default, T maximum = default)
        {
            Name = name;
            Id = id;
            m_getValue = getValue;
            m_setValue = setValue;
            Minimum = minimum;
            Maximum = maximum;
        }

        public LocalizedString Name { get; }

        public string Id { get; }

        public T Value
        {
            get => m_getValue();
            set => m_setValue(value);
        }

        public T Minimum { get; }
        public T Maximum { get; }

        public IReadOnlyList<IFeatureShortcutAction> Actions
        {
            get => m_actions;
            set
            {
                // Each action is pointed back at this shortcut before the list is stored, since an
                // action reaches its target only through Feature.
                foreach (var action in value)
                    action.Feature = this;
                m_actions = value;
            }
        }
    }
}
