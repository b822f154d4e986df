using GalaSoft.MvvmLight;
using TalmeZa.Model;
using System;
using System.Windows.Media;

namespace TalmeZa.ViewModel.Config
{
    /// <summary>
    /// View-model for represent the status of a subsystem (status bars shown on the maint console).
    /// Aggregates the underlying subsystem status with the dynamic/non-persistent status of the
    /// subsystem (e.g. statistics or runtime-related information).
    /// </summary>
    public class StatusMonitorViewModel : ViewModelBase
    {
        #region constructor
        public StatusMonitorViewModel(string name, TalmeZa.Model.SubsystemStatus status,
            Func<bool> isActive, string activeText, string inactiveText)
        {
            // A non-empty name gets a trailing space so it can be placed directly before the
            // status text. An empty name stays empty.
            m_name = (name != "") ? name + " " : "";
            m_status = status;
            m_isActiveDelegate = isActive;
            m_activeText = activeText;
            m_inactiveText = inactiveText;
        }
        #endregion

        #region public functions
        /// <summary>
        /// Refresh's the view-model upon user requests to update the view-model's state.
        /// </summary>
        public void refresh()
        {
            // The setter raises notifications only when the value changes. Errors and warnings can
            // change while the active state does not, so the status notifications are raised here
            // as well.
            IsActive = m_isActiveDelegate();
            RaisePropertyChanged("HasErrors");
            RaisePropertyChanged("StatusColor");
            RaisePropertyChanged("StatusStr");
        }
        #endregion

        #region properties
        /// <summary>
        /// The subsystem's name as constructed in the constructor.
        /// </summary>
        public string Name
        {
            get { return m_name; }
        }
        /// <summary>
        /// Tells wether the subsystem has any reported errors left.
        /// </summary>
        public bool HasErrors
        {
            get { return m_status.HasErrors; }
        }
        /// <summary>
        /// Tells wether the subsystem has any reported warnings left, but no more errors.
        /// </summary>
        public bool HasWarnings
        {
            get { return m_status.HasWarnings; }
        }
        /// <summary>
        /// Corresponds to the delegate given in the constructor, and gives the subsystem state.
        /// </summary>
        public bool IsActive
        {
            get { return m_isActive; }
            set {
                // Assigning the same value raises nothing.
                if (m_isActive == value)
                    return;
                m_isActive = value;
                RaisePropertyChanged("IsActive");
                RaisePropertyChanged("StatusColor");
                RaisePropertyChanged("StatusStr");
            }
        }
        /// <summary>
        /// Returns the color corresponding to the subsystem's state.
        /// Gray if inactive, red if in error, yellow if in warning, green if active and error-free.
        /// </summary>
        public SolidColorBrush StatusColor
        {
            get {
                // Errors take priority over warnings, and both override the active/inactive state.
                // Each call creates a new brush.
                if (HasErrors) return new SolidColorBrush(Colors.Red);
                if (HasWarnings) return new SolidColorBrush(Colors.Yellow);
                return IsActive ? new SolidColorBrush(Colors.Green) : new SolidColorBrush(Colors.Gray);
            }
        }
        /// <summary>
        /// Turn's the subsystem's state into a string that can be shown directly in the GUI.
        /// </summary>
        public string StatusStr
        {
            get {
                // Any error or warning replaces the active/inactive text with the status message.
                if (HasErrors || HasWarnings)
                    return m_status.ToString();
                return IsActive ? m_activeText : m_inactiveText;
            }
        }
        #endregion

        #region private members
        private string m_name;
        private Func<bool> m_isActiveDelegate;
        private TalmeZa.Model.SubsystemStatus m_status;
        private bool m_isActive;
        private string m_activeText;
        private string m_inactiveText;
        #endregion
    }
}
