/*
 * Exposes an InputManager's remote-control settings (DMX, OSC, OS2L, HTTP, CITP) to a
 * configuration view and maps 0-based model values to the numbers users see. For example, sACN
 * universes and DMX addresses are shown 1-based. Each setter writes to the manager, raises
 * notifications for the properties derived from it, and marks the main view as modified.
 * populate() reapplies the model's values through those setters while m_isPopulating is set, so a
 * refresh does not count as an edit; manager events queue it on the UI thread. DMXChannels builds
 * the address mapping table, and each row carries polling coordinates that
 * refreshLiveChannelValues uses to read live levels from the manager's input buffer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using ELM.Model;
using ELM.Model.Input;
using ELM.Model.Media;
using ELM.Model.Threading;
using ELM.View;
using ELM.View.Config;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;

namespace ELM.ViewModel.Config
{
    public class RemoteControlConfigViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// True only while the DMXInputMode setter runs. The Universe and MediaUniverseOffset
        /// setters return early while it is set, so values that bindings write back during that
        /// setter's notifications do not reach the manager.
        /// </summary>
        private bool m_isUpdatingInputMode;
        /// <summary>
        /// Holds the single open media remote window, or null. It is cleared by the Closed handler,
        /// so showMediaDMXRemote focuses an existing window instead of opening a second one.
        /// </summary>
        private MediaRemoteWindow m_mediaRemoteWindow;

        /// <summary>
        /// Set for the duration of populate(). Setters check it and skip HasBeenModified, so
        /// reloading values from the model does not mark the configuration as edited.
        /// </summary>
        private bool m_isPopulating;

        /// <summary>
        /// Address text returned by formatAddress for out-of-range rows. Such rows get IsError set
        /// and polling coordinates of -1, so they are never polled.
        /// </summary>
        internal const string INVALID_ADDRESS_TEXT = "invalid addr";
        internal const string INVALID_UNIVERSE_TEXT = "invalid U";

        #region Construction

        private IMainView m_mainView;
        private ELM.Model.Console m_console;
        private InputManager m_manager;

        public RemoteControlConfigViewModel(InputManager manager, ELM.Model.Console console, IMainView mainView)
        {
            m_manager = manager;
            m_console = console;
            m_mainView = mainView;

            // The constructor only subscribes and does not call populate(); the view model first
            // fills from the model when one of these events fires or when populate() is called.
            m_manager.ConfigChanged += Manager_ConfigChanged;
            m_manager.DMXRemotelyControlledStagesChanged += M_manager_DMXRemotelyControlledStagesChanged;
        }

        public InputManager Model => m_manager;

        private void Manager_ConfigChanged(object sender, EventArgs e)
        {
            // populate() raises PropertyChanged for bound properties, so it is routed through
            // UiDispatch.CheckBeginInvokeOnUI to run on the UI thread whichever thread raised the
            // event.
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                populate();
            });
        }


        private void M_manager_DMXRemotelyControlledStagesChanged(object sender, IReadOnlyList<Model.Stage> stages)
        {
            // The set of remotely controlled stages feeds DMXNbSelectedStages and every stage
            // block in DMXChannels, so a full repopulate is queued the same way as for a config
            // change.
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                populate();
            });
        }

        #endregion

        #region DMX remote control

        /// <summary>
        /// Depends only on the DMX input mode, so enabling OSC, OS2L or HTTP alone leaves the
        /// instruction visible.
        /// </summary>
        public bool IsInstructionVisible => m_manager.DMXInputMode == InputManager.EInputMode.none;



        /// <summary>
        /// A new array is built on each read; its order is the order of the choices offered to the
        /// view.
        /// </summary>
        public InputManager.EInputMode[] DMXInputModes => new InputManager.EInputMode[]
        {
            InputManager.EInputMode.none,
            InputManager.EInputMode.ArtNet,
            InputManager.EInputMode.sACN,
            InputManager.EInputMode.DormerelUsbPro,
        };

        public InputManager.EInputMode DMXInputMode
        {
            get { return m_manager.DMXInputMode; }
            set
            {
                // The flag is cleared in the finally block, so an exception from the manager
                // setter cannot leave Universe and MediaUniverseOffset edits permanently ignored.
                m_isUpdatingInputMode = true;
                try
                {
                    m_manager.DMXInputMode = value;
                    OnPropertyChanged(nameof(IsInstructionVisible));
                    OnPropertyChanged(nameof(IsArtnetConfigVisible));
                    OnPropertyChanged(nameof(IsACNConfigVisible));
                    // Universe is re-raised because its getter depends on the mode even though the
                    // model value is unchanged. For example, DMXUniverse 0 reads as 0 under ArtNet
                    // and as 1 under sACN.
                    OnPropertyChanged(nameof(Universe));
                    OnPropertyChanged(nameof(MinUniverse));
                    OnPropertyChanged(nameof(MaxUniverse));
                    OnPropertyChanged(nameof(IsUniverseEnabled));
                    OnPropertyChanged("IsAddressEnabled");
                    OnPropertyChanged(nameof(DMXIsUsingAllStages));
                    OnPropertyChanged(nameof(DMXIsNotUsingAllStages));
                    OnPropertyChanged(nameof(DMXNbSelectedStages));
                    OnPropertyChanged(nameof(DMXChannels));
                    OnPropertyChanged(nameof(IsDMXConfigVisible));

                    if (!m_isPopulating)
                    {
                        m_mainView.HasBeenModified = true;
                    }
                }
                finally
                {
                    m_isUpdatingInputMode = false;
                }
            }
        }


        /// <summary>
        /// The setter writes straight to the manager. DMXIsNotUsingAllStages is its computed
        /// inverse, and the DMXInputMode setter raises both.
        /// </summary>
        public bool DMXIsUsingAllStages
        {
            get { return m_manager.DMXIsUsingAllStages; }
            set { m_manager.DMXIsUsingAllStages = value; }
        }

        public bool DMXIsNotUsingAllStages
        {
            get { return !DMXIsUsingAllStages; }
        }


        public int DMXNbSelectedStages
        {
            // Count() enumerates the manager's stage collection on every read, so the value
            // reflects the current selection without caching.
            get { return m_manager.DMXRemotelyControlledStages.Count(); }
        }



        public InputManager.EDMXControlMode[] DMXControlModes => new InputManager.EDMXControlMode[]
        {
            InputManager.EDMXControlMode.basic,
            InputManager.EDMXControlMode.extended,
        };

        /// <summary>
        /// Chooses between the 8-row basic block and the 15-row extended block built for each stage
        /// in DMXChannels, which is why DMXChannels is re-raised after the change.
        /// </summary>
        public InputManager.EDMXControlMode DMXControlMode
        {
            get { return m_manager.DMXControlMode; }
            set
            {
                m_manager.DMXControlMode = value;

                if (!m_isPopulating)
                {
                    m_mainView.HasBeenModified = true;
                }

                OnPropertyChanged(nameof(DMXChannels));
                OnPropertyChanged(nameof(IsExtendedMode));
                OnPropertyChanged(nameof(IsInstructionVisible));
            }
        }



        public bool IsCITPEnabled
        {
            get { return m_manager.CITPServer.IsEnabled; }
            set
            {
                m_manager.CITPServer.IsEnabled = value;

                if (!m_isPopulating)
                {
                    m_mainView.HasBeenModified = true;
                }

                OnPropertyChanged(nameof(IsCITPEnabled));
            }
        }

        public bool IsExtendedMode => DMXControlMode == InputManager.EDMXControlMode.extended;

        /// <summary>
        /// IsInstructionVisible is true exactly when the mode is none, so this is true exactly when
        /// a DMX input mode is selected.
        /// </summary>
        public bool IsDMXConfigVisible => !IsInstructionVisible && DMXInputMode != InputManager.EInputMode.none;

        public bool IsOSCInputEnabled
        {
            get { return m_manager.IsOSCInputEnabled; }
            set
            {
                // Instruction and DMX-section visibility are re-raised so bound panels re-evaluate
                // after the change.
                m_manager.IsOSCInputEnabled = value;
                OnPropertyChanged(nameof(IsOSCInputEnabled));
                OnPropertyChanged(nameof(IsInstructionVisible));
                OnPropertyChanged(nameof(IsDMXConfigVisible));

                if (!m_isPopulating)
                {
                    m_mainView.HasBeenModified = true;
                }
            }
        }

        public bool IsOS2LInputEnabled
        {
            get { return m_manager.IsOS2LInputEnabled; }
            set
            {
                m_manager.IsOS2LInputEnabled = value;
                OnPropertyChanged(nameof(IsInstructionVisible));
                OnPropertyChanged(nameof(IsDMXConfigVisible));

                if (!m_isPopulating)
                {
                    m_mainView.HasBeenModified = true;
                }
            }
        }

        public bool IsHTTPInputEnabled
        {
            get { return m_manager.IsHTTPInputEnabled; }
            set
            {
                // The OSC and OS2L flags are also re-raised so controls bound to them re-read the
                // manager's values after HTTP input is switched.
                m_manager.IsHTTPInputEnabled = value;
                OnPropertyChanged(nameof(IsHTTPInputEnabled));
                OnPropertyChanged(nameof(IsInstructionVisible));
                OnPropertyChanged(nameof(IsDMXConfigVisible));
                OnPropertyChanged(nameof(IsOSCInputEnabled));
                OnPropertyChanged(nameof(IsOS2LInputEnabled));

                if (!m_isPopulating)
                {
                    m_mainView.HasBeenModified = true;
                }
            }
        }

        public bool IsArtnetConfigVisible => m_manager.DMXInputMode == InputManager.EInputMode.ArtNet;

        public bool IsACNConfigVisible => m_manager.DMXInputMode == InputManager.EInputMode.sACN;

        /// <summary>
        /// Hexadecimal universe display applies only to ArtNet and only when the main view's option
        /// is on.
        /// </summary>
        public bool UniverseHexDisplay => IsArtnetConfigVisible && m_mainView.DisplayArtnetHexadecimal;

        public int Universe
        {
            get
            {
                // The model stores the universe 0-based. Under sACN it is shown one higher, so
                // DMXUniverse 4 reads as 5; other modes show it unchanged.
                var u= m_manager.DMXUniverse;

                if (m_manager.DMXInputMode == InputManager.EInputMode.sACN)
                {
                    u++;
                }

                return u;
            }
            set
            {
                if (m_isUpdatingInputMode)
                {
                    return;
                }

                if (m_manager.DMXInputMode == InputManager.EInputMode.sACN)
                {
                    // Reverses the getter's shift: entering 5 under sACN stores 4 in the manager.
                    value--;
                }

                m_manager.DMXUniverse = value;
                OnPropertyChanged(nameof(DMXChannels));

                if (!m_isPopulating)
                {
                    m_mainView.HasBeenModified = true;
                }
            }
        }





        /// <summary>
        /// Added to the displayed Universe to place media parameter rows in DMXChannels, so an
        /// offset of 2 with Universe 1 lists them in universe 3.
        /// </summary>
        public int MediaUniverseOffset
        {
            get { return m_manager.MediaUniverseOffset; }
            set
            {
                if (m_isUpdatingInputMode)
                {
                    return;
                }

                m_manager.MediaUniverseOffset = value;
                OnPropertyChanged(nameof(DMXChannels));

                if (!m_isPopulating)
                {
                    m_mainView.HasBeenModified = true;
                }
            }
        }

        /// <summary>
        /// False only for the last mode in DMXInputModes. DMXChannels also uses this flag to decide
        /// whether stage and group blocks may move on to the next universe.
        /// </summary>
        public bool IsUniverseEnabled => !(DMXInputMode == InputManager.EInputMode.DormerelUsbPro);

        /// <summary>
        /// The bounds are in displayed numbering: ArtNet 0–511, sACN 1–65000 (already shifted to
        /// 1-based), and 0–0 when no universe applies.
        /// </summary>
        public int MinUniverse
        {
            get
            {
                if (m_manager.DMXInputMode == InputManager.EInputMode.ArtNet)
                {
                    return 0;
                }

                if (m_manager.DMXInputMode == InputManager.EInputMode.sACN)
                {
                    return 1;
                }

                return 0;
            }
        }

        public int MaxUniverse
        {
            get
            {
                if (m_manager.DMXInputMode == InputManager.EInputMode.ArtNet)
                {
                    return 511;
                }

                if (m_manager.DMXInputMode == InputManager.EInputMode.sACN)
                {
                    return 65000;
                }

                return 0;
            }
        }

        public int Address
        {
            // The model address is 0-based and the view's is 1-based: DMXAddress 0 reads as 1, and
            // entering 512 stores 511.
            get { return m_manager.DMXAddress + 1; }
            set
            {
                m_manager.DMXAddress = value - 1;
                OnPropertyChanged(nameof(DMXChannels));

                if (!m_isPopulating)
                {
                    m_mainView.HasBeenModified = true;
                }
            }
        }



        public int OS2LPort
        {
            get { return m_manager.OS2LPort; }
            set
            {
                m_manager.OS2LPort = value;

                if (!m_isPopulating)
                {
                    m_mainView.HasBeenModified = true;
                }
            }
        }

        public int OSCPort
        {
            get { return m_manager.OSCPort; }
            set
            {
                m_manager.OSCPort = value;

                if (!m_isPopulating)
                {
                    m_mainView.HasBeenModified = true;
                }
            }
        }

        public bool OSCSendFeedback
        {
            get { return m_manager.OSCSendFeedback; }
            set
            {
                m_manager.OSCSendFeedback = value;
                // Re-raises the feedback port, presumably so controls bound to it re-read their
                // state when feedback is switched.
                OnPropertyChanged(nameof(OSCFeedbackPort));

                if (!m_isPopulating)
                {
                    m_mainView.HasBeenModified = true;
                }
            }
        }

        public int OSCFeedbackPort
        {
            get { return m_manager.OSCFeedbackPort; }
            set
            {
                m_manager.OSCFeedbackPort = value;
                OnPropertyChanged(nameof(OSCFeedbackPort));

                if (!m_isPopulating)
                {
                    m_mainView.HasBeenModified = true;
                }
            }
        }

        public int HTTPPort
        {
            get { return m_manager.HTTPPort; }
            set
            {
                m_manager.HTTPPort = value;
                // HTTPAppUrl embeds the port, so it is re-raised along with the port itself.
                OnPropertyChanged(nameof(HTTPPort));
                OnPropertyChanged(nameof(HTTPAppUrl));
            }
        }

        public string HTTPAppUrl
        {
            get
            {
                return (m_manager.HttpInputManager != null ? "http://" + Environment.MachineName +
                    (HTTPPort != 80 ? ":" + HTTPPort.ToString(CultureInfo.InvariantCulture) : "") + "/" : "");
            }
        }

        public string HTTPStaticContentUrl
        {
            // When HttpInputManager is null, both the base URL and the directory are empty, so the
            // result is just "/".
            get { return HTTPAppUrl + m_manager.HttpInputManager?.PublicStaticContentDir + "/"; }
        }

        public bool IsHTTPAuthEnabled
        {
            // The getters fall back to false or an empty string without an HTTP input manager, but
            // the setters here and below dereference it directly, so they require one to exist.
            // These setters mark the view modified without checking m_isPopulating, because
            // populate() never assigns them.
            get { return m_manager.HttpInputManager?.IsBasicAuthEnabled ?? false; }
            set
            {
                m_manager.HttpInputManager.IsBasicAuthEnabled = value;
                OnPropertyChanged(nameof(IsHTTPAuthEnabled));
                OnPropertyChanged("IsHTTPAuthenticationDisabled");

                m_mainView.HasBeenModified = true;
            }
        }

        public string HTTPUserName
        {
            get { return m_manager.HttpInputManager?.BasicAuthUserName ?? ""; }
            set
            {
                m_manager.HttpInputManager.BasicAuthUserName = value;

                m_mainView.HasBeenModified = true;
            }
        }

        public string HTTPPassword
        {
            get { return m_manager.HttpInputManager?.BasicAuthPassword ?? ""; }
            set
            {
                m_manager.HttpInputManager.BasicAuthPassword = value;

                m_mainView.HasBeenModified = true;
            }
        }

        public bool HTTPReleaseRemoteControlAfterInactivity
        {
            get { return m_manager.HttpInputManager?.ReleaseRemoteControlAfterInactivity ?? false; }
            set
            {
                m_manager.HttpInputManager.ReleaseRemoteControlAfterInactivity = value;

                m_mainView.HasBeenModified = true;
            }
        }

        public InputManager.EDMXValueMode[] DMXValueModes => new InputManager.EDMXValueMode[]
        {
            InputManager.EDMXValueMode.raw,
            InputManager.EDMXValueMode.percent,
        };

        /// <summary>
        /// Selects which of the two value strings createChannelViewModel puts in each row, so
        /// changing it rebuilds DMXChannels.
        /// </summary>
        public InputManager.EDMXValueMode DMXValueMode
        {
            get { return m_manager.DMXValueMode; }
            set
            {
                m_manager.DMXValueMode = value;
                OnPropertyChanged(nameof(DMXChannels));

                if (!m_isPopulating)
                {
                    m_mainView.HasBeenModified = true;
                }
            }
        }

        public void showMediaDMXRemote()
        {
            // A window is already open, so it is brought to the front rather than duplicated.
            if (m_mediaRemoteWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_mediaRemoteWindow);
                return;
            }

            m_mediaRemoteWindow = new MediaRemoteWindow(m_mainView.Console.MediaManager, m_mainView);
            m_mediaRemoteWindow.Closed += M_mediaRemoteWindow_Closed;
            m_mediaRemoteWindow.Show();
        }

        private void M_mediaRemoteWindow_Closed(object sender, EventArgs e)
        {
            // Unsubscribing and clearing the field lets the next showMediaDMXRemote call create a
            // fresh window.
            m_mediaRemoteWindow.Closed -= M_mediaRemoteWindow_Closed;
            m_mediaRemoteWindow = null;

            OnPropertyChanged("MediaGamepadMapping");
        }

        public void populate()
        {
            // Each assignment below writes the manager's current value back through the matching
            // setter, only to run the setter's notification side effects. The flag stops those
            // writes from setting HasBeenModified. It is cleared on the normal path after the last
            // one.
            m_isPopulating = true;

            DMXInputMode = m_manager.DMXInputMode;
            IsOSCInputEnabled = m_manager.IsOSCInputEnabled;
            IsOS2LInputEnabled = m_manager.IsOS2LInputEnabled;
            IsHTTPInputEnabled = m_manager.IsHTTPInputEnabled;
            DMXControlMode = m_manager.DMXControlMode;
            IsCITPEnabled = m_manager.CITPServer.IsEnabled;
            OnPropertyChanged(nameof(DMXChannels));

            m_isPopulating = false;
        }

        public List<EffectViewModel> Effects
        {
            get
            {
                // Lists the mix effects of the first stage only, indexed from 0 in the current
                // culture; the list is empty when the console has no stages.
                var l = new List<EffectViewModel>();

                if (m_console.Stages.Count > 0)
                {
                    var index = 0;

                    foreach (var effect in m_console.Stages.First().MixEffects)
                    {
                        l.Add(new EffectViewModel()
                        {
                            Index = index.ToString(CultureInfo.CurrentCulture),
                            Name = effect.ToString()
                        });

                        index++;
                    }
                }

                return l;
            }
        }

        public List<EffectViewModel> EffectsPositionTransforms
        {
            get
            {
                var l = new List<EffectViewModel>();

                if (m_console.Stages.Count > 0)
                {
                    // Produces one entry for each of the values 0 through 7 cast to
                    // PositionTransformer.ETransform, and only when at least one stage exists.
                    for (var index = 0; index < 8; index++)
                    {
                        l.Add(new EffectViewModel()
                        {
                            Index = index.ToString(CultureInfo.CurrentCulture),
                            Name = ((PositionTransformer.ETransform)index).ToString()
                        });
                    }
                }

                return l;
            }
        }

        /// <summary>
        /// One row of the DMX mapping table. Only LiveValue and IsReceiving raise change
        /// notifications; the other properties are set once when DMXChannels builds the row.
        /// </summary>
        public class DMXChannelViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
        {
            private byte m_liveValue;
            private bool m_isReceiving;

            public int Universe { get; set; }
            /// <summary>
            /// Holds formatted display text, either a DMX address or one of the invalid markers,
            /// not a number.
            /// </summary>
            public string Address { get; set; }
            public bool IsError { get; set; }
            public string Value { get; set; }
            public string Description { get; set; }

            /// <summary>
            /// DMX universe offset (0-based) for live-value polling. Negative when the row represents an
            /// erroneous (overflowed) address and cannot be polled.
            /// </summary>
            public int UniverseOffset { get; set; } = -1;

            /// <summary>0-based channel index within the universe for live-value polling.</summary>
            public int ChannelIndex { get; set; } = -1;

            /// <summary>
            /// False for rows that represent a channel carrying no level of its own.
            /// </summary>
            public bool HasLevel { get; set; } = true;

            /// <summary>
            /// createChannelViewModel sets both coordinates to -1 for error rows. Rows created
            /// directly, such as separators and DMX map rows, keep the defaults of -1, so none of
            /// these is ever polled.
            /// </summary>
            public bool IsPollable => UniverseOffset >= 0 && ChannelIndex >= 0;

            /// <summary>Live DMX level on this channel, refreshed by the periodic poll.</summary>
            public byte LiveValue
            {
                get { return m_liveValue; }
                set
                {
                    // Skipping equal values avoids two notifications per row on every poll when
                    // the level has not changed.
                    if (m_liveValue == value)
                    {
                        return;
                    }

                    m_liveValue = value;
                    OnPropertyChanged(nameof(LiveValue));
                    OnPropertyChanged(nameof(LiveValueText));
                }
            }

            /// <summary>True while DMX is being received from the controller.</summary>
            public bool IsReceiving
            {
                get { return m_isReceiving; }
                set
                {
                    if (m_isReceiving == value)
                    {
                        return;
                    }

                    m_isReceiving = value;
                    OnPropertyChanged(nameof(IsReceiving));
                }
            }

            /// <summary>Textual live DMX value to display for this row.</summary>
            public string LiveValueText
            {
                get
                {
                    // Non-pollable rows show no level text; otherwise the byte is shown in decimal
                    // (0–255) with the invariant culture.
                    if (!IsPollable)
                    {
                        return "";
                    }

                    return m_liveValue.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Plain data holder for the effect lists; it raises no change notifications, so it is
        /// rebuilt rather than updated.
        /// </summary>
        public class EffectViewModel
        {
            public string Index { get; set; }
            public string Name { get; set; }
        }

        public string OSCAPIDescription => "http://eldevia.fr/document/ELM_API.pdf";

        /// <summary>
        /// Derived from the OSC API document string by an ordinal replacement of its file name, so
        /// both point at the same location.
        /// </summary>
        public string HTTPAPIDescription => "http://eldevia.fr/document/ELM_API.pdf".Replace("ELM_API.pdf", "ELM_HTTP-API.pdf", StringComparison.Ordinal);

        /// <summary>
        /// View-model entries for the DMX mapping tab, i.e. which address is mapped to what
        /// (remotely controlled stage, stage group, media channel, media dimension, ...).
        /// </summary>
        public List<DMXChannelViewModel> DMXChannels
        {
            get
            {
                // The table is rebuilt on every read, so each notification for DMXChannels
                // produces a fresh list. Rows are added in this order: stage blocks, stage-group
                // blocks, media parameter rows, then DMX map rows. A blank separator follows each
                // stage and group block.
                var channels = new List<DMXChannelViewModel>();
                // Copies the manager's stage collection before iterating, so the loop runs over a
                // fixed snapshot.
                var listOfStages = new List<Model.Stage>(m_manager.DMXRemotelyControlledStages);
                var universe = Universe;
                // Starts from the displayed universe and 1-based address. The populate helpers
                // advance address by ref, so blocks occupy consecutive addresses.
                var address = Address;

                foreach (var stage in listOfStages)
                {
                    // If the current channel offset do not fit in the universe
                    // and there are still existing universes to use
                    // then move to the next universe to use all addresses.
                    if (((address + (m_manager.DMXChannelsPerStage - 1)) > 512) && IsUniverseEnabled)
                    {
                        universe++;
                        address = 1;
                    }

                    var stageName = stage.Name;

                    if (m_manager.DMXControlMode == InputManager.EDMXControlMode.basic)
                    {
                        populateChannelsForBasicMode(channels, universe, ref address, stageName);
                    }
                    else
                    {
                        populateChannelsForExtendedMode(channels, universe, ref address, stageName);
                    }

                    channels.Add(new DMXChannelViewModel()
                    {
                        Address = "",
                        Value = "",
                        Description = "",
                    });
                }

                var g = new PerformerDMXRemote();

                foreach (var stagesGroup in m_console.SequenceManager.Groups)
                {
                    // Applies the same rule to the 12-row group block. At address 500, 500 + 12 =
                    // 512 is not above 512, so the block stays; at 505 the sum is 517 and it moves
                    // to the next universe.
                    if ((address + 12) > 512 && IsUniverseEnabled)
                    {
                        universe++;
                        address = 1;
                    }

                    populateChannelsForGroup(channels, universe, ref address, stagesGroup.Name);

                    channels.Add(new DMXChannelViewModel()
                    {
                        Address = "",
                        Value = "",
                        Description = ""
                    });
                }

                var mediaChannels = new List<DMXChannelViewModel>();

                foreach (var mediaSlot in m_console.MediaManager.Slots)
                {
                    // Only slots whose source exposes a remotely controllable object contribute
                    // rows; empty slots and other sources are skipped.
                    var remoteControllable = mediaSlot.Source?.RemotelyControllable;
                    if (remoteControllable == null)
                    {
                        continue;
                    }

                    foreach (var property in remoteControllable.ControllableParameters)
                    {
                        if (!property.IsRemotelyControlled)
                        {
                            continue;
                        }

                        // Only parameters evaluated by a DMXRemoteParameterEvaluator have a DMX
                        // address to show.
                        if ((remoteControllable.getEvaluator(property) is not DMXRemoteParameterEvaluator evaluator))
                        {
                            continue;
                        }

                        // The evaluator address is 0-based; the table works in 1-based addresses
                        // like Address.
                        var channelAddress = evaluator.Address + 1;
                        var channelInfo = evaluator.NbChannels == 1 ? "" : "";
                        var description = $"Media {ViewConstants.formatMediaIdStr(mediaSlot.Id)} : {mediaSlot.Source?.Name} - {property.DisplayName}";
                        var undefinedComplement = evaluator.NbChannels == 1 ? "" : " [undefined]";

                        // Media rows are placed in universe Universe + MediaUniverseOffset.
                        // createChannelViewModel therefore gives them UniverseOffset equal to
                        // MediaUniverseOffset, and it advances channelAddress by one.
                        mediaChannels.Add(createChannelViewModel(channelInfo, channelInfo,
                            description + undefinedComplement, Universe + MediaUniverseOffset, ref channelAddress));

                        // Because channelAddress was already advanced, the companion row of a
                        // two-channel parameter lands on the next address. It is created with
                        // hasLevel false.
                        if (evaluator.NbChannels == 2)
                        {
                            // The DMX "undefined" companion carries no level of its own.
                            mediaChannels.Add(createChannelViewModel("", "",
                                description + " : DMX YES/NO [undefined]",
                                Universe + MediaUniverseOffset, ref channelAddress, false));
                        }
                    }
                }

                foreach (var c in
                    mediaChannels.GroupBy(a => a.Address).Select(a => a.First())
                    .OrderBy(b => b.Universe * 512 + b.Address))
                {
                    channels.Add(c);
                }

                var mediaChannels2 = new List<DMXChannelViewModel>();

                foreach (var mediaSlot in m_console.MediaManager.Slots
                    .Where(a => a.Source is DMXMapMediaSource))
                {
                    // Repeats the Where filter's type test only to obtain the typed variable p.
                    if (mediaSlot.Source is not DMXMapMediaSource p)
                    {
                        continue;
                    }

                    var mapInfo = p.MapType == DMXMapMediaSource.EMapType.RGB
                        ? "RGB map"
                        : "Mono map";
                    // Channels per map item: an RGB map of 10 x 4 reports 10 * 4 * 3 = 120
                    // channels, and a mono map of the same size reports 40.
                    var valuesPerItem = p.MapType == DMXMapMediaSource.EMapType.RGB ? 3 : 1 ;

                    // The address is the map's 0-based address plus one, in universe Universe +
                    // UniverseOffset of the source, checked against the same range limits as the
                    // other rows.
                    var dmxAddr = formatAddress(Universe + p.UniverseOffset, p.Address + 1);

                    mediaChannels2.Add(new DMXChannelViewModel()
                    {
                        Address = dmxAddr.Item1,
                        IsError = dmxAddr.Item2,
                        Value = mapInfo + " size " + p.Width + " x " + p.Height
                            + " = " + (p.Width * p.Height * valuesPerItem).ToString(CultureInfo.CurrentCulture)
                            + " channels",
                        Description = $"Media {ViewConstants.formatMediaIdStr(mediaSlot.Id)} : {mapInfo}"
                    });
                }

                foreach (var mediaChannel in mediaChannels2.OrderBy(a => a.Universe * 512 + a.Address))
                {
                    channels.Add(mediaChannel);
                }



                // When no row was produced, a single explanatory row is returned so the table is
                // never empty. Its wording depends on whether the console has any
                // remote-controllable stages, and Localizer.T supplies a default text for each
                // key.
                if (channels.Count == 0)
                {
                    channels.Add(new DMXChannelViewModel()
                    {
                        Address = "",
                        Value = "",
                        Description = (m_console.remoteControllableStages().Any()
                            ? Localizer.T("dmxNoContextAll", "\"No context - remote controllable\"")
                            : Localizer.T("dmxNoContextConsole", "\"No context - console parameter\""))
                            + " " + Localizer.T("dmxNoContextSuffix", ": does not apply to this selection of stages")
                    });
                }

                return channels;
            }
        }

        /// <summary>
        /// Set of 8 consecutive channels describing a stage capabilities.
        /// </summary>
        private void populateChannelsForBasicMode(List<DMXChannelViewModel> channels, int universe, ref int address, string stageName)
        {
            // Every call advances address by one, so the 8 rows take consecutive addresses
            // starting at the block's first address. A row moves past 512 only if the block was
            // not moved to a new universe.
            channels.Add(createChannelViewModel("00", "-", stageName + " disabled ", universe, ref address, false));
            channels.Add(createChannelViewModel("29", "12%", stageName + " width", universe, ref address, false));
            channels.Add(createChannelViewModel("X position 1/2", "0-100%", stageName + " : value", universe, ref address, true));
            channels.Add(createChannelViewModel("X position 1/2", "0-100%", stageName + " : value ", universe, ref address, true));
            channels.Add(createChannelViewModel("X position 1/2", "0-100%", stageName + " : value", universe, ref address, true));
            channels.Add(createChannelViewModel("X position 1/2", "0-100%", stageName + " : value", universe, ref address, true));
            channels.Add(createChannelViewModel("stCrossfadedTransition", "stColor", stageName + " : B, (...)", universe, ref address, true));
            channels.Add(createChannelViewModel("stSignalProcessing", "select", stageName + " : tint (...)", universe, ref address, true));
        }

        private void populateChannelsForExtendedMode(List<DMXChannelViewModel> channels, int universe, ref int address, string stageName)
        {
            // Builds 15 rows, one address each, in the same consecutive pattern; the value shown
            // per row still follows DMXValueMode.
            channels.Add(createChannelViewModel("disabled - id", "id = 0 - 10", stageName + " id : active stage id 1", universe, ref address, false));
            channels.Add(createChannelViewModel("1", "0=OFF, 100=ON", stageName + " active state : stage OFF 1", universe, ref address, true));
            channels.Add(createChannelViewModel("", "", stageName + " : freeze state 1", universe, ref address, false));
            channels.Add(createChannelViewModel("src switch address 1", "0=OFF, 100=ON", stageName + " : src primary media address 1", universe, ref address, true));
            channels.Add(createChannelViewModel("src switch address 1", "0=OFF, 100=ON", stageName + " : src primary media text index 1", universe, ref address, true));
            channels.Add(createChannelViewModel("src switch address 1", "0=OFF, 100=ON", stageName + " : src primary media transition 1", universe, ref address, true));
            channels.Add(createChannelViewModel("src switch cohort 1", "9927", stageName + " : src primary media transition cohort 1", universe, ref address, true));
            channels.Add(createChannelViewModel("src switch cohort 1", "9927", stageName + " : previous src media address 1", universe, ref address, true));
            channels.Add(createChannelViewModel("previous src text 1", "9927", stageName + " : previous src media text index 1", universe, ref address, false));
            channels.Add(createChannelViewModel("previous src switch transition 1", "9927", stageName + " : previous src media transition 1", universe, ref address, false));
            channels.Add(createChannelViewModel("previous src switch cohort 1", "9927", stageName + " : previous src media transition cohort 1", universe, ref address, true));
            channels.Add(createChannelViewModel("", "", stageName + " : key media address 1", universe, ref address, false));
            channels.Add(createChannelViewModel("key text 1", "9927", stageName + " : key media text index 1", universe, ref address, false));
            channels.Add(createChannelViewModel("key switch transition 1", "9927", stageName + " : key media transition 1", universe, ref address, false));
            channels.Add(createChannelViewModel("", "", " : mix opacity", universe, ref address, false));
        }


        /// <summary>
        /// Set of 12 consecutive channels describing a stage group of sequences/capabilities.
        /// </summary>
        private void populateChannelsForGroup(List<DMXChannelViewModel> channels, int universe, ref int address, string name)
        {
            // Builds 12 rows, matching the 12-address check used for groups in DMXChannels.
            channels.Add(createChannelViewModel("release stage group", "0", name + " : release and stop group", universe, ref address, true));
            channels.Add(createChannelViewModel("shuffle id", "go 100", name + " : shuffle sequence id", universe, ref address, true));
            channels.Add(createChannelViewModel("", "", name + " : go if unlock all", universe, ref address, false));
            channels.Add(createChannelViewModel("#iter and id", "go 100", name + " : execute iteration 1", universe, ref address, true));
            channels.Add(createChannelViewModel("#iter and id", "go 100", name + " : increment iteration 100", universe, ref address, true));
            channels.Add(createChannelViewModel("#iter and id", "go 100", name + " : decrement iteration 100", universe, ref address, true));
            channels.Add(createChannelViewModel("#execute seq id", "go 100", name + " : key media text index 100", universe, ref address, true));
            channels.Add(createChannelViewModel("9931", "go 100", name + " : execute for sequence id", universe, ref address, false));
            channels.Add(createChannelViewModel("not available", "go 100", name + " : execute all sequences if unlock all", universe, ref address, false));
            channels.Add(createChannelViewModel("#seq iter 1", "go 100", name + " : execute for sequence id 1", universe, ref address, true));
            channels.Add(createChannelViewModel("9932", "go 100", name + " : execute for sequence id", universe, ref address, true));
            channels.Add(createChannelViewModel("go not available", "go 100", name + " : execute for scanned point", universe, ref address, true));
        }

        private DMXChannelViewModel createChannelViewModel(string rawValue, string percentValue, string description, int universe, ref int address, bool hasLevel = true)
        {
            // Item1 is the display text and Item2 is the error flag. Both decide whether the row
            // gets polling coordinates.
            var formatted = formatAddress(universe, address);

            var channel = new DMXChannelViewModel()
            {
                Address = formatted.Item1,
                IsError = formatted.Item2,
                Value = m_manager.DMXValueMode == InputManager.EDMXValueMode.raw ? rawValue : percentValue,
                Description = description,
                HasLevel = hasLevel,
                UniverseOffset = formatted.Item2 ? -1 : (universe - Universe),
                ChannelIndex = formatted.Item2 ? -1 : (address - 1),
            };

            // Incremented even for error rows, so later rows keep counting past the invalid one.
            address++;

            return channel;
        }

        /// <summary>
        /// Refresh the live DMX level of every polled channel (called by the periodic poll).
        /// </summary>
        /// <param name="channels"></param>
        public void refreshLiveChannelValues(IEnumerable<DMXChannelViewModel> channels)
        {
            // Both a null list and null entries are tolerated, so the poll can run before any
            // table has been built.
            if (channels == null)
            {
                return;
            }

            // The receiving flag, buffer and universe count are read once, so every row in this
            // pass uses the same values.
            var isReceiving = m_manager.IsReceivingDMX;
            var buffer = m_manager.DMXUniverseBuffer;
            var nbUniverses = m_manager.NbInputUniverses;

            foreach (var channel in channels)
            {
                if (channel == null)
                {
                    continue;
                }

                channel.IsReceiving = isReceiving;

                // Address is poll-able only when it falls in one of the managed input universes
                // (offset exists). Out-of-range offsets keep LiveValue untouched.
                if (channel.IsPollable && channel.UniverseOffset < nbUniverses)
                {
                    channel.LiveValue = buffer.peekValue(channel.UniverseOffset, channel.ChannelIndex);
                }
            }
        }

        internal static (string, bool) formatAddress(int universe, int address,
            int maxUniverse, bool hex)
        {
            // The address is checked first, so a row out of range on both counts shows the invalid
            // address text. maxUniverse is an exclusive bound; zero or negative addresses are not
            // rejected here.
            if (address > 512)
            {
                return (INVALID_ADDRESS_TEXT, true);
            }

            if (universe >= maxUniverse)
            {
                return (INVALID_UNIVERSE_TEXT, true);
            }

            return (ViewConstants.formatDMXAddress(universe, address, hex), false);
        }

        /// <summary>
        /// The universe limit is Universe + NbInputUniverses: with Universe 3 and two input
        /// universes, universe 4 is valid and universe 5 is invalid. Hexadecimal formatting is used
        /// only under ArtNet with the main view's hexadecimal option on.
        /// </summary>
        private (string, bool) formatAddress(int universe, int address)
        {
            return formatAddress(universe, address,
                Universe + m_manager.NbInputUniverses,
                m_manager.DMXInputMode == InputManager.EInputMode.ArtNet &&
                    m_manager.MainView.DisplayArtnetHexadecimal);
        }

        #endregion
    }
}
