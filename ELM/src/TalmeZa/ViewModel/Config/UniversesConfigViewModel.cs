/*
 * Backs the universe output settings editor with one row view model per UniverseOutputConfig. The
 * parent keeps the model list and the display settings, builds the rows in populateUniverses, and
 * pushes later hexadecimal and offset changes down to them. Each row turns model events (IP,
 * computed IP, port, status) into property change notifications. Edits to a row's IP are held back
 * for 500 ms through a static DeferredAction shared by every instance, so text typed or
 * auto-completed in the UI reaches the model only after it settles. Row background brushes come
 * from status errors and warnings, then the active flag.
 */
using System;
using System.Collections.Generic;
using TalmeZa.Model.Output;
using System.Windows.Media;
using System.Windows;
using SnappyFiltering;
using UniverseOutputConfig = TalmeZa.Model.Output.OutputManager.UniverseOutputConfig;

namespace TalmeZa.ViewModel.Config
{
    public class UniversesConfigViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Only stores its arguments. The row list stays empty until populateUniverses is called.
        /// </summary>
        public UniversesConfigViewModel(List<UniverseOutputConfig> universeOutputConfig, String defaultIP, int universeOffset, int displayOffset, bool displayHexadecimal)
        {
            m_universeOutputConfig = universeOutputConfig;
            m_universeOffset = universeOffset;
            m_defaultIP = defaultIP;
            m_displayOffset = displayOffset;
            m_displayHexadecimal = displayHexadecimal;
        }

        public bool DisplayHexadecimal
        {
            get { return m_displayHexadecimal; }
            // Each row raises its own UniverseStr change, which redraws the labels.
            set 
            {
                if (m_displayHexadecimal == value)
                    return;

                m_displayHexadecimal = value;
                foreach (UniverseConfigViewModel v in UniverseOutputConfig)
                {
                    v.DisplayHexadecimal = m_displayHexadecimal;
                }
            }
        }

        /// <summary>
        /// Replaces the row list with fresh view models built from the current settings, so it must
        /// be called again after the model list changes.
        /// </summary>
        public void populateUniverses()
        {
            m_universeOutputConfigViewModels = new List<UniverseConfigViewModel>();
            foreach (UniverseOutputConfig e in m_universeOutputConfig)
            {
                m_universeOutputConfigViewModels.Add(new UniverseConfigViewModel(e, m_defaultIP, m_universeOffset, m_displayOffset, m_displayHexadecimal));
            }
            RaisePropertyChanged("UniverseOutputConfig");
        }

        public List<UniverseConfigViewModel> UniverseOutputConfig { get { return m_universeOutputConfigViewModels; } }

        public int UniverseOffset { 
            get { return m_universeOffset; }
            set 
            {
                if (m_universeOffset == value)
                    return;
                // Rows are updated before the field is stored. Each row setter raises UniverseStr.
                foreach (UniverseConfigViewModel vm in m_universeOutputConfigViewModels)
                {
                    vm.UniverseOffset = value;
                }
                m_universeOffset = value;
            }
        }

        #region UpdateIP deferral to handle auto-complete in UI

        /// <summary>
        /// Only one IP edit can be pending at a time across all instances. A new edit for the same
        /// model simply replaces the pending value and reschedules the action.
        /// </summary>
        private static void deferIPUpdate(UniverseOutputConfig model, UniverseConfigViewModel viewModel, String newIP)
        {
            // A pending edit for a different model is written right away, so switching rows loses
            // no edit. Holding IsUpdatingIPDeferred true during the write stops that row from
            // raising IP. Setting it back to false clears its pending text.
            if ((m_updateIPDeferredModel != null) && ((Object)m_updateIPDeferredModel != (Object)model))
            {
                // Very uncommon situation: Looks like we're updating the IP of two consecutive universes too fast: We don't have
                // time to let the timer un-armed. We do it manually now
                // In this very special case, do NOT let the ViewModel knows that we're doing "updating IP deferred" (otherwise
                // it will completly rewrite the UI)
                m_updateIPDeferredViewModel.IsUpdatingIPDeferred = true;
                m_updateIPDeferredModel.IP = m_updateIPDeferredNewValue;
                m_updateIPDeferredViewModel.IsUpdatingIPDeferred = false;
            }

            m_updateIPDeferredModel = model;
            m_updateIPDeferredNewValue = newIP;
            m_updateIPDeferredViewModel = viewModel;
            // The shared action runs the write below after 500 ms.
            m_updateIPDeferred.Defer(TimeSpan.FromMilliseconds(500)); 
        }

