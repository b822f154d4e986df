/*
 * Turns remote-control input (DMX over Art-Net, sACN or a USB Pro interface, plus OSC, HTTP and
 * OS2L) into changes on console stages and sequence performers, and persists these settings to
 * XML. One DMX source at a time feeds the shared DMXUniversesBuffer. The network servers are owned
 * by the console's OutputManager, and this class registers itself as their input consumer. Each
 * call to evaluate() reads that buffer, packs the controlled stages and then the performers into
 * consecutive channel blocks, and hands OSC and HTTP evaluation to their sub-managers. The DMX,
 * OSC and HTTP mode setters set m_isInputModeNewlySelected, so the next evaluate() first releases
 * every stage from remote control.
 */
using ELM.Model.ACN;
using ELM.Model.Artnet;
using ELM.Model.Input.Http;
using ELM.Model.Media;
using ELM.Model.OS2L;
using ELM.Model.Sequences;
using ELM.Model.Voxel;
using ELM.View;
using System.Diagnostics;
using System.Xml;

namespace ELM.Model.Input
{
    public class InputManager
    {
        #region Binding
        /// <summary>
        /// Created with the instance. The constructor fills it with one entry per media slot and
        /// refreshes that entry whenever the slot's source changes.
        /// </summary>
        public ELM.Model.Binding.BindingRegistry BindingRegistry { get; } = new ELM.Model.Binding.BindingRegistry();
        #endregion

        public enum EDMXControlMode {
            basic,
            extended
        };
        public enum EDMXValueMode {
            raw,
            percent
        };

        public enum EInputMode
        {
            none,
            ArtNet,
            sACN,
            DormerelUsbPro
        }

        public enum EOldInputMode
        {
            none,
            ArtNet,
            sACN,
            DormerelDmxUsbPro,
            OSC,
            HTTP,
        }

        // events
        public event System.EventHandler ConfigChanged;
        public IMainView MainView { get; set; }

        // Artnet server
        public ArtnetServer ArtnetServer
        {
            // Read through the console's OutputManager on every access, so it follows server swaps
            // that ArtnetManager_InputServerChanged also reacts to.
            get { return m_console.OutputManager.ArtnetInputServer; }
        }

        // ACN server
        public ACNServer ACNServer
        {
            get { return m_console.OutputManager.ACNInputServer; }
        }



        // access

        private int m_httpPort = 80;
        /// <summary>
        /// Fallback OSC port, returned by OSCPort and OSCFeedbackPort while no OSCInputManager
        /// exists.
        /// </summary>
        private int m_oscPort = 9001;

        /// <summary>
        /// Writes only the settings of inputs that are switched on. Disabled inputs leave no
        /// attributes, and load() reads missing attributes as disabled or as defaults.
        /// </summary>
        public void save(XmlNode node)
        {
            // For Artnet or ACN Input

            if (DMXInputMode != EInputMode.none)
            {
                XmlHelpers.setAttribute(node, strings.IDS_DMXInputMode, DMXInputMode.ToString());
                XmlHelpers.setAttribute(node, strings.IDS_DMXAddress, DMXAddress);
                XmlHelpers.setAttribute(node, strings.IDS_DMXValueMode, DMXValueMode.ToString());
                XmlHelpers.setAttribute(node, strings.IDS_DMXControlMode, DMXControlMode.ToString());
                XmlHelpers.setAttribute(node, strings.IDS_DMXIsUsingAllStages, DMXIsUsingAllStages);
                if (!DMXIsUsingAllStages)
                {
                    // Selected stages are stored by ID only. On load, resolveStage maps each ID
                    // back to a regular stage or to a voxel stage's authoring stage.
                    var fixtureNode = XmlHelpers.createChild(node, strings.IDS_DMXSelectedStages);
                    foreach (var fixture in DMXSelectedStages)
                    {
                        var item = XmlHelpers.createChild(fixtureNode, strings.IDS_DMXSelectedStage);
                        XmlHelpers.setAttribute(item, strings.IDS_Id, fixture.ID);
                    }
                }

                // Backward compatible: if an ArtnetInputUniverseOffset or ACNInputInputUniverseOffset exists, we'll write it
                int universeOffset = 0;
                // The universe offset is read from the server for the current mode. Dormerel mode
                // writes 0.
                if (m_dmxInputMode == EInputMode.ArtNet)
                {
                    // The offset lives on the server of the active protocol, so it is read from
                    // there rather than from a field of this class.
                    universeOffset = ArtnetServer.InputUniverseOffset;
                }
                else if (m_dmxInputMode == EInputMode.sACN)
                {
                    universeOffset = ACNServer.InputUniverseOffset;
                }
                XmlHelpers.setAttribute(node, strings.IDS_DMXInputUniverseOffset, universeOffset);
                XmlHelpers.setAttribute(node, strings.IDS_MediaUniverseOffset, MediaUniverseOffset);
            }

            // For CITP
            if (CITPServer.IsEnabled)
            {
                // Written only when CITP is on. load() reads a missing attribute as false.
                XmlHelpers.setAttribute(node, strings.IDS_CITPInputEnabled, CITPServer.IsEnabled);
            }

            // For OSC Input
            if (IsOSCInputEnabled)
            {
                XmlHelpers.setAttribute(node, strings.IDS_OSCInputEnabled, true);
                XmlHelpers.setAttribute(node, strings.IDS_OSCPort, OSCPort);
                XmlHelpers.setAttribute(node, strings.IDS_OSCSendFeedback, OSCSendFeedback);
                XmlHelpers.setAttribute(node, strings.IDS_OSCFeedbackPort, OSCFeedbackPort);
            }

            // For HTTP Input
            if (IsHTTPInputEnabled)
            {
                XmlHelpers.setAttribute(node, strings.IDS_HTTPInputEnabled, true);
                XmlHelpers.setAttribute(node, strings.IDS_HTTPPort, HTTPPort);
                // The user name and password are written only when basic auth is on, so a config
                // saved with auth off keeps no credentials.
                XmlHelpers.setAttribute(node, strings.IDS_HTTPInputIsBasicAuthEnabled, m_httpInputManager.IsBasicAuthEnabled);
                XmlHelpers.setAttribute(node, strings.IDS_HTTPInputReleaseRemoteControlAfterInactivity, m_httpInputManager.ReleaseRemoteControlAfterInactivity);
                if (m_httpInputManager.IsBasicAuthEnabled)
                {
                    XmlHelpers.setAttribute(node, strings.IDS_HTTPInputUserName, m_httpInputManager.BasicAuthUserName);
                    XmlHelpers.setAttribute(node, strings.IDS_HTTPInputPassword, m_httpInputManager.BasicAuthPassword);
                }
            }

            // For OS2L Input
            if (IsOS2LInputEnabled)
            {
                XmlHelpers.setAttribute(node, strings.IDS_OS2LInputEnabled, true);
                XmlHelpers.setAttribute(node, strings.IDS_OS2LPort, OS2LManager.Port);
            }
        }

