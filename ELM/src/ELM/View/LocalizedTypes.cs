/*
 * Lets WPF elements and plain values show text from the loaded locale, falling back to text given
 * in code or XAML. LocalizedString holds an optional id, a default text and one format argument;
 * LocalizedEnum wraps an enum value under the id Enum/<type name>/<value>. LocalizerExt defines
 * the attached properties T and Tooltip. When either one changes, a handler queued on the
 * dispatcher replaces the element's text-bearing property, and any existing tooltip, with a
 * one-way binding to Localizer.Instance. That binding keeps the element's current value as
 * fallback, and the id is recorded with that fallback via rememberRequestedId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using System.Windows.Threading;

namespace ELM.View
{
    public class LocalizedString
    {
        public string? Id { get; }

        /// <summary>
        /// A null argument means there is nothing to format, so a null value can never be formatted
        /// into the text.
        /// </summary>
        private readonly object? m_param1 = null;
        private readonly string m_default = "";

        public LocalizedString()
        {
            Id = null;
        }
        public LocalizedString(string defaultValue)
        {
            Id = null;
            m_default = defaultValue;
        }

        public LocalizedString(string id, string defaultValue)
        {
            Id = id;
            m_default = defaultValue;
        }

        public LocalizedString(string id, string defaultValue, object param1)
        {
            Id = id;
            m_default = defaultValue;
            m_param1 = param1;
        }

        /// <summary>
        /// Example: default "{0} files" with argument 3 gives "3 files". A malformed pattern such
        /// as "{x}" throws FormatException, and the raw default comes back instead.
        /// </summary>
        public string Default
        {
            get
            {
                if (m_param1 == null) return m_default;

                try
                {
                    return string.Format(m_default, m_param1);
                }
                catch (FormatException)
                {
                    return m_default;
                }
            }
        }

        public string Value
        {
            get
            {
                // Without an id, Localizer is never consulted. With one, Localizer.T looks up the
                // lower-cased id and falls back to m_default, or to the id itself when the locale
                // file sets show_id_not_found. If an argument is given, the text is formatted with
                // the current culture, and a FormatException returns the unformatted default.
                if (Id == null) return Default;
                else if (m_param1 != null) return Localizer.T(Id, m_default, m_param1);
                else return Localizer.T(Id, m_default);
            }
        }

        public override string ToString() => Value;
    }

    public class LocalizerExt
    {
        #region Static

        public static readonly DependencyProperty LocalizerStringIdProperty =
            DependencyProperty.RegisterAttached(
                "T",
                typeof(string),
                typeof(LocalizerExt),
                new PropertyMetadata(new PropertyChangedCallback(onTChanged)));

        public static readonly DependencyProperty LocalizerTooltipIdProperty =
            DependencyProperty.RegisterAttached(
                "Tooltip",
                typeof(string),
                typeof(LocalizerExt),
                new PropertyMetadata(new PropertyChangedCallback(onTooltipChanged)));

        #endregion

        public static void SetT(DependencyObject element, string value)
        {
            element.SetValue(LocalizerStringIdProperty, value);
        }
        public static string GetT(DependencyObject element)
        {
            return (string)element.GetValue(LocalizerStringIdProperty);
        }

        public static void SetTooltip(DependencyObject element, string value)
        {
            element.SetValue(LocalizerTooltipIdProperty, value);
        }
        public static string GetTooltip(DependencyObject element)
        {
            return (string)element.GetValue(LocalizerTooltipIdProperty);
        }

        /// <summary>
        /// Queuing on Application.Current.Dispatcher installs the binding after the current
        /// property change has returned, not inside it.
        /// </summary>
        private static void onTChanged(DependencyObject a, DependencyPropertyChangedEventArgs b)
        {
            // See onTooltipChanged (the dispatch operation should fix the crash on shutdown)
            Application.Current.Dispatcher.BeginInvoke(delegate() {
                onTChangedImpl(a, b);
            });
        }

        /// <summary>
        /// The order of type checks matters. Window, HeaderedContentControl and
        /// HeaderedItemsControl derive from ContentControl in WPF, so testing ContentControl first
        /// would bind their Content instead of their Title or Header.
        /// </summary>
        private static void onTChangedImpl(DependencyObject a, DependencyPropertyChangedEventArgs b)
        {
            object? text = null;
            DependencyProperty? prop = null;

            if (a is TextBlock t)
            {
                text = t.Text;
                prop = TextBlock.TextProperty;
            }
            else if (a is AccessText t2)
            {
                text = t2.Text;
                prop = AccessText.TextProperty;
            }
            else if (a is DataGridColumn dc)
            {
                text = dc.Header;
                prop = DataGridColumn.HeaderProperty;
            }
            else if (a is GridViewColumn gv)
            {
                text = gv.Header;
                prop = GridViewColumn.HeaderProperty;
            }
            else if (a is TextBox tb)
            {
                // A TextBox is localized only through its watermark, and only when one is already
                // set; otherwise prop stays null and no text binding is made.
                text = TextBoxHelper.GetWatermark(a);
                if (text != null)
                {
                    prop = TextBoxHelper.WatermarkProperty;
                }
            }
            else if (a is Window w)
            {
                text = w.Title;
                prop = Window.TitleProperty;
            }
            else if (a is ToggleSwitch ts)
            {
                string? txt = ts.OnContent as string;
                text = txt;
                // OnContent gets the common binding below. OffContent is bound here to the same
                // id, with OnContent's text as fallback, so both switch states show the same text.
                prop = ToggleSwitch.OnContentProperty;

                // Manual binding
                ts.SetBinding(ToggleSwitch.OffContentProperty, new Binding
                {
                    Mode = BindingMode.OneWay,
                    Source = Localizer.Instance,
                    Path = new PropertyPath("Item[" + b.NewValue + "]"),
                    Converter = Localizer.Instance.Converter,
                    ConverterParameter = b.NewValue as string,
                    FallbackValue = txt,
                    TargetNullValue = txt
                });
            }
            else if (a is HeaderedContentControl hc)
            {
                text = hc.Header;
                prop = HeaderedContentControl.HeaderProperty;
            }
            else if (a is HeaderedItemsControl hits)
            {
                text = hits.Header;
                prop = HeaderedItemsControl.HeaderProperty;
            }
            else if (a is ContentControl cc)
            {
                text = cc.Content;
                prop = ContentControl.ContentProperty;
            }

            // The tooltip is handled in the same pass under the id plus "[Tooltip]", so setting T
            // alone also localizes an existing tooltip.
            onTooltipChangedImpl(a, b);

            if (prop != null)
            {
                // Path Item[id] indexes Localizer.Instance with the id. TargetNullValue and
                // FallbackValue keep the original value shown when the lookup gives null or fails.
                // Example: T="Save" on a Button whose Content is "Save file" binds Content to
                // Item[Save] with fallback "Save file".
                Binding bind = new Binding
                {
                    Mode = BindingMode.OneWay,
                    Source = Localizer.Instance,
                    Path = new PropertyPath("Item[" + b.NewValue + "]"),
                    Converter = Localizer.Instance.Converter,
                    ConverterParameter = b.NewValue as string,
                    TargetNullValue = text,
                    FallbackValue = text
                };
                BindingOperations.SetBinding(a, prop, bind);
                // Non-string originals give null here and are not recorded, because
                // rememberRequestedId skips null defaults; recording also needs
                // RememberRequestedIds to be on.
                Localizer.Instance.rememberRequestedId(b.NewValue as string, text as string);
            }
        }

        private static void onTooltipChanged(DependencyObject a, DependencyPropertyChangedEventArgs b)
        {
            // For unknown reasons this crashes on application shutdown while my window is closed.
            // It does not crash when executed asynchronously.
            Application.Current.Dispatcher.BeginInvoke(delegate() {
                onTooltipChangedImpl(a, b);
            });
        }

        private static void onTooltipChangedImpl(DependencyObject a, DependencyPropertyChangedEventArgs b)
        {
            // Does nothing for non-FrameworkElements or for elements without a tooltip, because
            // the existing tooltip is the only fallback text.
            if (a is FrameworkElement elem && elem.ToolTip != null)
            {
                object tooltip = elem.ToolTip;
                elem.ToolTip = null;
                // Example: id "Save" becomes "Save[Tooltip]", so the path is Item[Save[Tooltip]];
                // a null id gives just "[Tooltip]".
                string id = (b.NewValue as string) + "[Tooltip]";
                elem.SetBinding(FrameworkElement.ToolTipProperty, new Binding
                {
                    Mode = BindingMode.OneWay,
                    Source = Localizer.Instance,
                    Path = new PropertyPath("Item[" + id + "]"),
                    Converter = Localizer.Instance.Converter,
                    ConverterParameter = id,
                    FallbackValue = tooltip,
                    TargetNullValue = tooltip
                });
                Localizer.Instance.rememberRequestedId(id, tooltip as string);
            }
        }
    }

    /// <summary>
    /// Equality and hashing follow only the wrapped value, so two wrappers of the same value are
    /// equal and a wrapper compares equal to a raw T. The struct constraint admits any value type,
    /// not only enums.
    /// </summary>
    public class LocalizedEnum<T> where T : struct
    {
        public string LocalizerId { get; }

        public T Value { get; }

        public LocalizedEnum(T value)
        {
            // Example: member Red of an enum Color gives "Enum/Color/Red"; an undefined numeric
            // value gives its number, as in "Enum/Color/7".
            LocalizerId = "Enum/" + typeof(T).Name + "/" + value.ToString();
            Value = value;
        }

        public override bool Equals(object? obj)
        {
            if (obj == null) return false;
            if (obj is LocalizedEnum<T> a)
            {
                return a.Value.Equals(Value);
            }
            return false;
        }

        public bool Equals(LocalizedEnum<T>? obj)
        {
            if (obj == null) return false;
            return obj.Value.Equals(Value);
        }

        /// <summary>
        /// A null wrapper equals no T value, and != returns the opposite result in every case.
        /// </summary>
        public static bool operator ==(LocalizedEnum<T>? obj, T x)
        {
            if (obj != null) return obj.Value.Equals(x);
            return false;
        }
        public static bool operator !=(LocalizedEnum<T>? obj, T x)
        {
            if (obj != null) return !obj.Value.Equals(x);
            return true;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            // The member name is the default text when the id has no translation.
            return Localizer.T(LocalizerId, Value.ToString());
        }

        /// <summary>
        /// Reads x.Value, so converting a null wrapper throws NullReferenceException.
        /// </summary>
        public static implicit operator T(LocalizedEnum<T> x)
        {
            return x.Value;
        }
        public static implicit operator LocalizedEnum<T>(T x)
        {
            return new LocalizedEnum<T>(x);
        }
    }

    public static class LocalizedEnumExt
    {
        /// <summary>
        /// Builds the whole array at once, with one new wrapper for each input item, in input
        /// order.
        /// </summary>
        public static LocalizedEnum<T>[] ToLocalized<T>(this IEnumerable<T> x) where T : struct
        {
            return (from a in x select new LocalizedEnum<T>(a)).ToArray();
        }
    }
}