        /// <summary>
        /// Setting the flag first makes m_model_IPChanged skip raising IP, so the UI text that is
        /// being typed is not replaced. Clearing the flag afterwards drops the row's pending text,
        /// so its IP getter reads the model again.
        /// </summary>
        private static DeferredAction m_updateIPDeferred = DeferredAction.Create(() => 
        {
             m_updateIPDeferredViewModel.IsUpdatingIPDeferred = true;
             m_updateIPDeferredModel.IP = m_updateIPDeferredNewValue; 
             m_updateIPDeferredModel = null;
             m_updateIPDeferredViewModel.IsUpdatingIPDeferred = false;

        });
        private static UniverseConfigViewModel m_updateIPDeferredViewModel = null;
        private static UniverseOutputConfig m_updateIPDeferredModel = null;
        private static String m_updateIPDeferredNewValue;

        #endregion

        private String m_defaultIP;
        private int m_displayOffset;
        private bool m_displayHexadecimal;
        private int m_universeOffset;
        private List<UniverseOutputConfig> m_universeOutputConfig;
        private List<UniverseConfigViewModel> m_universeOutputConfigViewModels = new List<UniverseConfigViewModel>();

        /// <summary>
        /// Wraps one UniverseOutputConfig and subscribes to its change and status events in the
        /// constructor.
        /// </summary>
        public class UniverseConfigViewModel : GalaSoft.MvvmLight.ViewModelBase
        {
            public UniverseConfigViewModel(UniverseOutputConfig model, String defaultIP, int universeOffset, int displayOffset, bool displayHexadecimal)
            {
                m_model = model;
                m_defaultIP = defaultIP;
                m_universeOffset = universeOffset;
                m_displayOffset = displayOffset;
                m_displayHexadecimal = displayHexadecimal;
                m_model.IPChanged += new UniverseOutputConfig.IPChangedHandler(m_model_IPChanged);
                model.ComputedIPChanged += new UniverseOutputConfig.ComputedIPChangedHandler(model_ComputedIPChanged);
                model.PortChanged += new UniverseOutputConfig.PortChangedHandler(model_PortChanged);
                model.Status.OnEvent += new Model.SubsystemStatus.OnEventHandler(Status_OnEvent);
                model.Status.OnEventCleared += new Model.SubsystemStatus.OnEventClearedHandler(Status_OnEventCleared);
            }

            private void model_PortChanged(UniverseOutputConfig config)
            {
                RaisePropertyChanged("Port");
            }

            private void Status_OnEventCleared(Model.SubsystemStatus.Event e)
            {
                RaisePropertyChanged("BackgroundBrush");
            }

            private void Status_OnEvent(Model.SubsystemStatus.Event e)
            {
                RaisePropertyChanged("BackgroundBrush");
            }

            public int Universe { get { return m_model.Universe; } }

            public bool DisplayHexadecimal 
            { 
                get { return m_displayHexadecimal; }
                set 
                {
                    if (m_displayHexadecimal == value)
                        return;

                    m_displayHexadecimal = value;
                    RaisePropertyChanged("UniverseStr");
                } 
            }

            public int UniverseOffset 
            {
                get { return m_universeOffset; }
                set
                {
                    m_universeOffset = value;
                    RaisePropertyChanged("UniverseStr"); 
                }
            }