        /// <summary>
        /// The order of steps matters. Ports are read first so that enabling HTTP or OSC below
        /// builds managers on the stored ports. DMXInputMode is set before DMXUniverse because that
        /// setter writes to the server of the current mode. Every enable step goes through the
        /// entitlement-checking setters, so an unlicensed config loads with those inputs off.
        /// </summary>
        public void load(XmlNode node)
        {
            m_httpPort = XmlHelpers.getOptionalAttributeAsInt(node, strings.IDS_HTTPPort, HTTPPort);
            // While no OSC manager exists, the current OSCPort is m_oscPort, so an absent
            // attribute keeps the existing value.
            m_oscPort = XmlHelpers.getOptionalAttributeAsInt(node, strings.IDS_OSCPort, OSCPort);
            // This maps old XML settings where only 1 Input type could be used at once to the new settings, where 2 input types 
            // can be used simultaneously (1 for DMX input, one for OSC and HTTP input).
            EOldInputMode oldMode = XmlHelpers.getOptionalAttributeAsEnum<EOldInputMode>(node, strings.IDS_DMXInputMode, EOldInputMode.none);
            // The same attribute is read twice, once as the old enum and once as the new one. The
            // old-only values are then mapped onto the new DMX modes, and an old OSC or HTTP value
            // turns on those inputs further down.
            DMXInputMode = XmlHelpers.getOptionalAttributeAsEnum<EInputMode>(node, strings.IDS_DMXInputMode, EInputMode.none);
            if (oldMode != EOldInputMode.none)
            {
                if (oldMode == EOldInputMode.ArtNet)
                {
                    DMXInputMode = EInputMode.ArtNet;
                }
                if (oldMode == EOldInputMode.sACN)
                {
                    DMXInputMode = EInputMode.sACN;
                }
                if (oldMode == EOldInputMode.DormerelDmxUsbPro)
                {
                    DMXInputMode = EInputMode.DormerelUsbPro;
                }
                // Used to be OSC and HTTP but now related to independent simultaneous stuff below
            }

            // Only Artnet or ACN
            if (DMXInputMode != EInputMode.none)
            {
                // The address is mandatory whenever a DMX mode was stored, because save() always
                // writes it in that case.
                this.DMXAddress = XmlHelpers.getMandatoryAttributeAsInt(node, strings.IDS_DMXAddress);
                DMXValueMode = XmlHelpers.getOptionalAttributeAsEnum<EDMXValueMode>(node, strings.IDS_DMXValueMode, m_dmxValueMode);
                DMXControlMode = XmlHelpers.getOptionalAttributeAsEnum<EDMXControlMode>(node, strings.IDS_DMXControlMode, EDMXControlMode.basic);

                // A value of -1 means the attribute is absent, and the active server's current
                // universe offset is then left unchanged.
                int nbu = XmlHelpers.getOptionalAttributeAsInt(node, strings.IDS_DMXInputUniverseCount, -1);
                if (nbu != -1)
                {
                    // This setting migth be overriden below if the version is backward
                    // compatible
                    DMXUniverse = nbu;
                }

                MediaUniverseOffset = XmlHelpers.getOptionalAttributeAsInt(node, strings.IDS_MediaUniverseOffset, 0);
                DMXIsUsingAllStages = XmlHelpers.getOptionalAttributeAsBool(node, strings.IDS_DMXIsUsingAllStages, true);
                if (!DMXIsUsingAllStages)
                {
                    // IDs that no longer resolve are skipped, so a deleted stage drops out of the
                    // selection instead of failing the load.
                    var fixtures = new List<Stage>();
                    foreach (XmlNode child in XmlHelpers.getMandatoryChild(node, strings.IDS_DMXSelectedStages).ChildNodes)
                    {
                        if (((XmlNode)child).Name == strings.IDS_DMXSelectedStage)
                        {
                            var id = XmlHelpers.getMandatoryAttributeAsString(child, strings.IDS_Id);
                            var fixture = resolveStage(id);
                            if (fixture != null)
                            {
                                fixtures.Add(fixture);
                            }
                        }
                    }
                    DMXSelectedStages = fixtures;
                }
            }

            // For CITP
            CITPServer.IsEnabled = XmlHelpers.getOptionalAttributeAsBool(node, strings.IDS_CITPInputEnabled, false);

            // For HTTP Input
            if (XmlHelpers.getOptionalAttributeAsBool(node, strings.IDS_HTTPInputEnabled, false) || oldMode == EOldInputMode.HTTP)
            {
                IsHTTPInputEnabled = true;
                // The manager is null when enabling was refused for lack of entitlement or threw
                // on start, and then the auth settings are not applied.
                if (m_httpInputManager != null)
                {
                    m_httpInputManager.IsBasicAuthEnabled = XmlHelpers.getOptionalAttributeAsBool(node, strings.IDS_HTTPInputIsBasicAuthEnabled, false);
                    m_httpInputManager.BasicAuthUserName = XmlHelpers.getOptionalAttributeAsString(node, strings.IDS_HTTPInputUserName, m_httpInputManager.BasicAuthUserName);
                    m_httpInputManager.BasicAuthPassword = XmlHelpers.getOptionalAttributeAsString(node, strings.IDS_HTTPInputPassword, m_httpInputManager.BasicAuthPassword);
                    m_httpInputManager.ReleaseRemoteControlAfterInactivity = XmlHelpers.getOptionalAttributeAsBool(node, strings.IDS_HTTPInputReleaseRemoteControlAfterInactivity, false);
                }
            }
            else
            {
                IsHTTPInputEnabled = false;
            }

            // For OSC Input
            if (XmlHelpers.getOptionalAttributeAsBool(node, strings.IDS_OSCInputEnabled, false) || oldMode == EOldInputMode.OSC)
            {
                IsOSCInputEnabled = true;
                // When the attribute is absent, the feedback port defaults to the OSC listening
                // port. The setter only takes effect if the enable above created a manager.
                OSCFeedbackPort = XmlHelpers.getOptionalAttributeAsInt(node, strings.IDS_OSCFeedbackPort, m_oscPort);
                OSCSendFeedback = XmlHelpers.getOptionalAttributeAsBool(node, strings.IDS_OSCSendFeedback, false);
            }
            else
            {
                IsOSCInputEnabled = false;
            }

            // For OS2L Input
            if (XmlHelpers.getOptionalAttributeAsBool(node, strings.IDS_OS2LInputEnabled, false))
            {
                // OS2L is only ever started here. If the attribute is false or absent, an OS2L
                // manager that is already running is left as it is.
                OS2LManager.Port = XmlHelpers.getOptionalAttributeAsInt(node, strings.IDS_OS2LPort, OS2LManager.Port);
                if (!OS2LManager.IsStarted)
                {
                    // A null entitlement delegate yields null, which is not true, so OS2L is not
                    // started.
                    if (IsRemoteControlEntitled?.Invoke() == true)
                    {
                        OS2LManager.start();
                    }
                }
            }

            // Raised once, after all settings are applied, rather than by each individual setter.
            ConfigChanged?.Invoke(this, EventArgs.Empty);
        }


