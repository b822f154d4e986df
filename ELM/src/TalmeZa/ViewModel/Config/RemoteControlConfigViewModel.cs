/*
 * Exposes the input manager's remote-control settings to the configuration view: input mode,
 * control mode, DMX universe, address and value mode, OSC and HTTP ports, and HTTP basic auth.
 * Getters read straight from the InputManager and setters write straight back to it; most setters
 * also flag the main view as modified, unless populate is running, which is tracked by
 * m_isPopulating. Setting InputMode raises change notifications for nearly every mode-dependent
 * property. During that refresh, m_isUpdatingInputMode makes the Universe setter ignore incoming
 * values. DMXChannels builds a per-stage channel table from the console's stages, and the
 * manager's status events refresh the error properties.
 */
using GalaSoft.MvvmLight;
using TalmeZa.Model;
using TalmeZa.Model.Input;
using TalmeZa.View;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeZa.ViewModel.Config
{
    /// <summary>
    /// ViewModel for remote control configuration.
    /// </summary>
    public class RemoteControlConfigViewModel : ViewModelBase
    {
        #region constructor
        /// <summary>
        /// Keeps references to the manager, console and main view, then subscribes to the manager's
        /// status events so the error bindings update whenever an event is raised or cleared.
        /// </summary>
        public RemoteControlConfigViewModel(InputManager manager, Model.Console console, IMainView mainView)
        {
            m_manager = manager;
            m_console = console;
            m_mainView = mainView;

            manager.Status.OnEvent += Input_Status_OnEvent;
            manager.Status.OnEventCleared += Input_Status_OnEventCleared;
        }

        /// <summary>
        /// Both status handlers raise the same two notifications and ignore the event argument,
        /// because the getters re-read the whole status each time.
        /// </summary>
        private void Input_Status_OnEventCleared(SubsystemStatus.Event e)
        {
            RaisePropertyChanged("IsInputOnError");
            RaisePropertyChanged("InputError");
        }

        private void Input_Status_OnEvent(SubsystemStatus.Event e)
        {
            RaisePropertyChanged("IsInputOnError");
            RaisePropertyChanged("InputError");
        }
        #endregion

        #region properties
        /// <summary>
        /// Tells wether the input device or network configuration is erroneous.
        /// </summary>
        public bool IsInputOnError
        {
            get { return m_manager.Status.HasErrors; }
        }
        /// <summary>
        /// Returns the latest input configuration error message.
        /// </summary>
        public string InputError
        {
            // Passes a single space to SubsystemStatus.ToString; how the messages are combined is
            // decided there.
            get { return m_manager.Status.ToString(" "); }
        }
        /// <summary>
        /// Tells wether the instruction box should be visible, depending on the current input mode.
        /// </summary>
        public bool IsInstructionVisible
        {
            // The instruction box shows only in mode none. The DMX, OSC and HTTP visibility
            // getters test !IsInstructionVisible, so in mode none they are all hidden.
            get { return m_manager.InputMode == InputManager.EInputMode.none; }
        }
        /// <summary>
        /// Input modes a user can select from
        /// </summary>
        public InputManager.EInputMode[] InputModes
        {
            get {
                // A new array is built on every read; the order here is the order the choices
                // appear in the selector.
                return new InputManager.EInputMode[] {
                    InputManager.EInputMode.none,
                    InputManager.EInputMode.ArtNet,
                    InputManager.EInputMode.sACN,
                    InputManager.EInputMode.DormerelDmxUsbPro,
                    InputManager.EInputMode.OSC,
                    InputManager.EInputMode.HTTP
                };
            }
        }
        /// <summary>
        /// Current input mode
        /// </summary>
        public InputManager.EInputMode InputMode
        {
            get { return m_manager.InputMode; }
            set {
                // While this flag is set, the Universe setter returns early. The flag therefore
                // stops a value arriving during the mode change from being converted with the new
                // mode's offset and stored.
                m_isUpdatingInputMode = true;
                try
                {
                    // The model is written first so that every getter raised below already sees
                    // the new mode.
                    m_manager.InputMode = value;

                    RaisePropertyChanged("IsInstructionVisible");

                    RaisePropertyChanged("IsDMXConfigVisible");

                    RaisePropertyChanged("IsOSCConfigVisible");

                    RaisePropertyChanged("IsHTTPConfigVisible");

                    // This list must name every property whose getter depends on the input mode; a
                    // mode-dependent property left out here keeps showing its old value in the
                    // view.
                    RaisePropertyChanged("IsArtnetConfigVisible");
                    RaisePropertyChanged("UniverseHexDisplay");
                    RaisePropertyChanged("MinUniverse");
                    RaisePropertyChanged("MaxUniverse");
                    RaisePropertyChanged("Universe");
                    RaisePropertyChanged("IsUniverseEnabled");
                    RaisePropertyChanged("Address");
                    RaisePropertyChanged("ValueMode");
                    RaisePropertyChanged("DMXChannels");
                    RaisePropertyChanged("OSCPort");
                    RaisePropertyChanged("HTTPPort");
                    RaisePropertyChanged("HTTPStaticContentUrl");
                    RaisePropertyChanged("IsHTTPAuthEnabled");
                    RaisePropertyChanged("HTTPUserName");
                    RaisePropertyChanged("HTTPPassword");

                    // Each read of these two properties builds a fresh list, so raising them makes
                    // the view rebuild its effect lists.
                    RaisePropertyChanged("Effects");
                    RaisePropertyChanged("EffectsPositionTransforms");

                    // During populate the model's own value is only being re-applied, which must
                    // not count as an unsaved change.
                    if (!m_isPopulating)
                        m_mainView.HasBeenModified = true;
                }
                finally
                {
                    // Cleared in finally so the Universe setter works again even if assigning the
                    // mode to the manager throws.
                    m_isUpdatingInputMode = false;
                }
            }
        }
        /// <summary>
        /// All control modes elm supports
        /// </summary>
        public InputManager.EControlMode[] ControlModes
        {
            get {
                return new InputManager.EControlMode[] {
                    InputManager.EControlMode.basic,
                    InputManager.EControlMode.extended
                };
            }
        }
        /// <summary>
        /// Current control mode
        /// </summary>
        public InputManager.EControlMode ControlMode
        {
            get { return m_manager.ControlMode; }
            set {
                // The control mode sets the channel layout: basic yields 8 channels per stage and
                // extended yields 15. That is why DMXChannels and the related visibility and mode
                // flags are raised.
                m_manager.ControlMode = value;
                if (!m_isPopulating)
                    m_mainView.HasBeenModified = true;

                RaisePropertyChanged("DMXChannels");
                RaisePropertyChanged("ControlMode");
                RaisePropertyChanged("IsOSCConfigVisible");
                RaisePropertyChanged("IsDMXConfigVisible");
                RaisePropertyChanged("IsExtendedMode");
            }
        }
        /// <summary>
        /// Whether the control mode is extended
        /// </summary>
        public bool IsExtendedMode
        {
            // Derived from ControlMode with no field of its own; it is refreshed by the explicit
            // notification in the ControlMode setter.
            get { return ControlMode == InputManager.EControlMode.extended; }
        }
        /// <summary>
        /// Tells wether the DMX configuration box should be visible, depending on the current input mode.
        /// </summary>
        public bool IsDMXConfigVisible
        {
            // True for ArtNet, sACN and DormerelDmxUsbPro, the only selectable modes that are
            // neither none, OSC nor HTTP.
            get { return !IsInstructionVisible && InputMode != InputManager.EInputMode.OSC && InputMode != InputManager.EInputMode.HTTP; }
        }
        /// <summary>
        /// Tells wether the OSC configuration box should be visible, depending on the current input mode.
        /// </summary>
        public bool IsOSCConfigVisible
        {
            get { return !IsInstructionVisible && InputMode == InputManager.EInputMode.OSC;}
        }
        /// <summary>
        /// Tells wether the HTTP configuration box should be visible, depending on the current input mode.
        /// </summary>
        public bool IsHTTPConfigVisible
        {
            get { return !IsInstructionVisible && InputMode == InputManager.EInputMode.HTTP; }
        }
        /// <summary>
        /// Tells wether the artnet configuration box should be visible, depending on the current input mode.
        /// </summary>
        public bool IsArtnetConfigVisible
        {
            // Reads the manager directly rather than testing IsInstructionVisible; the result is
            // the same, since ArtNet is never mode none.
            get { return m_manager.InputMode == InputManager.EInputMode.ArtNet; }
        }
        /// <summary>
        /// Tells wether univsere should be displayed as hex or decimal
        /// </summary>
        public bool UniverseHexDisplay
        {
            // Hexadecimal display needs both conditions: the mode is ArtNet and the main view's
            // hexadecimal preference is on. For sACN it is always decimal.
            get { return IsArtnetConfigVisible && m_mainView.DisplayArtnetHexadecimal; }
        }
        /// <summary>
        /// Universe of current input mode.
        /// </summary>
        public int Universe
        {
            get {
                // The stored DMXUniverse is zero-based. For sACN the displayed value is one
                // higher: stored 0 shows as 1, while in ArtNet stored 0 shows as 0.
                int val = m_manager.DMXUniverse;
                if (m_manager.InputMode == InputManager.EInputMode.sACN)
                    ++val;      // sACN starts at 1 but elm DMXUniverse value starts at 0
                return val;
            }
            set {
                // Ignored while the input mode is being changed.
                if (m_isUpdatingInputMode)
                    return;

                // sACN starts at 1 but elm DMXUniverse value starts at 0
                //
                if (m_manager.InputMode == InputManager.EInputMode.sACN)
                    --value;

                // For example, entering sACN universe 5 stores 4, and entering 1 stores 0; in
                // ArtNet, entering 5 stores 5.
                m_manager.DMXUniverse = value;

                RaisePropertyChanged("DMXChannels");
                if (!m_isPopulating)
                    m_mainView.HasBeenModified = true;
            }
        }
        /// <summary>
        /// Whether the universe can be configured or not.
        /// </summary>
        public bool IsUniverseEnabled
        {
            // The USB interface mode offers no universe choice. OSC and HTTP report enabled here,
            // but their DMX box is hidden anyway.
            get { return InputMode != InputManager.EInputMode.DormerelDmxUsbPro; }
        }
        /// <summary>
        /// Min universe based on the currently set mode.
        /// </summary>
        public int MinUniverse
        {
            get {
                // The sACN minimum of 1 matches the +1 display offset in Universe, so it
                // corresponds to stored universe 0.
                switch (m_manager.InputMode)
                {
                    case InputManager.EInputMode.ArtNet:
                        return 0;
                    case InputManager.EInputMode.sACN:
                        return 1;
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Max universe based on the currently set mode.
        /// </summary>
        public int MaxUniverse
        {
            // Bounds are in displayed terms: the sACN maximum of 65000 means a stored value of at
            // most 64999. Modes without a universe get 0, which collapses the range to 0..0.
            get {
                switch (m_manager.InputMode)
                {
                    case InputManager.EInputMode.ArtNet:
                        return 511;
                    case InputManager.EInputMode.sACN:
                        return 65000;
                    default:
                        return 0;
                }
            }
        }
        /// <summary>
        /// Start address of the DMX channels
        /// </summary>
        public int Address
        {
            // Shown one-based, stored zero-based: stored 0 shows as 1, and entering 10 stores 9.
            // DMXChannels numbers its rows from the same +1 value.
            get { return m_manager.DMXAddress + 1; }
            set {
                m_manager.DMXAddress = value - 1;
                RaisePropertyChanged("DMXChannels");
                if (!m_isPopulating)
                    m_mainView.HasBeenModified = true;
            }
        }
        /// <summary>
        /// The OSC port elm should listen on.
        /// </summary>
        public int OSCPort
        {
            get { return m_manager.OSCPort; }
            set {
                // Passes the value straight to the manager.
                m_manager.OSCPort = value;
            }
        }

        /// <summary>
        /// The HTTP port elm should listen on.
        /// </summary>
        public int HTTPPort
        {
            get { return m_manager.HTTPPort; }
            set
            {
                // The static content URL embeds the port, so it is raised whenever the port
                // changes.
                m_manager.HTTPPort = value;
                RaisePropertyChanged("HTTPStaticContentUrl");
            }
        }

        /// <summary>
        /// The URL to access the built-in static webpage for http configuration.
        /// </summary>
        public string HTTPStaticContentUrl
        {
            get {
                return m_manager.HttpInputManager != null ?
                    "http://" + System.Environment.MachineName +
                    (HTTPPort != 80 ? ":" + HTTPPort : "") +
                    "/elm/" + m_manager.HttpInputManager.PublicStaticContentDir + "/" : "";
            }
        }

        /// <summary>
        /// True if HTTP basic auth is enabled.
        /// </summary>
        public bool IsHTTPAuthEnabled
        {
            // Falls back to false when there is no HttpInputManager. The setter dereferences it
            // directly, so writing requires it to exist.
            get { return m_manager.HttpInputManager?.IsBasicAuthEnabled ?? false; }
            set
            {
                m_manager.HttpInputManager.IsBasicAuthEnabled = value;
                // The user name and password are raised along with the flag so their bound fields
                // re-read the model.
                RaisePropertyChanged("IsHTTPAuthEnabled");
                RaisePropertyChanged("HTTPUserName");
                RaisePropertyChanged("HTTPPassword");

                // Flags the change without the m_isPopulating check; populate never assigns this
                // property.
                m_mainView.HasBeenModified = true;
            }
        }

        /// <summary>
        /// The HTTP basic auth username.
        /// </summary>
        public string HTTPUserName
        {
            // Falls back to an empty string without an HttpInputManager. The setter, like the
            // password setter, requires the manager to exist.
            get { return m_manager.HttpInputManager?.BasicAuthUserName ?? ""; }
            set
            {
                m_manager.HttpInputManager.BasicAuthUserName = value;
                m_mainView.HasBeenModified = true;
            }
        }

        /// <summary>
        /// The HTTP basic auth password.
        /// </summary>
        public string HTTPPassword
        {
            get { return m_manager.HttpInputManager?.BasicAuthPassword ?? ""; }
            set
            {
                // Stored in the HTTP input manager exactly as typed.
                m_manager.HttpInputManager.BasicAuthPassword = value;
                m_mainView.HasBeenModified = true;
            }
        }

        /// <summary>
        /// The different possible value modes of DMX channesl.
        /// Based on raw 0-255 or percentage.
        /// </summary>
        public InputManager.EDMXValueMode[] ValueModes
        {
            get {
                return new InputManager.EDMXValueMode[] {
                    InputManager.EDMXValueMode.raw,
                    InputManager.EDMXValueMode.percent
                };
            }
        }
        /// <summary>
        /// The currently selected DMX value mode.
        /// </summary>
        public InputManager.EDMXValueMode ValueMode
        {
            get { return m_manager.DMXValueMode; }
            set {
                // The value mode selects which text each channel row shows, raw or percent, so the
                // channel table is rebuilt.
                m_manager.DMXValueMode = value;
                RaisePropertyChanged("DMXChannels");
                if (!m_isPopulating)
                    m_mainView.HasBeenModified = true;
            }
        }
        #endregion

        #region public functions
        /// <summary>
        /// Populates the different properties of the view-model based on the underlying model.
        /// </summary>
        public void populate()
        {
            // Assigning the model's current values back through the setters raises every dependent
            // notification. With the flag set, this does not mark the configuration as modified.
            m_isPopulating = true;
            InputMode = m_manager.InputMode;
            ControlMode = m_manager.ControlMode;

            // The InputMode setter never raises a notification for InputMode itself, so it is
            // raised here explicitly.
            RaisePropertyChanged("InputMode"); // ensure that gui "atches" - doesn't seem to be working without this
            m_isPopulating = false;
        }
        #endregion

        #region private function
        /// <summary>
        /// One row of the channel table. Every field is a string, so blank separator rows and the
        /// text "Invalid" fit in the same columns.
        /// </summary>
        public class DMXChannelViewModel : ViewModelBase
        {
            public string Address { get; set; }
            public string Value { get; set; }
            public string Description { get; set; }
        }
        /// <summary>
        /// Index and name pair for the effect lists, both as strings.
        /// </summary>
        public class EffectViewModel
        {
            public string Index { get; set; }
            public string Name { get; set; }
        }
        public List<RemoteControlConfigViewModel.EffectViewModel> Effects
        {
            get
            {
                // An empty list is returned when the console has no stages.
                List<EffectViewModel> lst = new List<EffectViewModel>();
                if (m_console.Stages.Count > 0)
                {
                    // hack: assuming mix effects are the same on every stage
                    //
                    int index = 0;
                    // Only the first stage's MixEffects are listed. Each index is the item's
                    // position in that sequence, counted from 0.
                    foreach (var e in m_console.Stages.First().MixEffects)
                    {
                        lst.Add(new EffectViewModel() { Index = index.ToString(), Name = e.ToString() });
                        ++index;
                    }
                }
                return lst;
            }
        }
        public List<RemoteControlConfigViewModel.EffectViewModel> EffectsPositionTransforms
        {
            get
            {
                List<EffectViewModel> lst = new List<EffectViewModel>();
                if(m_console.Stages.Count > 0)
                {
                    // Casts 0 to 7 to ETransform, giving eight rows. In C#, ToString on a value
                    // with no named enum member returns the number as text.
                    for(int i = 0; i < 8; ++i)
                    {
                        lst.Add(new EffectViewModel() { Index = i.ToString(), Name = ((Model.Media.PositionTransformer.ETransform)i).ToString() });
                    }
                }
                return lst;
            }
        }
        public List<DMXChannelViewModel> DMXChannels
        {
            get
            {
                List<DMXChannelViewModel> channels = new List<DMXChannelViewModel>();

                // Iterates over a copy of the console's stage collection.
                List<Model.Stage> stages = new List<Model.Stage>(m_console.Stages);

                // Starts from the one-based start address and keeps counting across stages. In
                // basic mode with stored address 0 and two stages, the first stage gets 001 to 008
                // and the second 009 to 016; in extended mode they get 001 to 015 and 016 to 030.
                int addr = m_manager.DMXAddress + 1;
                foreach(Model.Stage stage in stages)
                {
                    string stageStr = stage.Name;

                    if (m_manager.ControlMode == InputManager.EControlMode.basic)
                        populateChannelsForBasicMode(channels, ref addr, stageStr);
                    else
                        populateChannelsForExtendedMode(channels, ref addr, stageStr);

                    // A blank row separates stages. It is added directly rather than through
                    // createChannelViewModel, so it takes no address.
                    channels.Add(new DMXChannelViewModel() { Address = "", Value = "", Description = "" });
                }

                // The table is empty only when there are no stages, because each stage adds at
                // least its separator row. In that case a single explanatory row is shown instead.
                if(channels.Count == 0)
                {
                    channels.Add(new DMXChannelViewModel() { Address = "", Value = "", Description = "No stages created. First create a stage to enable remote control." });
                }

                return channels;
            }
        }
        /// <summary>
        /// The order of these calls fixes which function sits at which address offset: mode first,
        /// then media index, intensity, red, green, blue, speed and transition. Each call advances
        /// address by one.
        /// </summary>
        private void populateChannelsForBasicMode(List<DMXChannelViewModel> channels, ref int address, string stageStr)
        {
            channels.Add(createChannelViewModel("0: deactivated, 1-254: reserved, 255: activated",
                "0%: deactivated, 1%-99%: reserved, 100%: activated",
                stageStr + " remote control mode. Activate the remote control.", ref address));
            channels.Add(createChannelViewModel("0: no function, 1-99: media index",
                "0%: no function, 1%: 1st media, 2%: 2nd...",
                stageStr + " media index. Select a media to play.", ref address));
            channels.Add(createChannelViewModel("0-255", "0%-100%", 
                stageStr + " media intensity level. 0 deactivates the stage (transparent).", ref address));
            channels.Add(createChannelViewModel("0-255", "0%-100%", stageStr + " red color filter.", ref address));
            channels.Add(createChannelViewModel("0-255", "0%-100%", stageStr + " green color filter.", ref address));
            channels.Add(createChannelViewModel("0-255", "0%-100%", stageStr + " blue color filter.", ref address));
            channels.Add(createChannelViewModel("0: paused, 25: 1x, 255: 10x", "0%: paused, 10%: 1x, 100%: 10x",
                stageStr + " media playback speed.", ref address));
            channels.Add(createChannelViewModel("0: instant, 12: 1s, 255: 20s", "0%: instant, 5%: 1s, 100%: 20s",
                stageStr + " transition duration.", ref address));
        }
        /// <summary>
        /// Emits 15 channels. The two 16-bit values, intensity and mixing position, each take an
        /// MSB row and then an LSB row; the LSB row has blank value text but still uses an address.
        /// </summary>
        private void populateChannelsForExtendedMode(List<DMXChannelViewModel> channels, ref int address, string stageStr)
        {
            // change the GUI descriptions (read from GUI / displayed to GUI user)
            // when you change anything here 
            // also take a look at InputManager.cs
            //
            channels.Add(createChannelViewModel("0: deactivated, 1-254: reserved, 255: activated",
                "0%: deactivated, 1%-99%: reserved, 100%: activated",
                stageStr + " remote control mode. Activate the remote control.", ref address));
            channels.Add(createChannelViewModel("0-65535", "0%-100%",
                stageStr + " media intensity level (MSB). 0 deactivates the stage (transparent).", ref address));
            channels.Add(createChannelViewModel("", "", stageStr + " media intensity level (LSB).", ref address));
            channels.Add(createChannelViewModel("0-255", "0%-100%", stageStr + " red color filter.", ref address));
            channels.Add(createChannelViewModel("0-255", "0%-100%", stageStr + " green color filter.", ref address));
            channels.Add(createChannelViewModel("0-255", "0%-100%", stageStr + " blue color filter.", ref address));
            channels.Add(createChannelViewModel("0: paused, 25: 1x, 255: 10x", "0%: paused, 10%: 1x, 100%: 10x",
                stageStr + " media A playback speed.", ref address));
            channels.Add(createChannelViewModel("0: paused, 25: 1x, 255: 10x", "0%: paused, 10%: 1x, 100%: 10x",
                stageStr + " media B playback speed.", ref address));
            channels.Add(createChannelViewModel("0: empty, 1-99: media A index", "0%: empty, 1%: 1st media, 2%: 2nd...",
                stageStr + " media A index. Select a media to play on side A.", ref address));
            channels.Add(createChannelViewModel("0: empty, 1-99: media B index", "0%: empty, 1%: 1st media, 2%: 2nd...",
                stageStr + " media B index. Select a media to play on side B.", ref address));
            channels.Add(createChannelViewModel("0-65535, 0: media A full, 65535: media B full",
                "0%-100%, 0%: media A full, 100%: media B full",
                stageStr + " media mixing position (MSB).", ref address));
            channels.Add(createChannelViewModel("", "", stageStr + " media mixing position (LSB).", ref address));
            channels.Add(createChannelViewModel("0: no effect, 1-7: effects, 7-255: no function",
                "0%: no effect, 1%-7%: effects, 8%-100%: no function",
                stageStr + " media mixing position modifier. Map the mixing position to different functions.", ref address));
            channels.Add(createChannelViewModel("0: no effect, 1-43: effects, 44-255: no function",
                "0%: no effect, 1%-43%: effects, 44%-100%: no function",
                stageStr + " media mixing effect. Various effects like slide, rotate, scale, etc.", ref address));
            // The trailing reserved channel still uses an address, so the next stage starts after
            // it.
            channels.Add(createChannelViewModel("","","Reserved (unused)", ref address));
        }
        private DMXChannelViewModel createChannelViewModel(string rawModeValue, string percentModeValue, string description, ref int address)
        {
            // The address is formatted before the increment below, so each row shows the address
            // it occupies.
            DMXChannelViewModel channel = new DMXChannelViewModel() { Address = formatAddress(address) };
            // Chooses the raw or percent text according to the manager's current value mode, which
            // is read afresh on every call.
            channel.Value = (m_manager.DMXValueMode == InputManager.EDMXValueMode.raw) ? rawModeValue : percentModeValue;
            channel.Description = description;

            // The increment goes through ref, so the caller's counter carries on to the next
            // channel and the next stage.
            ++address;

            return channel;
        }
        private string formatAddress(int address)
        {
            // Pads to three digits, so 7 becomes "007" and 512 stays "512". Anything above 512,
            // the number of channels in a DMX universe, shows as "Invalid"; 513 is the first such
            // address.
            return (address <= 512) ? address.ToString("000") : "Invalid";
        }
        #endregion

        #region private members
        /// <summary>
        /// Set only by the InputMode setter while it writes the mode and raises notifications; the
        /// Universe setter returns early while it is true.
        /// </summary>
        private bool m_isUpdatingInputMode;
        /// <summary>
        /// Set only inside populate. It stops the setters from flagging the main view as modified
        /// when they re-apply model values.
        /// </summary>
        private bool m_isPopulating;
        private IMainView m_mainView;
        private Model.Console m_console;
        private Model.Input.InputManager m_manager;
        #endregion
    }
}