            /// <summary>
            /// Hexadecimal display leaves out the display offset. For example, Universe 10 with
            /// offset 0 and display offset 1 shows "00A" in hex and "011" in decimal.
            /// </summary>
            public String UniverseStr 
            { 
                get
                {
                    if (m_displayHexadecimal)
                        return string.Format("{0:X3}", (m_model.Universe + m_universeOffset));
                    else
                        return string.Format("{0:000}", (m_model.Universe + m_universeOffset + m_displayOffset));
                }
            }

            public bool IsActive
            {
                get
                {
                    return m_isActive;
                }
                set
                {
                    if (m_isActive == value)
                        return;
                    m_isActive = value;
                    RaisePropertyChanged("BackgroundBrush");
                }
            }
            private bool m_isActive;

            public String IP 
            { 
                get 
                {
                    // While an edit is pending, the typed value is shown instead of the model's
                    // IP.
                    if (m_deferredIP == null)
                        return m_model.IP;
                    else
                        return m_deferredIP;
                }
                set 
                {
                    m_deferredIP = value;
                    // The model is not written here, only scheduled through the shared deferral.
                    deferIPUpdate(m_model, this, value);
                } 
            }
            private String m_deferredIP;

            public bool IsUpdatingIPDeferred
            {
                get 
                { 
                    return m_isUpdatingIPDeferred; 
                }
                // Setting false marks the end of a deferred write and discards the pending text
                // held in m_deferredIP.
                set
                {
                    m_isUpdatingIPDeferred = value;
                    if (value == false)
                        m_deferredIP = null;
                }
            }
            bool m_isUpdatingIPDeferred = false;

            /// <summary>
            /// An empty computed IP is shown as the default IP passed in by the parent.
            /// </summary>
            public String ComputedIP { get { return ((m_model.ComputedIP == "") ? m_defaultIP : m_model.ComputedIP); } }
            /// <summary>
            /// The setter casts to byte without a check, so 300 is stored as 44.
            /// </summary>
            public int Port { get { return (int)m_model.Port; } set { m_model.Port = (byte)value; } }

            public Brush BackgroundBrush
            {
                get
                {
                    // Errors take priority over warnings, and warnings over the active or inactive
                    // state.
                    if (m_model.Status.HasErrors)
                        return m_errorBrush;
                    if (m_model.Status.HasWarnings)
                        return m_warningBrush;
                    if (m_isActive)
                        return m_activeBrush;
                    return m_inactiveBrush;
                }
            }

            /// <summary>
            /// Ignores the model's own echo of a deferred write. Other IP changes refresh the
            /// binding.
            /// </summary>
            private void m_model_IPChanged(UniverseOutputConfig config)
            {
                if (IsUpdatingIPDeferred)
                    return;
                RaisePropertyChanged("IP");
            }

            void model_ComputedIPChanged(UniverseOutputConfig config)
            {
                RaisePropertyChanged("ComputedIP");
            }

            /// <summary>
            /// The initializer is overwritten by the constructor argument.
            /// </summary>
            String m_defaultIP = "broadcast";
            private int m_displayOffset;
            private bool m_displayHexadecimal;
            private UniverseOutputConfig m_model;
            private int m_universeOffset;
        }

        /// <summary>
        /// Resolved once from the application's resources when the class is first used, and shared
        /// by every row.
        /// </summary>
        private static Brush m_activeBrush = Application.Current.FindResource("UniverseStatusActiveBrush") as Brush;
        private static Brush m_inactiveBrush = Application.Current.FindResource("UniverseStatusInactiveBrush") as Brush;
        private static Brush m_errorBrush = Application.Current.FindResource("UniverseStatusErrorBrush") as Brush;
        private static Brush m_warningBrush = Application.Current.FindResource("UniverseStatusWarningBrush") as Brush;
    }
}