        // status

        SubsystemStatus m_status = new SubsystemStatus();

        /// <summary>
        /// Parent status node. The USB, OSC, HTTP and OS2L managers and the active Art-Net or sACN
        /// server attach their own status here, so their errors surface through this object.
        /// </summary>
        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        // access

        DormerelUsbProInput m_usbInput = new DormerelUsbProInput();

        // events

        public event System.EventHandler<IReadOnlyList<Stage>>? DMXRemotelyControlledStagesChanged;
        /// <summary>
        /// The effective DMX target list: every remote-controllable stage in console order when
        /// DMXIsUsingAllStages is true, otherwise the explicit selection. Its order decides which
        /// channel block each stage reads in evaluate().
        /// </summary>
        public IReadOnlyList<Stage> DMXRemotelyControlledStages
        {
            get
            {
                return DMXIsUsingAllStages ? m_console.remoteControllableStages() : DMXSelectedStages;
            }
        }
        public IReadOnlyList<Stage> RemoteControllableStages
        {
            get { return m_console.remoteControllableStages(); }
        }

        bool m_dmxIsUsingAllStages = true;
        /// <summary>
        /// Switching to all stages empties the selection through the field, so the selected stages
        /// are not released here. Their remote-control state is reset by evaluate() or by the
        /// setters.
        /// </summary>
        public bool DMXIsUsingAllStages
        {
            get { return m_dmxIsUsingAllStages; }
            set
            {
                if (m_dmxIsUsingAllStages == value)
                {
                    return;
                }
                m_dmxIsUsingAllStages = value;
                if (m_dmxIsUsingAllStages)
                {
                    m_dmxSelectedStages = Array.Empty<Stage>();
                }
                DMXRemotelyControlledStagesChanged?.Invoke(this, DMXRemotelyControlledStages);
            }
        }

        IReadOnlyList<Stage> m_dmxSelectedStages = Array.Empty<Stage>();
        /// <summary>
        /// Before the new list is stored, each stage of the old list has its DMX-priority remote
        /// control cleared. A non-empty list also turns off all-stages mode. An empty list leaves
        /// that flag as it was, so the effective list then falls back to all stages only if the
        /// flag was already true.
        /// </summary>
        public IReadOnlyList<Stage> DMXSelectedStages
        {
            get { return m_dmxSelectedStages; }
            set
            {
                foreach (var fixture in m_dmxSelectedStages)
                {
                    fixture.setIsRemotelyControlled(false, Stage.REMOTE_PRIORITY_DMX);
                }
                m_dmxSelectedStages = value;
                if (m_dmxSelectedStages.Any())
                {
                    m_dmxIsUsingAllStages = false;
                }
                DMXRemotelyControlledStagesChanged?.Invoke(this, DMXRemotelyControlledStages);
            }
        }

        /// <summary>
        /// Looks in the console's regular stages first, then in each voxel stage's authoring stage.
        /// It returns null when neither matches the ID.
        /// </summary>
        private Stage? resolveStage(string id)
        {
            var fixture = m_console.Stages.FirstOrDefault(h => h.ID == id);
            if (fixture != null)
            {
                return fixture;
            }
            foreach (var v in m_console.VoxelStages)
            {
                var authoring = v?.AuthoringStage;
                if (authoring != null && authoring.ID == id)
                {
                    return authoring;
                }
            }
            return null;
        }

        /// <summary>
        /// A moved selected stage makes the selection rebuild itself in the console's
        /// remote-controllable order. Example: selection [C, A] with console order A, B, C becomes
        /// [A, C]. Selected stages that are not remote-controllable are dropped by this filter.
        /// </summary>
        private void M_console_StageMoved(object sender, Stage stage)
        {
            if (DMXSelectedStages.Contains(stage))
            {
                var fl = m_console.remoteControllableStages().Where(a => DMXSelectedStages.Contains(a)).ToList();
                DMXSelectedStages = fl;
            }
            else
            if (DMXInputMode != EInputMode.none)
            {
                DMXRemotelyControlledStagesChanged?.Invoke(this, DMXRemotelyControlledStages);
            }
        }

        /// <summary>
        /// The replacement keeps the old stage's slot, and so its DMX channel block. Example: [A,
        /// B, C] with B replaced by X gives [A, X, C].
        /// </summary>
        private void M_console_StageBeingReplaced(Stage a, Stage b)
        {
            if (DMXSelectedStages.Contains(a))
            {
                var fl = DMXSelectedStages.ToList();
                var ind = fl.IndexOf(a);
                fl.Remove(a);
                fl.Insert(ind, b);
                DMXSelectedStages = fl;
            }
        }

        /// <summary>
        /// Goes through the DMXSelectedStages setter, so the remaining stages keep their order and
        /// the change event fires. Otherwise the event still fires while DMX is active, because in
        /// all-stages mode the effective list has changed.
        /// </summary>
        private void M_console_StageDeleted(Stage stage)
        {
            if (DMXSelectedStages.Contains(stage))
            {
                var fl = DMXSelectedStages.ToList();
                fl.Remove(stage);
                DMXSelectedStages = fl;
            }
            else
            if (DMXInputMode != EInputMode.none)
            {
                DMXRemotelyControlledStagesChanged?.Invoke(this, DMXRemotelyControlledStages);
            }
        }

        /// <summary>
        /// The only effect is notifying listeners while a DMX mode is active, because the
        /// all-stages list may now include the new authoring stage.
        /// </summary>
        private void M_console_VoxelStageAdded(object sender, VoxelStage a)
        {
            if (DMXInputMode != EInputMode.none)
            {
                DMXRemotelyControlledStagesChanged?.Invoke(this, DMXRemotelyControlledStages);
            }
        }

