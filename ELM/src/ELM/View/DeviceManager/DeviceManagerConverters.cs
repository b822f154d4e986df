/*
 * WPF value converters for the device manager views, each mapping a view-model or device value to
 * a brush, caption or Visibility. Colour converters choose a theme resource key name and look it
 * up in the current Application's resources, so colours follow the loaded theme. The device
 * converters all pass the bound value through DeviceSupportResolver.Resolve, so the colour,
 * caption, model text and visibility shown for one device come from the same resolution. Every
 * ConvertBack returns Binding.DoNothing, so these converters only work source-to-target. None of
 * the converters keeps state between calls.
 */
using System;
using System.Windows;
using System.Windows.Media;
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using ELM.ViewModel.DeviceManager;

namespace ELM.View.DeviceManager
{
    /// <summary>
    /// Row verdict as a theme brush: positive when ready or changed OK, caption for a
    /// warning or over capacity, muted otherwise.
    /// </summary>
    public sealed class VerdictBrushConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Any value that is not a RowVerdict, including null, gets MutedBrush, as does any verdict
        /// not named in the two arms.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            var key = value is RowVerdict v ? v switch
            {
                RowVerdict.Ready or RowVerdict.ChangedOk => "PositiveBrush",
                RowVerdict.Warning or RowVerdict.OverCapacity => "CaptionBrush",
                _ => "MutedBrush",
            } : "MutedBrush";
            // When there is no current Application, or the key is missing or is not a Brush, Gray
            // is returned, so the target never receives null.
            return Application.Current?.TryFindResource(key) as Brush ?? System.Windows.Media.Brushes.Gray;
        }
        /// <summary>
        /// DoNothing tells the binding engine to leave the source unchanged, so a two-way binding
        /// through this converter never writes back.
        /// </summary>
        public object ConvertBack(object? value, Type t, object? p, System.Globalization.CultureInfo c) => System.Windows.Data.Binding.DoNothing;
    }

    /// <summary>System.Windows.Visibility: Collapsed when the value is true, else Visible.</summary>
    public sealed class InverseBoolToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Only a boxed true collapses; false, null and non-bool values all give Visible.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => value is bool b && b ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        public object ConvertBack(object? value, Type t, object? p, System.Globalization.CultureInfo c) => System.Windows.Data.Binding.DoNothing;
    }

    /// <summary>
    /// Colour for the identified device's support level:
    /// <see cref="DeviceSupportLevel.Supported"/> = positive brush;
    /// <see cref="DeviceSupportLevel.ManufacturerKnownModelUnsupported"/> = caption brush;
    /// anything else = negative brush.
    /// </summary>
    public sealed class GatewaySupportBrushConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // A value that is not a Gateway reaches Resolve as null, the same as an unbound value.
            var level = DeviceSupportResolver.Resolve(value as Gateway);
            // For example, Supported gives PositiveBrush; any level other than the two named falls
            // to NegativeBrush, so an unrecognised device is flagged rather than muted.
            var key = level switch
            {
                DeviceSupportLevel.Supported => "PositiveBrush",
                DeviceSupportLevel.ManufacturerKnownModelUnsupported => "CaptionBrush",
                _ => "NegativeBrush",
            };
            return Application.Current?.TryFindResource(key) as Brush
                ?? System.Windows.Media.Brushes.Gray;
        }
        public object ConvertBack(object? value, Type t, object? p, System.Globalization.CultureInfo c) => System.Windows.Data.Binding.DoNothing;
    }

    /// <summary>
    /// The readiness strip's middle dot: positive for a ready controller, a good check
    /// or true; negative for an offline, mismatched or not-set-up controller, a bad
    /// check or false; caption otherwise.
    /// </summary>
    public sealed class ProjectStatusBrushConverter : System.Windows.Data.IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // One converter serves bindings of three source types, matched on the runtime type of
            // the value: a ProjectControllerState, a ManualCheckKind, or a bool. True gives
            // PositiveBrush and false gives NegativeBrush. Null or any other type gives
            // CaptionBrush.
            var key = value switch
            {
                ProjectControllerState state => state switch
                {
                    ProjectControllerState.Ready => "PositiveBrush",
                    ProjectControllerState.Offline or ProjectControllerState.Mismatch or ProjectControllerState.NeedsSetup => "NegativeBrush",
                    _ => "CaptionBrush",
                },
                ManualCheckKind kind => kind switch
                {
                    ManualCheckKind.Bad => "NegativeBrush",
                    ManualCheckKind.Ok => "PositiveBrush",
                    _ => "CaptionBrush",
                },
                bool computed => computed ? "PositiveBrush" : "NegativeBrush",
                _ => "CaptionBrush",
            };
            // Same fallback as the other colour converters: Gray when no Brush resource is found
            // under the key.
            return Application.Current?.TryFindResource(key) as Brush
                ?? System.Windows.Media.Brushes.Gray;
        }
        public object ConvertBack(object? value, Type t, object? p, System.Globalization.CultureInfo c) => System.Windows.Data.Binding.DoNothing;
    }

    /// <summary>
    /// Bilingual header line for the selected identified device's support level.
    /// </summary>
    public sealed class GatewaySupportTextConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Both captions below switch on this single resolved level, so the two language
            // variants always describe the same case.
            var level = DeviceSupportResolver.Resolve(value as Gateway);
            var zh = level switch
            {
                DeviceSupportLevel.ManufacturerKnownModelUnsupported => "厂商已识别 · 该机型未经实机验证",
                DeviceSupportLevel.Supported => "机型已确认 (实机验证)",
                _ => "未识别 · 等待设备回应",
            };
            // The arms mirror the Chinese switch above one for one, with the same default for
            // every unnamed level.
            var en = level switch
            {
                DeviceSupportLevel.ManufacturerKnownModelUnsupported => "Manufacturer known · model unsupported",
                DeviceSupportLevel.Supported => "Model supported (live-proven)",
                _ => "Not identified · awaiting device reply",
            };
            // Both captions are handed to Localizer.T, and the choice between them is made there,
            // not in this converter.
            return Localizer.T(zh, en);
        }
        public object ConvertBack(object? value, Type t, object? p, System.Globalization.CultureInfo c) => System.Windows.Data.Binding.DoNothing;
    }

    /// <summary>The identified device's model string, or a dash when none is known.</summary>
    public sealed class GatewayModelConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // This Resolve overload is used only for its model output; the support level and the
            // second out value are discarded.
            DeviceSupportResolver.Resolve(value as Gateway, out var model, out _);
            // A null or empty model shows a dash, but a whitespace-only model is returned
            // unchanged.
            return string.IsNullOrEmpty(model) ? "—" : model;
        }
        public object ConvertBack(object? value, Type t, object? p, System.Globalization.CultureInfo c) => System.Windows.Data.Binding.DoNothing;
    }

    /// <summary>Visible only when the device resolves to <see cref="DeviceSupportLevel.Supported"/>.</summary>
    public sealed class GatewaySupportedVisibilityConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Null is checked first, so nothing is bound without calling Resolve. A non-null value
        /// that is not a Gateway is still resolved, as null.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => value is null ? System.Windows.Visibility.Collapsed
                : DeviceSupportResolver.Resolve(value as Gateway) == DeviceSupportLevel.Supported ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public object ConvertBack(object? value, Type t, object? p, System.Globalization.CultureInfo c) => System.Windows.Data.Binding.DoNothing;
    }

    /// <summary>Visible when the bound string is non-null (empty counts as non-null).</summary>
    public sealed class NotNullToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Any non-null value counts, not just strings. For example, an empty string or a Gateway
        /// gives Visible.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => value is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        public object ConvertBack(object? value, Type t, object? p, System.Globalization.CultureInfo c) => System.Windows.Data.Binding.DoNothing;
    }

    /// <summary>Visible when the bound value is null.</summary>
    public sealed class NullToVisibilityConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// This is the exact inverse of NotNullToVisibilityConverter, so a pair of elements bound
        /// to the same value never shows both.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => value is null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public object ConvertBack(object? value, Type t, object? p, System.Globalization.CultureInfo c) => System.Windows.Data.Binding.DoNothing;
    }

    /// <summary>Visible when a device is bound and it does not resolve to <see cref="DeviceSupportLevel.Supported"/>.</summary>
    public sealed class GatewayUnsupportedVisibilityConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// With a non-null value, this converter gives Visible exactly where
        /// GatewaySupportedVisibilityConverter gives Collapsed. With null, both collapse, so
        /// neither support panel appears until a device is bound.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => value is null ? System.Windows.Visibility.Collapsed
                : DeviceSupportResolver.Resolve(value as Gateway) == DeviceSupportLevel.Supported ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        public object ConvertBack(object? value, Type t, object? p, System.Globalization.CultureInfo c) => System.Windows.Data.Binding.DoNothing;
    }
}
