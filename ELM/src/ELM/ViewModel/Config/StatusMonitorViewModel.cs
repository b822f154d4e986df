/*
 * Presents one subsystem's state as a display row. Visibility and activity come from
 * caller-supplied delegates, which are sampled only when refresh runs. Errors and warnings are
 * read straight from the status object on each property read. Opacity, StatusColor and StatusStr
 * are derived from these, with errors taking precedence over warnings, and warnings over the
 * active or inactive state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using ELM.View;
using System;
using System.Windows;
using System.Windows.Media;



namespace ELM.ViewModel.Config
{
    public partial class StatusMonitorViewModel : ObservableObject
    {
        /// <summary>
        /// The generated IsVisible setter also raises a change for Opacity, so bindings dim or
        /// undim the row.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Opacity))]
        private bool _isVisible;

        /// <summary>
        /// The generated IsActive setter also raises changes for StatusColor and StatusStr, the two
        /// values that depend on it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StatusColor))]
        [NotifyPropertyChangedFor(nameof(StatusStr))]
        private bool _isActive;

        private readonly LocalizedString m_name;

        /// <summary>
        /// These delegates are invoked only in refresh, so IsActive and IsVisible keep their
        /// default of false until the first refresh call.
        /// </summary>
        private readonly Func<bool> _isActiveDelegate;
        private readonly Func<bool> _isVisibleDelegate;

        private readonly SubsystemStatus m_status;

        private readonly LocalizedString m_activeText;
        private readonly LocalizedString m_inactiveText;

        /// <summary>
        /// Subscribing to the Localizer singleton lets the singleton hold a reference to this
        /// instance through the handler.
        /// </summary>
        public StatusMonitorViewModel(LocalizedString name, SubsystemStatus status, Func<bool> isVisible, Func<bool> isActive, LocalizedString activeText, LocalizedString inactiveText)
        {
            m_name = name;
            m_status = status;
            _isVisibleDelegate = isVisible;
            _isActiveDelegate = isActive;
            m_activeText = activeText;
            m_inactiveText = inactiveText;

            Localizer.Instance.LocaleChanged += Localizer_LocaleChanged;
        }

        public StatusMonitorViewModel(SubsystemStatus status, Func<bool> isVisible, Func<bool> isActive)
        {
            m_name = new LocalizedString();
            m_status = status ;
            _isVisibleDelegate = isVisible;
            _isActiveDelegate = isActive;
            m_activeText = new LocalizedString();
            m_inactiveText = new LocalizedString();
        }

        /// <summary>
        /// Re-reads both delegates and re-raises Name, StatusStr, StatusColor and Opacity, since
        /// errors and warnings on the status object raise no change of their own.
        /// </summary>
        public void refresh()
        {
            IsVisible = _isVisibleDelegate();
            IsActive = _isActiveDelegate();
            OnPropertyChanged("Name");
            OnPropertyChanged("StatusStr");
            OnPropertyChanged("StatusColor");
            OnPropertyChanged("Opacity");
        }

        public string Name => m_name.Value;
        public bool HasErrors => m_status.HasErrors;
        public bool HasWarnings => m_status.HasWarnings;
        /// <summary>
        /// A hidden row is dimmed rather than removed; for example, IsVisible false gives 0.3 and
        /// true gives 1.
        /// </summary>
        public double Opacity
        {
            get
            {
                if (!IsVisible)
                {
                    return 0.3;
                }

                return 1;
            }
        }

        /// <summary>
        /// Errors win over warnings, and warnings win over activity: a status with both errors and
        /// warnings gets the error brush even when active. The accent brush is used only when the
        /// row is inactive and has no errors or warnings. If a resource is not a Brush, the as-cast
        /// yields null.
        /// </summary>
        public Brush StatusColor
        {
            get
            {
                if (HasErrors)
                {
                    return Application.Current.FindResource("Advanced.ErrorBrush") as Brush;
                }
                else if (HasWarnings)
                {
                    return Application.Current.FindResource("Advanced.WarnBrush") as Brush;
                }
                else if (IsActive)
                {
                    return Application.Current.FindResource("Advanced.OkBrush") as Brush;
                }

                return Application.Current.FindResource("MahApps.Brushes.Accent4") as Brush;
            }
        }

        public string StatusStr
        {
            get
            {
                // Any error or warning replaces the active or inactive text with the status
                // object's own string form.
                if (HasErrors || HasWarnings)
                {
                    return m_status.ToString();
                }
                else if (!IsActive)
                {
                    return m_inactiveText.Value;
                }

                return m_activeText.Value;
            }
        }

        public SubsystemStatus Model => m_status;

        private void Localizer_LocaleChanged(object sender, string a)
        {
            // Re-raising Name makes bindings re-read the localized value after a locale change.
            OnPropertyChanged("Name");
            OnPropertyChanged("ActiveText");
        }
    }
}