        /// <summary>
        /// A selected entry is matched by ID equality with the deleted voxel stage itself, not by
        /// object identity.
        /// </summary>
        private void M_console_VoxelStageDeleted(object sender, VoxelStage a)
        {
            var gonner = m_dmxSelectedStages.FirstOrDefault(b => b.ID == a.ID);
            if (gonner != null)
            {
                var fl = m_dmxSelectedStages.ToList();
                fl.Remove(gonner);
                DMXSelectedStages = fl;
            }
            else
            if (DMXInputMode != EInputMode.none)
            {
                DMXRemotelyControlledStagesChanged?.Invoke(this, DMXRemotelyControlledStages);
            }
        }
        /// <summary>
        /// With all stages in use, a new stage shifts the channel blocks of the stages after it, so
        /// listeners are told while DMX is active.
        /// </summary>
        private void M_console_StageAdded(Stage Stage, int index)
        {
            if (DMXInputMode != EInputMode.none)
            {
                DMXRemotelyControlledStagesChanged?.Invoke(this, DMXRemotelyControlledStages);
            }
        }

        public event System.EventHandler<EDMXControlMode>? DMXControlModeChange;
        /// <summary>
        /// Changing the mode changes DMXChannelsPerStage from 8 to 15, which moves the channel
        /// block of every stage after the first.
        /// </summary>
        public EDMXControlMode DMXControlMode
        {
            get { return m_dmxControlMode; }
            set
            {
                if (m_dmxControlMode != value)
                {
                    m_dmxControlMode = value;
                    DMXControlModeChange?.Invoke(this, m_dmxControlMode);
                }
            }
        }
        public event System.EventHandler<EInputMode>? DMXInputModeChange;
        /// <summary>
        /// Setting the same mode again does nothing. Any non-none mode is refused without a signal
        /// unless IsRemoteControlEntitled returns true.
        /// </summary>
        public EInputMode DMXInputMode
        {
            get { return m_dmxInputMode; }
            set
            {
                if (m_dmxInputMode == value)
                {
                    return;
                }
                // Don't allow to enter remote control modes which there is no license for.
                if (value != EInputMode.none && IsRemoteControlEntitled?.Invoke() != true)
                {
                    return;
                }
                // The previous source is torn down before the new one is set up. If setup throws,
                // the mode falls back to none and the old source stays detached.
                try
                {
                    // clear
                    m_inputBuffer.clearValues();
                    // Buffered values and receive timing from the old source must not be treated
                    // as live data for the new one.
                    m_receiveTimer.Reset();
                    m_isReceivingDMX = false;
                    if (m_dmxInputMode == EInputMode.ArtNet)
                    {
                        ArtnetServer.unregisterInputConsumer(this);
                        ArtnetServer.InputStatus.Parent = null;
                    }
                    else
                    if (m_dmxInputMode == EInputMode.sACN)
                    {
                        ACNServer.unregisterInputConsumer(this);
                        ACNServer.InputStatus.Parent = null;
                    }
                    else
                    if (m_dmxInputMode == EInputMode.DormerelUsbPro)
                    {
                        m_usbInput.stop();
                    }

                    // The field is assigned before setup, so the following checks and
                    // updateDMXBufferInfo see the new mode.
                    m_dmxInputMode = value;
                    if (m_dmxInputMode == EInputMode.ArtNet)
                    {
                        ArtnetServer.InputStatus.Parent = Status;
                        ArtnetServer.registerInputConsumer(this);
                    }
                    else
                    if (m_dmxInputMode == EInputMode.sACN)
                    {
                        ACNServer.InputStatus.Parent = Status;
                        // Universe 0 is subscribed when sACN mode is entered.
                        ACNServer.setInputUniverseSubscribed(0, true);
                        ACNServer.registerInputConsumer(this);
                    }
                    else
                    if (m_dmxInputMode == EInputMode.DormerelUsbPro)
                    {
                        m_usbInput.start(m_inputBuffer);
                        // The USB Pro input uses a single universe, so a media universe offset
                        // cannot apply.
                        MediaUniverseOffset = 0;
                    }

                    // Also runs for none, where it marks the buffer inactive.
                    updateDMXBufferInfo();
                    DMXInputModeChange?.Invoke(this, m_dmxInputMode);
                    Status.clear();
                }
                catch (System.Exception x)
                {
                    // DMXInputModeChange is not raised on this path. Listeners keep the last mode
                    // they were told about while the getter returns none.
                    m_dmxInputMode = EInputMode.none;
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.UserError, strings.IDS_ErrorCommunicatingDMXInput, x);
                }
                finally
                {
                    // Runs on success, failure and refusal-free changes alike, so the next
                    // evaluate() releases stages controlled under the previous mode.
                    m_isInputModeNewlySelected = true;
                }
            }
        }

        public CITPServer CITPServer
        {
            get { return m_console.CITPServer; }
        }

        public void setNetworkAdapter(NetworkAdapter adapter)
        {
            m_console.OutputManager.ArtnetManager.setInputServerNetworkAdapter(adapter);
        }
        public void setAcnNetworkAdapter(NetworkAdapter adapter)
        {
            m_console.OutputManager.ACNManager.setInputServerNetworkAdapter(adapter);
        }

        /// <summary>
        /// Moves the consumer registration and the status parent from the old server a to the new
        /// server b, but only while Art-Net is the active mode. In other modes neither server holds
        /// this consumer.
        /// </summary>
        private void ArtnetManager_InputServerChanged(ArtnetServer a, ArtnetServer b)
        {
            if (m_dmxInputMode == EInputMode.ArtNet)
            {
                a.unregisterInputConsumer(this);
                a.InputStatus.Parent = null;
                b.InputStatus.Parent = Status;
                b.registerInputConsumer(this);
            }
        }
        /// <summary>
        /// Same handover as the Art-Net case, for sACN servers.
        /// </summary>
        private void ACNManager_InputServerChanged(ACNServer a, ACNServer b)
        {
            if (m_dmxInputMode == EInputMode.sACN)
            {
                a.unregisterInputConsumer(this);
                a.InputStatus.Parent = null;
                b.InputStatus.Parent = Status;
                b.registerInputConsumer(this);
            }
        }

        public OSCInputManager OSCInputManager
        {
            get { return m_oscInputManager; }
        }

        public OS2LManager OS2LManager
        {
            get { return m_OS2LManager; }
        }

        /// <summary>
        /// Enabling builds a new OSCInputManager on OSCPort and starts it. Disabling stops the
        /// manager and drops it, after which the OSC port getters fall back to m_oscPort.
        /// </summary>
        public bool IsOSCInputEnabled
        {
            get { return m_isOSCInputEnabled; }
            set
            {
                if (m_isOSCInputEnabled == value)
                {
                    return;
                }
                // Don't allow to enter remote control modes which there is no license for.
                if (value == true && IsRemoteControlEntitled?.Invoke() != true)
                {
                    return;
                }
                // The flag is stored before the manager starts, so a start failure leaves it true
                // with the error recorded in Status.
                m_isOSCInputEnabled = value;
                m_isReceivingOSC = false;
                try
                {
                    if (value)
                    {
                        // A new manager is created on each enable, so settings held only by the
                        // old manager, such as SendFeedback, are not carried over.
                        m_oscInputManager = new OSCInputManager(m_console, m_mediaManager, OSCPort);
                        m_oscInputManager.Status.Parent = Status;
                        m_oscInputManager.start();
                    }
                    else
                    {
                        if (m_oscInputManager != null)
                        {
                            m_oscInputManager.stop();
                            m_oscInputManager = null;
                        }
                    }
                }
                catch (System.Exception x)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.UserError, strings.IDS_ErrorStartingOSCInputServer, x);
                }
                finally
                {
                    m_isInputModeNewlySelected = true;
                }
            }
        }

        /// <summary>
        /// Works like IsOSCInputEnabled. The HTTP manager is built from MainView, so MainView
        /// should be assigned before HTTP input is enabled.
        /// </summary>
        public bool IsHTTPInputEnabled
        {
            get { return m_isHTTPInputEnabled; }
            set
            {
                if (m_isHTTPInputEnabled == value)
                {
                    return;
                }
                // Don't allow to enter remote control modes which there is no license for.
                if (value == true && IsRemoteControlEntitled?.Invoke() != true)
                {
                    return;
                }
                // As with OSC, the flag is set before start, so a failed start still reports as
                // enabled.
                m_isHTTPInputEnabled = value;
                m_isReceivingHTTP = false;
                try
                {
                    if (value)
                    {
                        m_httpInputManager = new HttpInputManager(MainView, m_mediaManager, HTTPPort);
                        m_httpInputManager.Status.Parent = Status;
                        m_httpInputManager.start();
                    }
                    else
                    {
                        if (m_httpInputManager != null)
                        {
                            m_httpInputManager.stop();
                            m_httpInputManager = null;
                        }
                    }
                }
                catch (System.Exception x)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.UserError, strings.IDS_ErrorStartingHTTPInputServer, x);
                }
                finally
                {
                    m_isInputModeNewlySelected = true;
                }
            }
        }

        /// <summary>
        /// Has no backing flag. The state is whatever the OS2L manager reports, and the setter only
        /// starts or stops that manager.
        /// </summary>
        public bool IsOS2LInputEnabled
        {
            get { return m_OS2LManager.IsStarted; }
            set
            {
                if (value == IsOS2LInputEnabled)
                {
                    return;
                }

                if (value && IsRemoteControlEntitled?.Invoke() != true)
                {
                    return;
                }

                if (value)
                {
                    m_OS2LManager.start();
                }
                else
                {
                    m_OS2LManager.stop();
                }
            }
        }

        /// <summary>
        /// True when any input is configured, whether or not data is arriving. IsReceiving reports
        /// actual traffic.
        /// </summary>
        public bool IsActive
        {
            get { return IsHTTPInputEnabled || IsOSCInputEnabled || DMXInputMode != EInputMode.none || IsOS2LInputEnabled; }
        }

        public bool IsReceiving
        {
            get { return IsReceivingDMX || IsReceivingHTTP || IsReceivingOSC || IsReceivingOS2L; }
        }

        public bool IsReceivingDMX
        {
            get { return m_isReceivingDMX; }
        }

        public bool IsReceivingOSC
        {
            get { return m_isReceivingOSC; }
        }

        public bool IsReceivingOS2L
        {
            get { return m_OS2LManager.IsActive; }
        }

        public bool IsReceivingHTTP
        {
            get { return m_isReceivingHTTP; }
        }

        public int OS2LPort
        {
            get { return m_OS2LManager.Port; }
            set
            {
                m_OS2LManager.Port = value;
            }
        }

        /// <summary>
        /// While a manager exists, reads come from it and writes go to both the manager and the
        /// fallback field, so the port survives a disable and re-enable.
        /// </summary>
        public int OSCPort
        {
            get { return m_oscInputManager != null ? m_oscInputManager.Port : m_oscPort; }
            set
            {
                if (m_oscInputManager != null)
                {
                    m_oscInputManager.Port = value;
                }
                m_oscPort = value;
            }
        }

        /// <summary>
        /// Without a manager, the getter returns false and the setter has no effect. load()
        /// therefore applies it only after OSC is enabled.
        /// </summary>
        public bool OSCSendFeedback
        {
            get { return m_oscInputManager != null ? m_oscInputManager.SendFeedback : false; }
            set
            {
                if (m_oscInputManager != null)
                {
                    m_oscInputManager.SendFeedback = value;
                }
            }
        }

        /// <summary>
        /// Without a manager, reads return the OSC listening port and writes are discarded.
        /// </summary>
        public int OSCFeedbackPort
        {
            get { return m_oscInputManager != null ? m_oscInputManager.FeedbackPort : m_oscPort; }
            set
            {
                if (m_oscInputManager != null)
                {
                    m_oscInputManager.FeedbackPort = value;
                }
            }
        }

        public HttpInputManager? HttpInputManager
        {
            get { return m_httpInputManager; }
        }

        /// <summary>
        /// Same pattern as OSCPort: the live manager's port if there is one, otherwise the stored
        /// port.
        /// </summary>
        public int HTTPPort
        {
            get { return m_httpInputManager != null ? m_httpInputManager.Port : m_httpPort; }
            set
            {
                if (m_httpInputManager != null)
                {
                    m_httpInputManager.Port = value;
                }
                m_httpPort = value;
            }
        }

        /// <summary>
        /// The same buffer instance is also handed to DMXRemoteParameterEvaluator and
        /// DMXMapMediaSource in the constructor.
        /// </summary>
        public DMXUniversesBuffer DMXUniverseBuffer
        {
            get { return m_inputBuffer; }
        }

        // Returns how many universes can be used by the current input mode.
        // For example, only the first universe can be used with DormerelUsbPro.
        // This can be 0 if no input mode is currently active.
        public int NbInputUniverses
        {
            get
            {
                return m_inputBuffer.NbUsableUniverses;
            }
        }

        // DMX Input Universe [Base 1] if using Artnet or ACN or 0 otherwise
        public int DMXUniverse
        {
            get
            {
                if (DMXInputMode == EInputMode.ArtNet)
                {
                    return ArtnetServer.InputUniverseOffset;
                }
                if (DMXInputMode == EInputMode.sACN)
                {
                    return ACNServer.InputUniverseOffset;
                }
                return 0;
            }
            set
            {
                // clear
                m_inputBuffer.clearValues();
                m_receiveTimer.Reset();
                m_isReceivingDMX = false;
                if (DMXInputMode == EInputMode.ArtNet)
                {
                    ArtnetServer.InputUniverseOffset = value;
                }
                else
                if (DMXInputMode == EInputMode.sACN)
                {
                    ACNServer.InputUniverseOffset = value;
                }
                updateDMXBufferInfo();
            }
        }

        // A media universe offset is the value to add to the media ID to determine the DMX universe to read
        // Eg: if 
        //     - MediaUniverseOffset is "10" 
        //     - a media is received in universe 2 with internal address 512
        // Then the media shall use address of universe 12 internal address 512 for fine second fading position control
        public int MediaUniverseOffset { get; set; }

        private long m_receiveTimeoutSeconds = 5;
        private Stopwatch m_receiveTimer = new Stopwatch();
        /// <summary>
        /// Sets how much of the shared buffer evaluate() may read and whether it is active. Art-Net
        /// and sACN use every universe, USB Pro only the first, and none keeps the full count but
        /// marks the buffer inactive.
        /// </summary>
        private void updateDMXBufferInfo()
        {
            if (DMXInputMode == EInputMode.ArtNet)
            {
                m_inputBuffer.NbUsableUniverses = m_inputBuffer.NbUniverses;
                m_inputBuffer.IsActive = true;
                return;
            }
            if (DMXInputMode == EInputMode.sACN)
            {
                m_inputBuffer.NbUsableUniverses = m_inputBuffer.NbUniverses;
                m_inputBuffer.IsActive = true;
                return;
            }
            if (DMXInputMode == EInputMode.DormerelUsbPro)
            {
                // DormerelUsbPro only use the first universe
                m_inputBuffer.NbUsableUniverses = 1;
                m_inputBuffer.IsActive = true;
                return;
            }
            m_inputBuffer.NbUsableUniverses = m_inputBuffer.NbUniverses;
            m_inputBuffer.IsActive = false;
        }
        // DMX input address [Base 1] in the universe, aka Channel Number
        public int DMXAddress
        {
            get { return m_dmxAddress; }
            set
            {
                // Clear receiver stuff
                m_inputBuffer.clearValues();
                m_receiveTimer.Reset();
                // Changing the start address shifts every channel block, so stale values and
                // receive state are dropped.
                m_isReceivingDMX = false;
                //
                m_dmxAddress = value;
            }
        }

        /// <summary>
        /// 8 channels in basic mode: 1 control channel plus 7 read by evaluateBasicMode. 15 in
        /// extended mode: 1 control channel plus 14 read by evaluateExtendedMode. Example: address
        /// 1 in basic mode puts stage 0 at 1-8 and stage 1 at 9-16.
        /// </summary>
        public int DMXChannelsPerStage
        {
            get
            {
                var mode = DMXControlMode;
                if (mode == EDMXControlMode.basic)
                {
                    return 8;
                }
                return 15;
            }
        }

        public EDMXValueMode DMXValueMode
        {
            get { return m_dmxValueMode; }
            set { m_dmxValueMode = value; }
        }

        /// <summary>
        /// Consulted by every enable path and by each evaluate() call. It defaults to always true.
        /// Assigning null counts as not entitled, because the null-conditional invoke gives null
        /// rather than true.
        /// </summary>
        public System.Func<bool>? IsRemoteControlEntitled { get; set; } = () => true;

        // construction / destruction

        public InputManager(Console console, DMXUniversesBuffer inputBuffer, MediaManager mediaManager)
        {
            // m_console must be assigned first, because the event subscriptions below go through
            // it.
            m_console = console;
            m_usbInput.Status.Parent = Status;
            m_inputBuffer = inputBuffer;
            m_mediaManager = mediaManager;
            // These are static assignments, so the most recently constructed InputManager's buffer
            // is the one these types read.
            DMXRemoteParameterEvaluator.DMXBuffer = inputBuffer;
            DMXMapMediaSource.DMXBuffer = inputBuffer;
            // These subscriptions keep the Art-Net and sACN consumer registration on the live
            // server when the OutputManager replaces it.
            m_console.OutputManager.ArtnetManager.InputServerChanged += ArtnetManager_InputServerChanged;
            m_console.OutputManager.ACNManager.InputServerChanged += ACNManager_InputServerChanged;

            m_OS2LManager = new OS2LManager();
            m_OS2LManager.Status.Parent = Status;

            // The stage events keep the DMX selection and channel layout in step with console
            // edits.
            m_console.StageAdded += M_console_StageAdded;
            m_console.StageDeleted += M_console_StageDeleted;
            m_console.StageBeingReplaced += M_console_StageBeingReplaced;
            m_console.StageMoved += M_console_StageMoved;
            m_console.VoxelStageAdded += M_console_VoxelStageAdded;
            m_console.VoxelStageDeleted += M_console_VoxelStageDeleted;

            // Every existing slot is registered with its current source's remotely controllable
            // object. The object may be null when the slot has no source.
            foreach (var media in mediaManager.Slots)
            {
                media.SourceChange += MediaSlot_SourceChange;
                BindingRegistry.registerMediaSource(media.Id, media.Source?.RemotelyControllable);
            }
        }

        private void MediaSlot_SourceChange(MediaSlot slot, MediaSlot.ESourceChangeReason reason)
        {
            BindingRegistry.registerMediaSource(slot.Id, slot.Source?.RemotelyControllable);
        }

        /// <summary>
        /// All four stops share one try block. An exception from one skips the stops after it and
        /// is discarded. m_usbInput is stopped even if DMX mode is not USB Pro.
        /// </summary>
        public void stop()
        {
            try
            {
                m_usbInput?.stop();
                m_httpInputManager?.stop();
                m_oscInputManager?.stop();
                m_OS2LManager?.stop();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called once per processing tick. After releasing stages when a mode has changed, DMX is
        /// applied to stages and then to performers, and OSC and HTTP follow. Nothing is applied
        /// without entitlement. Remote-controlled flags are only refreshed by this call.
        /// </summary>
        public void evaluate()
        {
            var fixtures = m_console.remoteControllableStages();
            var isRemoteControlEntitled = IsRemoteControlEntitled?.Invoke() == true;
            // Default priority is used here, unlike the DMX priority passed elsewhere in this
            // file.
            if (m_isInputModeNewlySelected)
            {
                // Set the status to false so that we don't roll back srtuff (ie: Media "None") due to previous input mode
                m_isInputModeNewlySelected = false;
                foreach (var fixture in fixtures)
                {
                    fixture.setIsRemotelyControlled(false, default);
                }
                foreach (var g in m_console.SequenceManager.Groups)
                {
                    g.Performer.setIsRemotelyControlled(false, default);
                }
            }
            // Stages are assigned first, then sequence performers, all from one running universe
            // and address, so the performer blocks follow directly after the last stage block.
            if (isRemoteControlEntitled && (m_dmxInputMode != EInputMode.none))
            {
                int fixtureRank = 0;
                int universe = 0;
                int address = m_dmxAddress;
                m_inputBuffer.MediaUniverseOffset = MediaUniverseOffset;
                var isReceiving = evaluateIsReceivingDMX();
                foreach (var fixture in DMXRemotelyControlledStages)
                {
                    // A block that would pass channel 512 moves to the next universe and address
                    // 0. Example in basic mode: a stage at 505 would need channels up to 513, so
                    // it starts at address 0 of the next universe instead.
                    if (address + DMXChannelsPerStage > 512)
                    {
                        address = 0;
                        universe++;
                    }
                    // Each stage's remote flag is refreshed every tick, so a stage whose control
                    // channel drops below 255 is released on the next call.
                    fixture.setIsRemotelyControlled(evaluateDMX(fixture, fixtureRank, universe, address, isReceiving), Stage.REMOTE_PRIORITY_DMX);
                    address += DMXChannelsPerStage;
                    fixtureRank++;
                }

                // DMX Remote for sequence performers of all "attached/moving" stages
                foreach (var performer in m_console.SequenceManager.Groups)
                {
                    // Performer blocks are 12 channels wide and wrap with the same rule as stage
                    // blocks.
                    if (address + PerformerChannelsCount > 512)
                    {
                        address = 0;
                        universe++;
                    }
                    // Receives IsReceivingDMX, the flag that clears after 3 s without data, rather
                    // than the local isReceiving from the 5 s timeout used for stages.
                    var (enableStages, stateChange) = PerformerDMXRemote.evaluate(performer.Performer, m_inputBuffer, universe, address, IsReceivingDMX, DMXValueMode);
                    // The previous state is captured before it is overwritten, so a transition
                    // from enabled to disabled can be detected below.
                    var  wasEnabled = performer.Performer.IsRemotelyControlled;
                    performer.Performer.setIsRemotelyControlled(enableStages, Stage.REMOTE_PRIORITY_DMX);
                    // To prevent blackouts, only disable the remote conrol of all the stages if the state explicitly tells 
                    // us to disable it.
                    if (stateChange || (!enableStages && wasEnabled))
                    {
                        // Stages are updated only on an explicit state change or when a performer
                        // drops out of remote control. Otherwise they keep their own remote state
                        // from the stage pass above.
                        foreach (var stage in performer.Stages)
                        {
                            stage.setIsRemotelyControlled(enableStages, Stage.REMOTE_PRIORITY_DMX);
                        }
                    }
                    address += PerformerChannelsCount;
                }
            }

            if (isRemoteControlEntitled && IsOSCInputEnabled)
            {
                // The sub-managers write their receiving flags straight into these fields, which
                // the IsReceivingOSC and IsReceivingHTTP properties return.
                m_oscInputManager?.evaluate(fixtures, m_console.SequenceManager.Groups, out m_isReceivingOSC);
            }
            if (isRemoteControlEntitled && IsHTTPInputEnabled)
            {
                m_httpInputManager?.evaluate(fixtures, out m_isReceivingHTTP);
            }
            // The argument 60 is passed to SubsystemStatus each tick, so error clearing is paced
            // by that class.
            Status.clearErrorOnce(60);
        }

        /// <summary>
        /// Width of one performer's DMX block, used for both the wrap check and the advance in
        /// evaluate().
        /// </summary>
        private const int PerformerChannelsCount = 12;
        /// <summary>
        /// Scale from a 0-255 DMX value to 0-100. Example: 128 × 100/255 = 50.2, which rounds to
        /// 50.
        /// </summary>
        private const double PercentPerDMXStep = 100d / 255d;

        private EDMXControlMode m_dmxControlMode = EDMXControlMode.basic;
        private bool m_isOSCInputEnabled = false;
        private OS2LManager m_OS2LManager;
        private bool m_isHTTPInputEnabled = false;
        private int m_dmxAddress = 1;
        private EDMXValueMode m_dmxValueMode = EDMXValueMode.raw;
        private EInputMode m_dmxInputMode = EInputMode.none;
        /// <summary>
        /// Starts true, so the first evaluate() also releases every stage and performer.
        /// </summary>
        private bool m_isInputModeNewlySelected = true;
        private Model.Console m_console;
        private OSCInputManager? m_oscInputManager = null;
        private HttpInputManager? m_httpInputManager = null;
        private MediaManager m_mediaManager;
        private DMXUniversesBuffer m_inputBuffer;
        /// <summary>
        /// GlobalWriteCounter as seen on the previous evaluateIsReceivingDMX call. An unchanged
        /// value means no new DMX data since then.
        /// </summary>
        private long m_lastReceiveWriteCounter = 0;
        private bool m_isReceivingDMX = false;
        private bool m_isReceivingOSC = false;
        private bool m_isReceivingHTTP = false;

        /// <summary>
        /// The first channel of a stage's block is a gate. Only a value of exactly 255 while data
        /// is fresh applies the rest of the block and returns true. Any other value leaves the
        /// stage's properties as they were and returns false.
        /// </summary>
        private bool evaluateDMX(Stage stage, int rank, int universe, int address, bool isReceiving)
        {
            try
            {
                bool fixtureIsRemotelyControlled = false;
                byte control = m_inputBuffer.value(universe, address);
                address++;
                // The stage settings start at the channel after the control channel, so the basic
                // and extended readers get address + 1.
                if (control == 255 && isReceiving)
                {
                    fixtureIsRemotelyControlled = true;
                    if (DMXControlMode == EDMXControlMode.basic)
                    {
                        evaluateBasicMode(universe, address, stage);
                    }
                    else
                    {
                        evaluateExtendedMode(universe, address, stage);
                    }
                }
                return fixtureIsRemotelyControlled;
            }
            catch (System.Exception x)
            {
                // An error in one stage is recorded and returns false, so the other stages in the
                // loop are still evaluated.
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.UserError, strings.IDS_ErrorProcessingDMXInputFor + stage.Name, x);
                return false;
            }
        }

        // Reads a channel as a raw value or as a percent, depending on the value mode
        private int dmxValue(int universe, int address)
        {
            byte value = m_inputBuffer.value(universe, address);
            // Percent mode rounds to 0-100, so 255 reads as 100. Media numbers and indexes then
            // use that range instead of 0-255.
            return m_dmxValueMode == EDMXValueMode.raw ? value : (int)Math.Round(value * PercentPerDMXStep);
        }

        /// <summary>
        /// Reads 7 consecutive channels: media number, opacity, red, green, blue, speed and
        /// crossfade time. Every call also sets the crossfade mix effect with a sigmoid transform.
        /// </summary>
        private void evaluateBasicMode(int universe, int address, Stage stage)
        {
            int mediaNumber = dmxValue(universe, address);
            address++;
            // The raw byte is used here regardless of value mode. Only the media number goes
            // through dmxValue.
            stage.Opacity = Constants.scale(m_inputBuffer.value(universe, address), 0d, 255d, 0d, 1d);
            address++;
            byte red = m_inputBuffer.value(universe, address);
            address++;
            byte green = m_inputBuffer.value(universe, address);
            address++;
            byte blue = m_inputBuffer.value(universe, address);
            address++;
            stage.ColorFilter = System.Windows.Media.Color.FromRgb(red, green, blue);
            // Speed is also read from the raw byte. The value mode only changes the divisor in
            // speedFromDMX.
            stage.Speed = speedFromDMX(m_inputBuffer.value(universe, address));
            address++;
            // Maps 0-255 to 0-20000 ms. Example: 128 / 255 × 20000 = 10039.2, which truncates to
            // 10039 ms.
            stage.CrossfadeMs = (int)(m_inputBuffer.value(universe, address) / 255d * 20000d);
            stage.setCrossfadeMixEffect();
            stage.MixEffectPositionTransform = PositionTransformer.ETransform.sigmoid;
            // The media number is 1-based. 0 or a number above the slot count plays nothing and
            // leaves the current media playing. Example: 3 plays slot index 2.
            if (mediaNumber <= m_mediaManager.NbSlots && mediaNumber > 0)
            {
                stage.playMedia(m_mediaManager.getSlot(mediaNumber - 1));
            }
        }

        /// <summary>
        /// Reads 14 consecutive channels: 16-bit opacity, red, green, blue, two zone speeds, two
        /// media numbers, 16-bit fade position, transform and mix effect index.
        /// </summary>
        private void evaluateExtendedMode(int universe, int address, Stage stage)
        {
            // Opacity and fade position are each built from two channels, high byte first, for a
            // finer step than one byte.
            stage.Opacity = bytesToDouble(m_inputBuffer.value(universe, address), m_inputBuffer.value(universe, address + 1));
            address += 2;
            byte red = m_inputBuffer.value(universe, address);
            address++;
            byte green = m_inputBuffer.value(universe, address);
            address++;
            byte blue = m_inputBuffer.value(universe, address);
            address++;
            stage.ColorFilter = System.Windows.Media.Color.FromRgb(red, green, blue);
            stage.SpeedMediaZone1 = speedFromDMX(m_inputBuffer.value(universe, address));
            address++;
            stage.SpeedMediaZone2 = speedFromDMX(m_inputBuffer.value(universe, address));
            address++;
            int media1 = dmxValue(universe, address);
            address++;
            // Unlike basic mode, an out-of-range number such as 0 clears the zone's media.
            stage.MediaZone1.Media = media1 > 0 && media1 <= m_mediaManager.NbSlots ? m_mediaManager.getSlot(media1 - 1) : null;
            int media2 = dmxValue(universe, address);
            address++;
            stage.MediaZone2.Media = media2 > 0 && media2 <= m_mediaManager.NbSlots ? m_mediaManager.getSlot(media2 - 1) : null;
            // The fade position is read here but assigned only after the transform and mix effect
            // below have been set.
            double fadePosition = bytesToDouble(m_inputBuffer.value(universe, address), m_inputBuffer.value(universe, address + 1));
            address += 2;
            int transform = dmxValue(universe, address);
            address++;
            // Values from 8 up leave the current transform unchanged.
            if (transform < 8)
            {
                stage.MixEffectPositionTransform = (PositionTransformer.ETransform)transform;
            }
            int mixEffect = dmxValue(universe, address);
            // Indexes into the stage's own mix effect list. An index past its end keeps the
            // current effect.
            if (mixEffect < stage.MixEffects.Count)
            {
                stage.MixEffect = stage.MixEffects[mixEffect];
            }
            stage.FadePosition = fadePosition;
        }

        /// <summary>
        /// Raw mode divides by 250 and percent mode by 260, both scaled by 10. Example: raw 125
        /// gives 5.0 and raw 250 gives 10.0. In percent mode, 255 gives about 9.81.
        /// </summary>
        private double speedFromDMX(byte dmx)
        {
            return (m_dmxValueMode == EDMXValueMode.raw ? dmx / 250d : dmx / 260d) * 10d;
        }

        /// <summary>
        /// Combines two bytes into 0-1. Example: high 128, low 0 gives 32768 / 65535, about 0.5,
        /// and 255/255 gives exactly 1.
        /// </summary>
        private double bytesToDouble(byte high, byte low)
        {
            return ((high << 8) + low) / 65535d;
        }

        /// <summary>
        /// Tracks two timeouts. The return value turns false after more than 5 whole seconds
        /// without new data and gates stage control in evaluateDMX. m_isReceivingDMX clears after
        /// 3000 ms and feeds the status and the performers.
        /// </summary>
        bool evaluateIsReceivingDMX()
        {
            bool isReceiving = true;
            long counter = m_inputBuffer.GlobalWriteCounter;
            // The timer only starts on the first call that sees no new data. The call after that
            // measures from this point.
            if (m_lastReceiveWriteCounter == counter)
            {
                // No new data
                if (m_receiveTimer.IsRunning)
                {
                    long time = m_receiveTimer.ElapsedMilliseconds;
                    // Integer division makes this trip at 6000 ms, since 6000 / 1000 = 6 > 5,
                    // while 5999 ms gives 5.
                    if (time / 1000 > m_receiveTimeoutSeconds)
                    {
                        isReceiving = false;
                    }
                    // Measured in milliseconds, so this trips earlier than the 5 s return-value
                    // timeout.
                    if (time > 3000)
                    {
                        m_isReceivingDMX = false;
                    }
                }
                else
                {
                    m_receiveTimer.Restart();
                }
            }
            else
            {
                // New data restores both signals at once. The timer is stopped, so the next stale
                // period restarts it from zero.
                m_isReceivingDMX = true;
                if (m_receiveTimer.IsRunning)
                {
                    m_receiveTimer.Stop();
                }
            }
            // Stored on every call, so each tick compares against the previous tick rather than
            // against the last change.
            m_lastReceiveWriteCounter = counter;
            return isReceiving;
        }
    }
}
