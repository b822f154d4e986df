/*
 * Central engine and project model for the lighting console. The constructor builds every
 * subsystem and wires them together, mostly through lambdas that read shared state when called
 * rather than copying it. start() and stop() bring services up and down in a fixed order, and
 * licence changes start or stop the RDM monitoring and remote-access services while the console
 * runs. save and load turn the project (stages, media, outputs, device registry, rules) into XML
 * and back. evaluate() is the per-frame pass: under the media lock and then the stage list lock it
 * advances sequences, inputs, stages and media and renders them; it then writes DMX unless the
 * frame is held, applies licence gating, drives output and logs statistics once a second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using ELM.Model.Artnet;
using System.Xml;
using System.IO;
using ELM.Licensing.Tokens;
using ELM.Model.Licence;
using System.Windows.Threading;
using ELM.Licensing;
using ELM.Model.Audio;
using ELM.Model.EventHandling;
using ELM.Model.Input;
using ELM.Model.Media;
using ELM.Model.Media.GLSL;
using ELM.Model.Midi;
using ELM.Model.Output;
using ELM.Model.Sequences;
using ELM.Model.ThreeD;
using ELM.Model.Voxel;
using ELM.View;
using System.Globalization;
using System.Runtime.CompilerServices;
using ELM.Model.Integrity;
using ELM.Model.Diagnostics;
using ELM.Model.Sentry;
using ELM.Model.Sentry.Notifications;
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using ELM.Model.RemoteAccess;
using ELM.Model.RemoteAccess.History;
using ELM.Model.RemoteAccess.Routes;
using ELM.Model.Sentry.Secrets;
using ELM.Model.RemoteAccess.Identity;
using ELM.Model.RemoteAccess.Audit;
using ELM.Model.Rendering;
using ELM.Model.Threading;
using ELM.Model.Transactions;
using ELM.Model.Diagnostics.Analytics;
using Microsoft.AspNetCore.Routing;

namespace ELM.Model
{
    /// <summary>
    /// Every method in this class that holds both m_mediaLock and the m_stages list takes
    /// m_mediaLock first, as evaluate, load and newProject do; code added here should keep that
    /// order. The m_stages list doubles as the lock exposed through EvaluateLock.
    /// </summary>
    public class Console
    {
        /// <summary>
        /// The default delegate returns int.MaxValue, so there is no node limit until a caller
        /// assigns another delegate; because it is a delegate, the limit is read each time it is
        /// invoked.
        /// </summary>
        public Func<int> DeviceManagerNodeLimit { get; set; } = () => int.MaxValue;

        #region Fields
        /// <summary>
        /// Created once by startUiProbe and only when a WPF application exists, so it can stay null
        /// for the whole run; every reader checks for null.
        /// </summary>
        UiResponsivenessProbe m_uiProbe;
        /// <summary>
        /// Starts as an empty snapshot stamped 0 so UiResponsiveness never returns null.
        /// logGpuAndUi replaces it through Volatile.Write and UiResponsiveness reads it through
        /// Volatile.Read, because it is read from threads other than the one running evaluate.
        /// </summary>
        UiWindow m_uiWindow = new UiWindow(UiResponsivenessProbe.Snapshot.Empty, 0);
        /// <summary>
        /// Sums evaluate() durations in milliseconds between reports; divided by m_evalFrameCount
        /// for the once-per-second average and then reset to zero with it.
        /// </summary>
        double m_evalFrameTimeMsAccum;
        int m_evalFrameCount;
        /// <summary>
        /// Not started here: the first evaluate() starts it, and each report restarts it, so the
        /// first report comes one second after the first frame rather than after construction.
        /// </summary>
        Stopwatch m_evalReportStopWatch = new Stopwatch();
        readonly EnginePhaseStats m_phases = new EnginePhaseStats();
        /// <summary>
        /// Decides in evaluate() whether a frame runs while paused; its SteppedMs is added to the
        /// play clock so single steps move the playhead even though m_playTimeClock is stopped.
        /// </summary>
        readonly EngineStepGate m_stepGate = new EngineStepGate();
        /// <summary>
        /// Shared with MediaManager through its constructor, so media work elsewhere and the media
        /// and stage phases of evaluate() cannot overlap.
        /// </summary>
        object m_mediaLock = new object();
        /// <summary>
        /// Started in the constructor and stopped or started only through the Paused setter;
        /// PlayTimeMs and evaluate() both read it plus the stepped time.
        /// </summary>
        Stopwatch m_playTimeClock = new Stopwatch();
        /// <summary>
        /// Asked once per frame whether to skip the DMX write; a held frame leaves the buffers with
        /// the last written frame.
        /// </summary>
        readonly HeldFrameScheduler m_heldFrames = new HeldFrameScheduler();
        /// <summary>
        /// Runs with a one-second period once EnsureStarted is called from the once-per-second
        /// report in evaluate(); disposed in stop().
        /// </summary>
        readonly IntegrityProbeTicker m_integrityProbes = new IntegrityProbeTicker(RuntimeSelfCheck.ProbeSignature, RuntimeSelfCheck.ProbeModules, TimeSpan.FromSeconds(1));
        /// <summary>
        /// Assigned once in the constructor; the same CpuRenderBackend object is also the output
        /// manager's OutputWorkRunner, so both paths share one backend.
        /// </summary>
        readonly IRenderBackend m_renderBackend;

        RdmManager m_rdmManager;
        SentryRuleEngine m_sentryEngine;
        RdmPollService m_pollService;
        GatewayHeartbeat m_gatewayHeartbeat;
        RdmControlService m_rdmControlService;
        readonly DeviceManagerService m_deviceManager;
        RemoteAccessServer m_remoteAccess;
        /// <summary>
        /// Holds the handler returned by m_alertHistory.Attach in start(), so stop() can remove
        /// exactly that handler from the engine's AlertRaised event.
        /// </summary>
        EventHandler<SentryAlertEventArgs> m_alertHistoryHandler;

        /// <summary>
        /// One registry instance is shared by the RDM manager, rule engine, poll service,
        /// heartbeat, control service, device manager, sensor history and the static lookup hooks
        /// set in the constructor; newProject empties it in place instead of replacing it, so those
        /// references stay valid.
        /// </summary>
        readonly DeviceRegistry m_deviceRegistry = new DeviceRegistry();
        /// <summary>
        /// The rule store also holds the notification settings read lazily by the email and SMS
        /// channels built in the constructor.
        /// </summary>
        readonly RuleStore m_ruleStore = new RuleStore();
        readonly ISentrySecretStore m_sentrySecrets = new DpapiSentrySecretStore(null);
        readonly RdmPollConfigStore m_pollConfig = new RdmPollConfigStore();
        readonly RemoteAccessConfigStore m_remoteAccessConfig = new RemoteAccessConfigStore(null, null, null);
        readonly ServiceUserStore m_serviceUsers = new ServiceUserStore(null, null);
        readonly ServiceSessionManager m_serviceSessions = new ServiceSessionManager();
        readonly ServiceAuditLog m_serviceAudit = new ServiceAuditLog(null);
        /// <summary>
        /// Filled by buildRemoteAccessServices before RemoteAccessServer is constructed with it.
        /// </summary>
        readonly RemoteServiceRegistry m_serviceRegistry = new RemoteServiceRegistry();
        /// <summary>
        /// Receives the "devices", "gateways" and "registry" topics published by the registry event
        /// handlers below; disposed in stop().
        /// </summary>
        readonly ServiceEventStream m_serviceEvents = new ServiceEventStream();
        readonly AlertHistoryStore m_alertHistory = new AlertHistoryStore(null);
        readonly SensorHistoryStore m_sensorHistory = new SensorHistoryStore(null);

        /// <summary>
        /// Shared with OutputManager and read by the LocalAddressForHost hook to map a gateway's
        /// NIC back to an IP address.
        /// </summary>
        NetworkAdapterManager m_networkManager = new NetworkAdapterManager();
        ConsoleEventHandler m_eventHandler = new ConsoleEventHandler();
        #endregion

        /// <summary>
        /// Construction order matters: the output manager must exist before the render backend and
        /// input manager that take it, the RDM manager before its Ingest.Broker is set from the
        /// poll service, the device manager before the rule engine reads its project controllers,
        /// and buildRemoteAccessServices before the RemoteAccessServer that takes the filled
        /// registry. Nothing network-facing starts here; start() does that.
        /// </summary>
        public Console() {
            m_systemInfo = new SystemInfo();
            m_player = new Player(this);
            m_playTimeClock.Start();
            m_outputManager = new OutputManager(m_networkManager);
            // Each subsystem's status is parented to this console's Status, so one status tree
            // covers the output, date-time, audio, media, input and MIDI managers.
            m_outputManager.Status.Parent = Status;
            // The backend takes the output manager and the shared status, and is then handed back
            // to the output manager as its work runner before being kept in the readonly field.
            var renderBackend = new CpuRenderBackend(m_outputManager, Status);
            m_outputManager.OutputWorkRunner = renderBackend;
            m_renderBackend = renderBackend;

            // Built first among the RDM services because the poll service and heartbeat reach the
            // ArtNet server only through m_rdmManager.AttachedServer, which stays unset until
            // start() attaches it.
            m_rdmManager = new RdmManager(m_deviceRegistry);
            // Recipient lists and service addresses come through lambdas, so edits to
            // NotificationConfig are read when a channel calls them rather than fixed here.
            var notificationChannels = new List<INotificationChannel> {
                new InAppNotificationChannel(m_eventHandler),
                new SendGridChannel(SentryHttp.Client, m_sentrySecrets,
                    () => SentryNotificationConfig.SplitRecipients(m_ruleStore.NotificationConfig.EmailRecipients),
                    () => m_ruleStore.NotificationConfig.EmailServiceUrl),
                new TwilioChannel(SentryHttp.Client, m_sentrySecrets,
                    () => SentryNotificationConfig.SplitRecipients(m_ruleStore.NotificationConfig.SmsRecipients),
                    () => m_ruleStore.NotificationConfig.SmsServiceUrl)
            };
            // The engine gets the shared registry, the rule store and the three notification
            // channels; project controller MACs are supplied later through a property.
            m_sentryEngine = new SentryRuleEngine(m_deviceRegistry, m_ruleStore, notificationChannels, null);
            // The poll service reaches the ArtNet server through a lambda, so it sees the server
            // once start() attaches the RDM manager. Its hooks let it suspend content output on
            // the output manager, arm and disarm live RDM reception, read the configured ArtNet
            // universes and ask whether content is playing; each hook tolerates a missing manager
            // or server, and IsContentActive falls back to false.
            m_pollService = new RdmPollService(m_deviceRegistry, () => m_rdmManager?.AttachedServer, m_pollConfig, null, null, null, null) {
                ContentSuspendHook = suspend => m_outputManager.ContentOutputSuspended = suspend,
                ArmReceptionHook = () => m_rdmManager?.EnableLiveReception(),
                DisarmReceptionHook = () => m_rdmManager?.DisableLiveReception(),
                ConfiguredUniversesProvider = () => m_outputManager?.ConfiguredArtNetUniverses(),
                IsContentActive = () => m_outputManager?.ArtnetOutputServer?.IsContentActive ?? false
            };
            // The heartbeat uses the same lazy server lookup and can re-arm live reception, but
            // unlike the poll service it has no hook to disarm it.
            m_gatewayHeartbeat = new GatewayHeartbeat(m_deviceRegistry, () => m_rdmManager?.AttachedServer, null) {
                ArmReceptionHook = () => m_rdmManager?.EnableLiveReception()
            };
            // Data ingested by the RDM manager is handed to the poll service's broker, tying the
            // two services to one broker instance.
            m_rdmManager.Ingest.Broker = m_pollService.Broker;
            m_rdmControlService = new RdmControlService(m_deviceRegistry, m_pollService);
            m_deviceManager = new DeviceManagerService(m_deviceRegistry, null, null);
            // The controller table is captured once; the lambda reads LinkedMacs on every call, so
            // later links and unlinks reach the rule engine without rewiring.
            var projectControllers = m_deviceManager.ProjectControllers;
            m_sentryEngine.ProjectControllerMacs = () => projectControllers.LinkedMacs;
            buildRemoteAccessServices();
            // Built here but not started; start() or a licence change starts it, and only when
            // Sentry or Device Manager is licensed.
            m_remoteAccess = new RemoteAccessServer(m_remoteAccessConfig, m_serviceUsers, m_serviceSessions, m_serviceAudit, m_serviceRegistry);

            // Static hook resolving a gateway key to the MAC of the NIC it was seen on. The key
            // must match exactly (ordinal, case-sensitive); the first matching gateway wins. An
            // empty key, no match, or any exception while walking the registry gives null.
            TransactionRecord.NicMacForGateway = gatewayKey => {
                if (string.IsNullOrEmpty(gatewayKey))
                    return null;
                try {
                    foreach (var gateway in m_deviceRegistry.Gateways) {
                        if (gateway != null && string.Equals(gateway.Key, gatewayKey, StringComparison.Ordinal))
                            return gateway.SourceNicMac;
                    }
                } catch { }
                return null;
            };

            // Static hook resolving a host to the local IP address to send from, in two hops: host
            // to gateway by IP text (case-insensitive), gateway to its source NIC MAC, then MAC to
            // the local adapter whose IP parses. For example, a host equal to a gateway's Ip whose
            // SourceNicMac matches an adapter's mac returns that adapter's parsed ip. Any missing
            // step, an unparsable adapter IP or an exception gives null.
            StormHttpDriver.LocalAddressForHost = host => {
                try {
                    if (string.IsNullOrEmpty(host))
                        return null;
                    string nicMac = null;
                    foreach (var gateway in m_deviceRegistry.Gateways) {
                        if (gateway != null && string.Equals(gateway.Ip, host, StringComparison.OrdinalIgnoreCase)) {
                            nicMac = gateway.SourceNicMac;
                            break;
                        }
                    }
                    if (string.IsNullOrEmpty(nicMac))
                        return null;
                    var adapters = m_networkManager?.NetworkAdapters;
                    if (adapters == null)
                        return null;
                    foreach (var adapter in adapters) {
                        if (adapter != null && string.Equals(adapter.mac, nicMac, StringComparison.OrdinalIgnoreCase)
                            && System.Net.IPAddress.TryParse(adapter.ip, out var address))
                            return address;
                    }
                    return null;
                } catch (Exception) {
                    return null;
                }
            };

            m_citpServer = new CITPServer(this);
            // Read on every call, so CITP entitlement follows the licence as it changes; without a
            // licence manager or status it is false.
            m_citpServer.IsEntitled = () => m_licenceManager?.CurrentStatus?.RemoteControl == true;
            m_dateTimeManager = new DateTimeManager();
            m_dateTimeManager.Status.Parent = Status;
            // A manual change of the added minutes is forwarded to every performer by
            // m_dateTimeManager_AddedMinutesChanged.
            m_dateTimeManager.AddedMinutesChanged += m_dateTimeManager_AddedMinutesChanged;
            m_audioInput = new AudioInput();
            m_audioInput.Status.Parent = Status;
            // The media manager shares m_mediaLock with this class; its frame-rate limiter reads
            // the player's desired fps on each access.
            m_mediaManager = new MediaManager(m_mediaLock, new PlayerFrameRateLimiter(m_player), m_dateTimeManager, m_audioInput);
            m_mediaManager.Status.Parent = Status;
            // The input manager writes into the same DMX universe buffers the output manager sends
            // from.
            m_inputManager = new InputManager(this, m_outputManager.DMXUniversesBuffer, m_mediaManager);
            m_inputManager.Status.Parent = Status;
            m_midiManager = new MidiManager();
            m_midiManager.Status.Parent = Status;
            m_sequenceManager = new SequenceManager(this);
            m_masterTempo = new MasterTempo();
            m_masterTempo.setManager(m_midiManager, m_inputManager.OS2LManager);
            // The instance is also published statically, so code without a console reference
            // reaches this same tempo object.
            MasterTempo.Instance = m_masterTempo;
            // If attaching the audio beat fails, m_attachedBeat stays unset and construction
            // continues; pumpAudioTempo sees a different reference on its first tick and attaches
            // again.
            try {
                m_masterTempo.setAudioSource(m_audioInput.BeatEngine.Beat);
                m_attachedBeat = m_audioInput.BeatEngine.Beat;
            } catch (Exception ex) {
                Log.Error("Master tempo: could not attach the audio beat source", ex);
            }
            // The first call builds the five palette entries and records them as defaults; later
            // calls only reset them.
            initLedPreviewColors();
        }

        #region Masters
        public event EventHandler<double> MasterOpacityChanged;
        double m_masterOpacity = 1;
        /// <summary>
        /// Values are clamped to 0–1 before comparison, and the event fires only on a real change:
        /// setting 1.4 while already at 1 stores 1 and raises nothing. evaluate() reads it once per
        /// frame as a float.
        /// </summary>
        public double MasterOpacity {
            get => m_masterOpacity;
            set {
                value = Constants.restrainValue(value, 0, 1);
                if (m_masterOpacity == value)
                    return;
                m_masterOpacity = value;
                MasterOpacityChanged?.Invoke(this, m_masterOpacity);
            }
        }

        public event EventHandler<double> MasterSpeedChanged;

        double m_masterSpeed = 1;
        /// <summary>
        /// Clamped to 0–2 like opacity to 0–1; evaluate() reads it once per frame and passes the
        /// same value to every stage.
        /// </summary>
        public double MasterSpeed {
            get => m_masterSpeed;
            set {
                value = Constants.restrainValue(value, 0, 2);
                if (m_masterSpeed == value)
                    return;
                m_masterSpeed = value;
                MasterSpeedChanged?.Invoke(this, m_masterSpeed);
            }
        }
        #endregion

        #region Project

        /// <summary>
        /// Returns the console to an empty project: output re-enabled, stage lock restriction
        /// cleared, LED palette reset to defaults, all stages deleted under the media lock, groups
        /// reset, registry, rules and poll config emptied with their engines' runtime state, and
        /// assignments, output defaults and project controllers cleared. MasterOpacity, MasterSpeed
        /// and the pause state are left as they were. load calls this when cancelled.
        /// </summary>
        public void newProject() {
            IsDMXOutputActive = true;
            IsStagesAccessRestricted = false;

            initLedPreviewColors();
            lock (m_mediaLock)
                deleteAllStages();
            SequenceManager.resetGroups();

            // The stores are emptied before their engines reset their state, so each engine starts
            // again from the empty store.
            m_deviceRegistry.ResetToEmpty();
            m_ruleStore.ResetToEmpty();
            m_sentryEngine?.ResetAlertState();
            m_gatewayHeartbeat?.ResetObservationWindow();
            m_pollConfig.ResetToEmpty();
            m_pollService?.ResetState();

            m_deviceManager?.Assignments?.Clear();

            m_outputManager.resetProjectDefaults();
            m_deviceManager?.ProjectControllers?.Clear();
        }

        /// <summary>
        /// Writes one child node per subsystem; these are machine-wide preferences, kept apart from
        /// the project XML written by save.
        /// </summary>
        public void savePreferences(XmlNode node) {
            m_outputManager.savePreferences(XmlHelpers.createChild(node, "outputmanager"));
            m_citpServer.savePreferences(XmlHelpers.createChild(node, "citpserver"));
            m_dateTimeManager.savePreferences(XmlHelpers.createChild(node, "datetimemanager"));
            m_audioInput.savePreferences(XmlHelpers.createChild(node, "audioinput"));
            m_midiManager.savePreferences(XmlHelpers.createChild(node, "midimanager"));
        }

        /// <summary>
        /// The output and date-time sections are skipped when absent. The remaining three go
        /// through getOrCreateChild without a null check, so their loaders run on every call.
        /// </summary>
        public void loadPreferences(XmlNode node) {
            var n = XmlHelpers.getOptionalChild(node, "outputmanager");
            if (n != null)
                m_outputManager.loadPreferences(n);
            var n2 = XmlHelpers.getOptionalChild(node, "datetimemanager");
            if (n2 != null)
                m_dateTimeManager.loadPreferences(n2);
            // By convention this section is always optional.
            m_audioInput.loadPreferences(XmlHelpers.getOrCreateChild(node, "audioinput"));
            m_citpServer.loadPreferences(XmlHelpers.getOrCreateChild(node, "citpserver"));
            m_midiManager.loadPreferences(XmlHelpers.getOrCreateChild(node, "midimanager"));
        }

        /// <summary>
        /// Writes the project in a fixed shape: console attributes, then all stage kinds and
        /// sequences under the stage lock, media under the media lock alone, output and input
        /// managers, the LED palette, and last the device, rule, poll, assignment and controller
        /// tables. Each table has its own try, so one failing serializer is logged and the tables
        /// after it are still written.
        /// </summary>
        public void save(XmlNode node) {
            XmlHelpers.setAttribute(node, "desiredfps", m_player.DesiredFramesPerSecond);
            XmlHelpers.setAttribute(node, "restrictaccessfromstagelocks", IsStagesAccessRestricted);
            XmlHelpers.setAttribute(node, "mastertransparency", MasterOpacity);
            XmlHelpers.setAttribute(node, "masterspeed", MasterSpeed);
            m_masterTempo?.save(node);

            #region Stages
            lock (m_stages) {
                // Voxel stages save under "voxelstages"; their per-slice
                // authoring Stages are owned by the parent and must not be
                // double-saved under "stages".
                var sliceStagesToSkip = new HashSet<Stage>(m_voxelStages.SelectMany(a => a.SliceStages));

                // The "stages" node is written even when empty because load reads it as mandatory;
                // the 3D and voxel sections below are written only when non-empty and are optional
                // on load.
                var stagesNode = XmlHelpers.createChild(node, "stages");
                foreach (var stage in m_stages) {
                    if (sliceStagesToSkip.Contains(stage))
                        continue;
                    stage.save(XmlHelpers.createChild(stagesNode, "stage"), m_mediaManager.BaseDir);
                }

                if (m_stage3Ds.Any()) {
                    var stage3DsNode = XmlHelpers.createChild(node, "stages3d");
                    foreach (var stage3D in m_stage3Ds)
                        stage3D.save(XmlHelpers.createChild(stage3DsNode, "stage3d"));
                }

                if (m_voxelStages.Any()) {
                    var voxelStagesNode = XmlHelpers.createChild(node, "voxelstages");
                    foreach (var voxelStage in m_voxelStages)
                        voxelStage.save(XmlHelpers.createChild(voxelStagesNode, "voxelstage"));
                }

                // Sequences are saved inside the stage lock, so the groups they reference cannot
                // change while they are written.
                m_sequenceManager.save(XmlHelpers.createChild(node, "stagesequences"));
            }
            #endregion

            // Media is saved after the stage lock is released, so the two locks are not nested
            // here.
            lock (m_mediaLock)
                m_mediaManager.save(XmlHelpers.createChild(node, "media"));
            m_outputManager.save(XmlHelpers.createChild(node, "outputmanager"));
            m_inputManager.save(XmlHelpers.createChild(node, "inputmanager"));

            saveLEDPreviewColors(XmlHelpers.createChild(node, "ledpreviewcolors"));

            // The five table serializers share one pattern: a failure is logged and the project
            // file is still completed without that table.
            try
            {
                DeviceRegistrySerializer.Write(node, m_deviceRegistry);
            }
            catch (Exception ex)
            {
                Log.Error("Could not save device registry", ex);
            }
            try
            {
                SentryRuleSetSerializer.Write(node, m_ruleStore);
            }
            catch (Exception ex)
            {
                Log.Error("Could not save Sentry rules", ex);
            }
            try
            {
                RdmPollConfigSerializer.Write(node, m_pollConfig);
            }
            catch (Exception ex)
            {
                Log.Error("Could not save RDM poll config", ex);
            }

            try
            {
                DeviceAssignmentTableSerializer.Write(node, m_deviceManager?.Assignments);
            }
            catch (Exception ex)
            {
                Log.Error("Could not save device assignments", ex);
            }
            try
            {
                ProjectControllerTableSerializer.Write(node, m_deviceManager?.ProjectControllers);
            }
            catch (Exception ex)
            {
                Log.Error("Could not save device manager node list", ex);
            }
        }

        /// <summary>
        /// Writes one "led" element per palette entry with its type name, intensity and
        /// temperature; after initLedPreviewColors that is five elements.
        /// </summary>
        private void saveLEDPreviewColors(XmlNode node) {
            foreach (var type in m_ledPreviewColors) {
                var ledNode = XmlHelpers.createChild(node, "led");
                XmlHelpers.setAttribute(ledNode, "type", type.Key.ToString());
                XmlHelpers.setAttribute(ledNode, "intensity", type.Value.Intensity);
                XmlHelpers.setAttribute(ledNode, "temperature", type.Value.Temperature);
            }
        }

        /// <summary>
        /// Restores palette values written by saveLEDPreviewColors. Elements not named "led", type
        /// names that do not parse, and types with no palette entry are skipped. An empty node
        /// resets every entry to its defaults; a non-empty node that lists only some types leaves
        /// the others at the values they held before the call.
        /// </summary>
        private void loadLEDPreviewColors(XmlNode node) {
            if (node.ChildNodes.Count > 0) {
                foreach (XmlNode ledNode in node.ChildNodes) {
                    if (ledNode.Name != "led")
                        continue;
                    // The type is written with ToString in saveLEDPreviewColors, so Enum.TryParse
                    // reads back the same name.
                    if (!Enum.TryParse<StripFixture.ELEDType>(XmlHelpers.getMandatoryAttributeAsString(ledNode, "type"), out var type))
                        continue;
                    if (!m_ledPreviewColors.TryGetValue(type, out var color))
                        continue;
                    var intensity = XmlHelpers.getMandatoryAttributeAsFloat(ledNode, "intensity");
                    var kelvin = XmlHelpers.getMandatoryAttributeAsFloat(ledNode, "temperature");
                    // Going through the setters recomputes C1–C3 for this entry straight away.
                    color.Intensity = intensity;
                    color.Temperature = kelvin;
                }
            } else {
                // Reset to default if no saved values exist
                initLedPreviewColors();
            }
        }

        /// <summary>
        /// Loads a project over the current one. m_isPaused is set directly, so the play clock is
        /// not stopped, while the finally uses the Paused setter, which cancels any step and starts
        /// the clock; load therefore always ends unpaused, even if the console was paused before.
        /// Progress is split by offset and scale: media from 0 with 0.5, 2D stages from 50 with
        /// 0.25, or 0.5 when there is no "stages3d" node, and 3D stages from 75 with 0.25.
        /// </summary>
        public void load(XmlNode node, WorkProgress progress) {
            try {
                m_isPaused = true;

                var loadedStage3D = false;

                IsDMXOutputActive = true;
                m_player.DesiredFramesPerSecond = XmlHelpers.getMandatoryAttributeAsInt(node, "desiredfps");
                IsStagesAccessRestricted = XmlHelpers.getOptionalAttributeAsBool(node, "restrictaccessfromstagelocks", false);
                MasterOpacity = XmlHelpers.getOptionalAttributeAsDouble(node, "mastertransparency", 1);
                MasterSpeed = XmlHelpers.getOptionalAttributeAsDouble(node, "masterspeed", 1);
                m_masterTempo?.load(node);

                // Media loads while both locks are held. The stage lock is then released;
                // deleteAllStages and addStage take it again themselves while the media lock stays
                // held.
                lock (m_mediaLock) {
                    lock (m_stages) {
                        var mediaWorkProgress = new WorkProgress();
                        mediaWorkProgress.Parent = progress;
                        mediaWorkProgress.setParentTransform(0, 0.5);
                        m_mediaManager.load(XmlHelpers.getMandatoryChild(node, "media"), mediaWorkProgress);
                    }
                    progress.SubTitle = Localizer.T("Intern.SubLoadingStages", "Chargement des linéaires...");

                    // Existing stages are deleted before loading, so a load replaces the project
                    // rather than adding to it.
                    deleteAllStages();
                    var n = XmlHelpers.getOptionalChild(node, "stages3d");
                    var stagesWorkProgress = new WorkProgress();
                    stagesWorkProgress.Parent = progress;
                    stagesWorkProgress.setParentTransform(50, n == null ? .5 : .25);
                    // Besides adding stages, loadStages returns the converted old-format schedules
                    // grouped by their stage; they are turned into sequence groups below.
                    loadStages(XmlHelpers.getMandatoryChild(node, "stages"), out var lookup, stagesWorkProgress);

                    // Each later step checks cancellation, so a cancel stops further work and the
                    // check after the sequences resets everything through newProject.
                    if (!progress.IsCancelled && n != null) {
                        progress.SubTitle = Localizer.T("Intern.SubLoading3DStages", "Chargement des linéaires 3D...");
                        var stages3DWorkProgress = new WorkProgress();
                        stages3DWorkProgress.Parent = progress;
                        stages3DWorkProgress.setParentTransform(75, 0.25);
                        loadStage3Ds(n, stages3DWorkProgress);
                        loadedStage3D = m_stage3Ds.Count > 0;
                    }

                    // Voxel stages load after the 2D stages; each gets EvaluateLock, and adding
                    // one registers its slice stages through addStage.
                    if (!progress.IsCancelled && XmlHelpers.getOptionalChild(node, "voxelstages") is { } voxelStagesNode)
                        loadVoxelStages(voxelStagesNode);

                    // Without a "stagesequences" node the groups are reset, so groups from the
                    // previous project do not survive the load.
                    if (!progress.IsCancelled) {
                        var sequencesNode = XmlHelpers.getOptionalChild(node, "stagesequences");
                        if (sequencesNode != null) {
                            progress.SubTitle = Localizer.T("Intern.SubLoadingSequences", "Chargement des séquences...");
                            SequenceManager.load(sequencesNode);
                        } else {
                            SequenceManager.resetGroups();
                        }

                        // Each stage that had old schedules becomes a new group named after the
                        // stage and holding only that stage. Every converted sequence is saved
                        // into a throwaway XmlDocument node and loaded into the new group's
                        // sequence with the same Id.
                        if (lookup.Any()) {
                            progress.SubTitle = Localizer.T("Intern.SubLoadingFromOldSchedules", "On convertit les programmations en séquences...");
                            foreach (var group in lookup) {
                                var newGroup = new StagesGroup(this);
                                newGroup.Name = group.Key.Name;
                                newGroup.Stages = new Stage[] { group.Key };
                                foreach (var sequence in group) {
                                    var node2 = XmlHelpers.createChild(new XmlDocument(), "sequence");
                                    sequence.save(node2);
                                    newGroup.StagesSequences.Sequences[sequence.Id].load(node2, true);
                                }
                                SequenceManager.addGroup(newGroup);
                            }
                        }
                    }

                    // newProject empties whatever was loaded so far; the finally still runs and
                    // unpauses.
                    if (progress.IsCancelled) {
                        newProject();
                        return;
                    }

                    // These are read with getMandatoryChild, unlike most later sections, which
                    // tolerate their absence.
                    m_outputManager.load(XmlHelpers.getMandatoryChild(node, "outputmanager"));
                    m_inputManager.load(XmlHelpers.getMandatoryChild(node, "inputmanager"));

                    loadLEDPreviewColors(XmlHelpers.getOrCreateChild(node, "ledpreviewcolors"));

                    // The registry, rules and poll config are read into the existing store
                    // objects, then the rule engine, heartbeat and poll service reset their
                    // runtime state to match what was loaded.
                    DeviceRegistrySerializer.ReadDeferred(node, m_deviceRegistry);
                    SentryRuleSetSerializer.ReadDeferred(node, m_ruleStore);
                    RdmPollConfigSerializer.ReadDeferred(node, m_pollConfig);
                    DeviceAssignmentTableSerializer.Read(node, m_deviceManager?.Assignments);
                    ProjectControllerTableSerializer.Read(node, m_deviceManager?.ProjectControllers);
                    m_sentryEngine?.ResetAlertState();
                    m_gatewayHeartbeat?.ResetObservationWindow();
                    m_pollService?.ResetState();

                    // Raised only after the whole load succeeded and at least one 3D stage was
                    // added.
                    if (loadedStage3D)
                        LegacyStage3DContentLoaded?.Invoke();
                }
            } finally {
                Paused = false;
            }
        }

        /// <summary>
        /// Loads each "stage" child and collects its converted schedules. Progress is based on the
        /// index among all child nodes, non-stage ones included: with four children the third sets
        /// 50 percent, and its own progress is scaled by 0.25 from 50. An exception in
        /// error-tolerant mode becomes a warning and the next child is read; otherwise it
        /// propagates.
        /// </summary>
        private void loadStages(XmlNode node, out ILookup<Stage, StagesSequence> lookup, WorkProgress progress) {
            var count = node.ChildNodes.Count;
            var n = 0;
            var list = new List<Tuple<Stage, StagesSequence>>();
            foreach (XmlNode childNode in node) {
                if (progress.IsCancelled)
                    break;
                if (childNode.Name == "stage") {
                    progress.Percent = (int)(n / (double)count * 100);
                    try {
                        var stageWorkProgress = new WorkProgress {
                            Parent = progress,
                            ParentScale = 1 / (double)count,
                            ParentOffset = progress.Percent
                        };
                        var stage = Stage.load(childNode, -1, -1, Stage.EScaleMode.none, MediaManager,
                                               false, m_mediaManager.BaseDir, stageWorkProgress);
                        // addStage runs before schedule conversion, so in tolerant mode a
                        // conversion failure leaves the stage loaded without its old schedules.
                        addStage(stage);

                        var n2 = XmlHelpers.getOptionalChild(childNode, "schedules");
                        if (n2 != null) {
                            list.AddRange(OldScheduleToSequenceConverter.load(n2, stage, m_mediaManager)
                                              .Select(sequence => Tuple.Create(stage, sequence)));
                        }
                    }
                    catch (Exception ex) {
                        if (progress.IsErrorTolerant)
                            progress.logWarning(Constants.formatException(ex, "Impossible de charger le linéaire"));
                        else
                            throw;
                    }
                }
                ++n;
            }
            // Stages without schedules do not appear in the lookup; with no schedules at all it is
            // empty and load skips the conversion.
            lookup = list.ToLookup(m => m.Item1, m => m.Item2);
        }

        /// <summary>
        /// Same index-based progress and error tolerance as loadStages, for "stage3d" children;
        /// each child's progress is set to 100 once it has loaded.
        /// </summary>
        private void loadStage3Ds(XmlNode node, WorkProgress progress) {
            var count = node.ChildNodes.Count;
            var n = 0;
            foreach (XmlNode childNode in node) {
                if (progress.IsCancelled)
                    break;
                if (childNode.Name == "stage3d") {
                    progress.Percent = (int)(n / (double)count * 100);
                    try {
                        var stage3DWorkProgress = new WorkProgress {
                            Parent = progress,
                            ParentScale = 1 / (double)count,
                            ParentOffset = progress.Percent
                        };
                        var stage = new ThreeD.Stage3D(this);
                        stage.load(childNode, stage3DWorkProgress);
                        addStage3D(stage);
                        stage3DWorkProgress.Percent = 100;
                    }
                    catch (Exception ex) {
                        if (progress.IsErrorTolerant)
                            progress.logWarning(Constants.formatException(ex, "Impossible de charger le linéaire"));
                        else
                            throw;
                    }
                }
                ++n;
            }
        }

        /// <summary>
        /// Unlike the 2D and 3D loaders this one has no progress reporting and no cancellation
        /// check, and a failing voxel stage is always logged and skipped, whatever the progress's
        /// error tolerance.
        /// </summary>
        private void loadVoxelStages(XmlNode node) {
            foreach (XmlNode childNode in node) {
                if (childNode.Name != "voxelstage")
                    continue;
                try {
                    var voxelStage = new VoxelStage(EvaluateLock);
                    voxelStage.load(childNode);
                    addVoxelStage(voxelStage);
                } catch (Exception ex) {
                    Log.Error("Impossible de charger le voxel stage", ex);
                }
            }
        }

        /// <summary>
        /// The lock is re-entrant, so deleteStage and the other delete methods can take it again
        /// inside.
        /// </summary>
        private void deleteAllStages() {
            lock (m_stages) {
                var n = m_stages.Count;
                // The count is fixed first and the head deleted each time, because deleteStage
                // removes from the same list a foreach would be walking.
                for (var index = 0; index < n; ++index)
                    deleteStage(m_stages[0]);
                // The 3D and voxel lists are copied with ToList because their delete methods
                // remove from them. deleteStage ignores a stage that is already gone, so a slice
                // stage removed above is not deleted twice if its voxel stage reports it again.
                foreach (var stage3D in m_stage3Ds.ToList())
                    deleteStage3D(stage3D);
                foreach (var voxelStage in m_voxelStages.ToList())
                    deleteVoxelStage(voxelStage);
            }
        }
        #endregion

        public SubsystemStatus Status => m_status;

        SubsystemStatus m_status = new SubsystemStatus();
        SystemInfo m_systemInfo;
        public SystemInfo SystemInfo => m_systemInfo;

        DateTimeManager m_dateTimeManager;

        public DateTimeManager DateTimeManager => m_dateTimeManager;

        MediaManager m_mediaManager;
        public MediaManager MediaManager => m_mediaManager;

        OutputManager m_outputManager;
        public OutputManager OutputManager => m_outputManager;

        InputManager m_inputManager;

        public InputManager InputManager => m_inputManager;

        Player m_player;
        public Player Player => m_player;

        CITPServer m_citpServer;
        public CITPServer CITPServer => m_citpServer;

        StageMerger m_stageMerger = new StageMerger();
        public StageMerger StageMerger { get => m_stageMerger; set => m_stageMerger = value; }

        MidiManager m_midiManager;
        public MidiManager MidiManager => m_midiManager;

        SequenceManager m_sequenceManager;
        public SequenceManager SequenceManager => m_sequenceManager;

        MasterTempo m_masterTempo;
        public MasterTempo MasterTempo => m_masterTempo;

        /// <summary>
        /// Ignored while the tempo's Source is anything other than its default value, so a manual
        /// BPM cannot override another source; otherwise sets BPM and makes every group's performer
        /// follow the master tempo.
        /// </summary>
        public void setMasterTempo(double bpm) {
            if (m_masterTempo == null)
                return;
            if (m_masterTempo.Source != default)
                return;
            m_masterTempo.BPM = bpm;
            engageTempoFollowingOnActivePerformers();
        }

        /// <summary>
        /// Same gate as setMasterTempo: a tap is applied only while Source has its default value,
        /// then every performer is made to follow.
        /// </summary>
        public void tapMasterTempo() {
            if (m_masterTempo == null)
                return;
            if (m_masterTempo.Source != default)
                return;
            m_masterTempo.Tap();
            engageTempoFollowingOnActivePerformers();
        }

        private void engageTempoFollowingOnActivePerformers() {
            // ToList snapshots the groups so a group added during the loop does not break the
            // enumeration.
            foreach (var stagesGroup in m_sequenceManager.Groups.ToList())
                stagesGroup.Performer.followMasterTempo();
        }

        AudioInput m_audioInput;

        public AudioInput AudioInput => m_audioInput;
        public AudioBeatEngine AudioBeatEngine => m_audioInput?.BeatEngine;

        // The beat detector currently feeding the master tempo. Tracked so
        // the per-tick pump can detach the old detector and attach a new
        // one when AudioBeatEngine swaps its detector instance.
        IBeatDetectorOutput m_attachedBeat;

        // Set after the first audio→master-tempo pump throws, so a sustained
        // failure is logged only once.
        bool m_audioTempoPumpFailed;

        // Pull-based; called once per evaluate() iteration. Resolves the
        // audio engine's beat output via property access each tick, so a
        // swapped detector is picked up on the next frame. Skips the pump
        // when no engine exists yet.
        void pumpAudioTempo() {
            var engine = m_audioInput != null ? m_audioInput.BeatEngine : null;
            if (engine == null)
                return;
            try {
                var beat = engine.Beat;
                // Compared by reference: the same detector object is not attached again, while a
                // swapped detector is attached once and remembered.
                if (!ReferenceEquals(beat, m_attachedBeat)) {
                    m_attachedBeat = beat;
                    if (m_masterTempo != null)
                        m_masterTempo.setAudioSource(beat);
                }
                if (m_masterTempo != null) {
                    // Recomputed every tick from the engine's DetectionSpeed, so a change of that
                    // setting reaches the master tempo on the next frame.
                    m_masterTempo.AudioConfirmDwellSeconds =
                        MasterTempo.audioConfirmSecondsFor(engine.DetectionSpeed);
                    if (BeatTrace.Enabled) {
                        // Before/after the pump so the trace shows what the
                        // audio candidate did to the master, not just the
                        // candidate's own state.
                        double beforeBpm = m_masterTempo.BPM;
                        m_masterTempo.pumpAudioTempo();
                        if (m_masterTempo.BPM != beforeBpm) {
                            FormattableString message =
                                $"MasterTempo.AudioIngress master {beforeBpm:0.0}->{m_masterTempo.BPM:0.0} candidate={m_masterTempo.AudioBpm:0.0} confidence={m_masterTempo.AudioConfidence:0.00}";
                            BeatTrace.Write(message);
                        }
                    }
                    else
                        m_masterTempo.pumpAudioTempo();
                }
            }
            catch (Exception ex) {
                // Nothing in this class clears the flag, so after the first logged failure later
                // failures are swallowed without logging.
                if (!m_audioTempoPumpFailed) {
                    m_audioTempoPumpFailed = true;
                    Log.Error("Master tempo: audio pump failed", ex);
                }
            }
        }

        public EventHandling.ApplicationEventHandler EventHandler => m_eventHandler;

        LicenceManager m_licenceManager;
        /// <summary>
        /// Swapping the licence manager moves the LicenseStatusChanged subscription from the old
        /// manager to the new one, then updates the diagnostics email, analytics entitlements and
        /// telemetry consent from the new status. It does not start or stop the RDM or portal
        /// services; start() and onLicenseEntitlementChanged do. Setting the same instance again
        /// does nothing.
        /// </summary>
        public LicenceManager LicenceManager
        {
            get => m_licenceManager;
            set
            {
                if (ReferenceEquals(m_licenceManager, value))
                    return;

                if (m_licenceManager != null)
                    m_licenceManager.LicenseStatusChanged -= onLicenseEntitlementChanged;

                m_licenceManager = value;

                if (m_licenceManager != null)
                    m_licenceManager.LicenseStatusChanged += onLicenseEntitlementChanged;

                try { Diagnostics.IdentifiedDiagnostics.SetLicenseEmail(m_licenceManager?.CurrentStatus?.Claims?.Email); }
                catch { /* diagnostic decoration shouldn't take down licence binding */ }

                pushLicenseEntitlementsToAnalytics(m_licenceManager?.CurrentStatus);

                // The consent rule closes over this local copy, so it keeps reading the manager
                // bound by this assignment; a later assignment installs a new rule.
                var licenceManager = m_licenceManager;
                Diagnostics.Analytics.TelemetryConsent.IsRequiredByLicence = () =>
                    licenceManager?.CurrentStatus?.IsFreeEdition == true;

                // The licence decides whether the optional telemetry remains
                // user-togglable or is forced off. Re-apply the effective
                // consent after every swap.
                applyTelemetryConsentFromLicence();
            }
        }

        /// <summary>
        /// Re-applies the effective anonymous-usage telemetry consent to the
        /// analytics service. Called whenever the licence binding or the
        /// licence status changes.
        /// </summary>
        private static void applyTelemetryConsentFromLicence()
        {
            // Reads the effective consent through TelemetryConsent, which uses the
            // IsRequiredByLicence rule installed by the LicenceManager setter.
            try { Diagnostics.Analytics.Analytics.SetConsent(Diagnostics.Analytics.TelemetryConsent.EffectiveAnonymousUsageEnabled); }
            catch { /* telemetry must never affect licence handling */ }
        }

        /// <summary>
        /// Sends the licensed bundles as a sorted, comma-joined list together with the universe
        /// limit. For example, Sentry plus RemoteControl gives "remotecontrol,sentry" and neither
        /// gives "None". A null status sends nothing.
        /// </summary>
        private static void pushLicenseEntitlementsToAnalytics(LicenseStatus status)
        {
            try
            {
                if (status == null)
                    return;
                var bundles = new List<string>(2);
                if (status.Sentry)
                    bundles.Add("sentry");
                if (status.RemoteControl)
                    bundles.Add("remotecontrol");
                bundles.Sort(StringComparer.Ordinal);
                var bundleHeader = bundles.Count == 0
                    ? "None"
                    : string.Join(",", bundles);
                Diagnostics.Analytics.Analytics.UpdateLicense(bundleHeader, status.MaxDmxUniverses);
            }
            catch { /* telemetry must never affect licence handling */ }
        }

        /// <summary>
        /// Applies a licence status change while running. Sentry starts or stops the rule engine,
        /// poll service and heartbeat, each in its own try so one failure does not block the
        /// others. The portal runs when Sentry or Device Manager is licensed, but only its Start or
        /// Stop is called here; the history stores and registry subscriptions are set up in
        /// start(). Every step is wrapped so one failure cannot stop the rest.
        /// </summary>
        private void onLicenseEntitlementChanged(object sender, LicenseStatus status)
        {
            try
            {
                try { Diagnostics.IdentifiedDiagnostics.SetLicenseEmail(status?.Claims?.Email); }
                catch { /* diagnostic decoration shouldn't take down licence binding */ }

                pushLicenseEntitlementsToAnalytics(status);
                applyTelemetryConsentFromLicence();
                if (status?.Sentry == true)
                {
                    try { m_sentryEngine?.Start(); } catch { /* already running */ }
                    try { m_pollService?.Start(); } catch { /* already running */ }
                    try { m_gatewayHeartbeat?.Start(); } catch { /* already running */ }
                }
                else
                {
                    try { m_sentryEngine?.Stop(); } catch { }
                    try { m_pollService?.Stop(); } catch { }
                    try { m_gatewayHeartbeat?.Stop(); } catch { }
                }

                try
                {
                    var portalLicensed = status?.Sentry == true || (status?.DeviceManager ?? false);
                    if (portalLicensed)
                        m_remoteAccess?.Start();
                    else
                        m_remoteAccess?.Stop();
                }
                catch (Exception ex)
                {
                    Log.Error("Remote access portal could not be started or stopped following a licence change", ex);
                }

                // Losing RemoteControl turns off OSC, HTTP, DMX and OS2L input and CITP, on the UI
                // thread, each in its own try. Regaining the entitlement does not turn them back
                // on.
                if (status?.RemoteControl != true)
                {
                    UiDispatch.CheckBeginInvokeOnUI(() =>
                    {
                        try { m_inputManager.IsOSCInputEnabled = false; } catch { }
                        try { m_inputManager.IsHTTPInputEnabled = false; } catch { }
                        try { m_inputManager.DMXInputMode = InputManager.EInputMode.none; } catch { }
                        try { m_inputManager.IsOS2LInputEnabled = false; } catch { }
                        try { m_citpServer.IsEnabled = false; } catch { }
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error("Licence state change failed to apply", ex);
            }
        }

        #region Remote access and devices
        public DeviceRegistry DeviceRegistry => m_deviceRegistry;
        public RemoteAccessServer RemoteAccess => m_remoteAccess;
        public RemoteAccessConfigStore RemoteAccessConfig => m_remoteAccessConfig;
        public ServiceUserStore ServiceUsers => m_serviceUsers;
        public ServiceSessionManager ServiceSessions => m_serviceSessions;
        public ServiceAuditLog ServiceAudit => m_serviceAudit;
        public RemoteServiceRegistry ServiceRegistry => m_serviceRegistry;
        public AlertHistoryStore AlertHistory => m_alertHistory;
        public SensorHistoryStore SensorHistory => m_sensorHistory;

        /// <summary>
        /// Registers two remote services, each with a licence check read on every call and a
        /// callback that maps its routes over the shared stores. MaxMonitoredDevices falls back to
        /// int.MaxValue when SentryDeviceLimit is unset, and IdentifyGateway sends the "identify"
        /// command through the device manager's driver.
        /// </summary>
        private void buildRemoteAccessServices() {
            m_serviceRegistry.Register(new RemoteServiceDescriptor("sentry", "Sentry", "RDM monitoring and alerts",
                () => m_licenceManager?.CurrentStatus?.Sentry ?? false,
                group => {
                    SentryRoutes.Map(group, new SentryRoutesContext {
                        Registry = m_deviceRegistry,
                        Poll = m_pollService,
                        Control = m_rdmControlService,
                        Rules = m_ruleStore,
                        Alerts = m_alertHistory,
                        History = m_sensorHistory,
                        Audit = m_serviceAudit,
                        Events = m_serviceEvents,
                        IsContentActive = () => m_outputManager?.ArtnetOutputServer?.IsContentActive ?? false,
                        MaxMonitoredDevices = () => SentryDeviceLimit?.Invoke() ?? int.MaxValue,
                        IdentifyGateway = (gatewayKey, cancellationToken) =>
                            m_deviceManager.Driver.SendCommandAsync(gatewayKey, "identify", cancellationToken)
                    });
                },
                "sentry"));

            m_serviceRegistry.Register(new RemoteServiceDescriptor("devicemanager", "Device Manager", "Node inventory and assignments",
                () => m_licenceManager?.CurrentStatus?.DeviceManager ?? false,
                group => {
                    DeviceManagerRoutes.Map(group, new DeviceManagerRoutesContext {
                        Registry = m_deviceRegistry,
                        Manager = m_deviceManager,
                        Audit = m_serviceAudit,
                        Events = m_serviceEvents,
                        IsContentActive = () => m_outputManager?.ArtnetOutputServer?.IsContentActive ?? false
                    });
                },
                "devicemanager"));
        }

        /// <summary>
        /// When left null, the Sentry routes treat the device count as unlimited through the
        /// fallback in buildRemoteAccessServices.
        /// </summary>
        public Func<int> SentryDeviceLimit { get; set; }

        /// <summary>
        /// Passed to the sensor history as IsRuleCovered. Returns true if any enabled rule whose
        /// Kind and Subject are their default values matches the device's scope and either names no
        /// sensor class, or the device has no reading for this sensor number, or the reading
        /// matches the class. No rules or an unknown device give false.
        /// </summary>
        private bool isSensorRuleCovered(RdmUid uid, byte sensorNumber) {
            var rules = m_ruleStore?.Rules;
            if (rules == null || rules.Count == 0)
                return false;
            if (!m_deviceRegistry.TryGetDevice(uid, out var device) || device == null)
                return false;

            var hasReading = false;
            var reading = default(SensorReading);
            var sensors = device.Sensors;
            if (sensors != null) {
                for (var i = 0; i < sensors.Count; i++) {
                    if (sensors[i].SensorNumber == sensorNumber) {
                        reading = sensors[i];
                        hasReading = true;
                        break;
                    }
                }
            }

            // The group member map is rebuilt on every call, so group edits in the rule store
            // apply at once.
            var groupMembers = buildSentryGroupMembers();
            for (var i = 0; i < rules.Count; i++) {
                var rule = rules[i];
                if (rule == null || !rule.Enabled || rule.Kind != default || rule.Subject != default)
                    continue;
                if (!SentryRuleEngine.ScopeMatches(rule, device, device.GatewayKey, device.Universe, groupMembers))
                    continue;
                if (rule.SensorClass == default || !hasReading || SentrySensorClassifier.Matches(reading, rule.SensorClass))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps each group Id to its member keys, comparing Ids and members case-insensitively.
        /// Groups with a null or empty Id are skipped, and a later group with the same Id as an
        /// earlier one replaces it: "Rack" then "rack" keeps only the second group's members.
        /// </summary>
        private Dictionary<string, HashSet<string>> buildSentryGroupMembers() {
            var members = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var groups = m_ruleStore?.Groups;
            if (groups == null)
                return members;
            for (var i = 0; i < groups.Count; i++) {
                var group = groups[i];
                if (group == null || string.IsNullOrEmpty(group.Id))
                    continue;
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var groupMembers = group.Members;
                if (groupMembers != null) {
                    for (var j = 0; j < groupMembers.Count; j++)
                        set.Add(groupMembers[j]);
                }
                members[group.Id] = set;
            }
            return members;
        }

        /// <summary>
        /// These three handlers only publish a topic name with no payload; they are attached in
        /// start() when the portal is licensed and detached in stop().
        /// </summary>
        private void onRegistryChangedForPortal(object sender, DeviceChangedEventArgs e)
            => m_serviceEvents.Publish("devices", null);

        private void onRegistryGatewayChangedForPortal(object sender, GatewayChangedEventArgs e)
            => m_serviceEvents.Publish("gateways", null);

        private void onRegistryBulkChangedForPortal(object sender, EventArgs e)
            => m_serviceEvents.Publish("registry", null);

        public RdmManager RdmManager => m_rdmManager;
        public RuleStore RuleStore => m_ruleStore;
        public SentryRuleEngine SentryEngine => m_sentryEngine;
        public RdmPollService RdmPollService => m_pollService;
        public GatewayHeartbeat GatewayHeartbeat => m_gatewayHeartbeat;
        public DeviceManagerService DeviceManager => m_deviceManager;
        public RdmControlService RdmControlService => m_rdmControlService;
        public RdmPollConfigStore RdmPollConfig => m_pollConfig;
        public ISentrySecretStore SentrySecretStore => m_sentrySecrets;
        #endregion

        /// <summary>
        /// Brings the console up. Adapters are scanned before the output manager starts on them,
        /// and the RDM manager attaches only after that, when the ArtNet output server may exist.
        /// Each Sentry service and the portal start in their own try, so a failure is logged and
        /// start() continues. CITP, date-time and the UI probe start synchronously; the rest runs
        /// on a background task that is not kept, so its exceptions do not reach the caller.
        /// </summary>
        public void start() {
            m_networkManager.scanForAdapters();
            m_outputManager.start(m_networkManager.NetworkAdapters);

            try
            {
                var artServer = m_outputManager.ArtnetOutputServer;
                if (artServer != null)
                    m_rdmManager.Attach(artServer);
            }
            catch (Exception ex)
            {
                Log.Error("RDM manager could not be attached to the ArtNet output server", ex);
            }

            try
            {
                if (m_licenceManager?.CurrentStatus?.Sentry == true)
                    m_sentryEngine?.Start();
            }
            catch (Exception ex)
            {
                Log.Error("Sentry engine could not be started, the portal remains available to the operator", ex);
            }

            try
            {
                if (m_licenceManager?.CurrentStatus?.Sentry == true)
                    m_pollService?.Start();
            }
            catch (Exception ex)
            {
                Log.Error("RDM poll service could not be started, polling and device addition stay off until restart", ex);
            }

            try
            {
                if (m_licenceManager?.CurrentStatus?.Sentry == true)
                    m_gatewayHeartbeat?.Start();
            }
            catch (Exception ex)
            {
                Log.Error("Gateway heartbeat could not be started, the armed/idle portal signal stays idle", ex);
            }

            try
            {
                // Sentry and a standalone DeviceManager licence both open the
                // portal; each service's routes follow its own licence.
                var portalLicensed = m_licenceManager?.CurrentStatus?.Sentry == true ||
                                     m_licenceManager?.CurrentStatus?.DeviceManager == true;
                if (portalLicensed)
                {
                    // History, sensor sampling and registry notifications are set up only on this
                    // path; a later licence change starts the server without redoing them.
                    m_alertHistoryHandler = m_alertHistory.Attach(m_sentryEngine);
                    m_alertHistory.Start();
                    var rac = m_remoteAccessConfig.Current;
                    m_sensorHistory.Registry = m_deviceRegistry;
                    m_sensorHistory.SampleIntervalSeconds = rac.SensorSampleIntervalSeconds;
                    m_sensorHistory.RetentionDays = rac.SensorHistoryRetentionDays;
                    // The cast to long comes before the multiplication, so a budget of 4096 MB
                    // becomes 4,294,967,296 bytes instead of overflowing int.
                    m_sensorHistory.DiskBudgetBytes = (long)rac.HistoryDiskBudgetMegabytes * 1024 * 1024;
                    // Method group conversion: the sensor history calls isSensorRuleCovered
                    // directly with a device UID and sensor number.
                    m_sensorHistory.IsRuleCovered = isSensorRuleCovered;
                    m_sensorHistory.Start();
                    m_deviceRegistry.DeviceChanged += onRegistryChangedForPortal;
                    m_deviceRegistry.GatewayChanged += onRegistryGatewayChangedForPortal;
                    m_deviceRegistry.BulkChanged += onRegistryBulkChangedForPortal;
                    m_serviceAudit.ApplyRetention(rac.AuditRetentionDays);
                    m_alertHistory.ApplyRetention(rac.AlertRetentionDays);
                    m_remoteAccess.Start();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Remote access portal could not be started, RDM control, device assignments, node limit and firmware upgrade remain available to the operator", ex);
            }

            m_citpServer.start(m_networkManager.NetworkAdapters);
            m_dateTimeManager.start();
            startUiProbe();

            // Services that need not be ready before the UI is interactive
            // start in the background.
            Task.Run(() =>
            {
                m_networkManager.start();
                m_audioInput.start();
                m_renderBackend.Start();
                m_player.start();
                m_midiManager.start();
            });
        }

        /// <summary>
        /// Shutdown runs in a fixed order: portal and history, then device services, then the
        /// engine, I/O and audio. The first two groups share one try each, so a throw skips the
        /// rest of that group; the last three disposals have their own try.
        /// </summary>
        public void stop() {
            // Portal first: the listener stops accepting before the poll
            // service and registry it observes are torn down.
            try
            {
                m_remoteAccess?.Stop();
                m_deviceRegistry.DeviceChanged -= onRegistryChangedForPortal;
                m_deviceRegistry.GatewayChanged -= onRegistryGatewayChangedForPortal;
                m_deviceRegistry.BulkChanged -= onRegistryBulkChangedForPortal;
                if (m_alertHistoryHandler != null && m_sentryEngine != null)
                {
                    // The handler returned by Attach is removed and cleared, so a second stop()
                    // does not try again.
                    m_sentryEngine.AlertRaised -= m_alertHistoryHandler;
                    m_alertHistoryHandler = null;
                }
                m_sensorHistory?.Dispose();
                m_alertHistory?.Dispose();
                m_serviceEvents?.Dispose();
                m_remoteAccess?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error("Remote access portal could not be stopped during shutdown", ex);
            }

            // The control service goes before the heartbeat, poll service and device manager it
            // was built over.
            try
            {
                m_rdmControlService?.Dispose();
                m_gatewayHeartbeat?.Dispose();
                m_pollService?.Dispose();
                m_deviceManager?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error("Device manager services could not be stopped during shutdown", ex);
            }
            m_networkManager.stop();
            m_player.stop();
            m_stageMerger.stopMonitorPump();
            m_integrityProbes.Dispose();
            m_uiProbe?.Dispose();
            m_renderBackend.Dispose();
            m_mediaManager.stop();
            m_outputManager.stop();
            m_inputManager.stop();
            m_citpServer.Dispose();

            m_audioInput.stop();
            m_midiManager.stop();
            m_masterTempo?.Dispose();
            try { m_audioInput?.Dispose(); } catch (Exception ex) { Log.Error("Console.stop could not dispose audio input", ex); }
            try { m_rdmManager?.Dispose(); } catch (Exception ex) { Log.Error("Console.stop could not dispose RDM manager", ex); }
            try { m_sentryEngine?.Dispose(); } catch (Exception ex) { Log.Error("Console.stop could not dispose sentry engine", ex); }
        }

        /// <summary>
        /// A manual date-time change is passed to every group's performer under the stage lock, so
        /// evaluate() does not run at the same moment.
        /// </summary>
        void m_dateTimeManager_AddedMinutesChanged(DateTimeManager manager) {
            lock (m_stages)
                foreach (var stagesGroup in m_sequenceManager.Groups)
                    stagesGroup.Performer.onDateTimeManuallyChanged(manager.DateTime);
        }

        #region Leds Preview Color

        /// <summary>
        /// Preview colour for one LED type: three RGB components, C1 to C3, computed from a
        /// colour-temperature chroma scaled by intensity and a per-component multiplier, with
        /// defaults that reset() can restore.
        /// </summary>
        public class LEDPreviewColorInfo {
            #region Fields

            float m_rMult;
            float m_gMult;
            float m_bMult;

            /// <summary>
            /// The initial values match those the palette entries are given, so the constructor's
            /// first updateComponents already yields the neutral-white result.
            /// </summary>
            float m_intensity = 1.0f;
            float m_temperature = 6600.0f;

            float m_defIntensity = 1.0f;
            float m_defTemperature = 6600.0f;

            public Constants.RGB C1;
            public Constants.RGB C2;
            public Constants.RGB C3;
            #endregion

            #region Accessors

            public LocalizedString Name { get; set; }
            public LocalizedString Description { get; set; }

            public float Intensity {
                get => m_intensity;
                set { 
                    if(m_intensity == value)
                        return;
                    m_intensity = value;
                    updateComponents();
                }
            }

            public float Temperature {
                get => m_temperature;
                set {
                    if(m_temperature == value)
                        return;
                    m_temperature = value;
                    updateComponents();
                }
            }

            /// <summary>
            /// When set, each component is also multiplied by pure red, green or blue, keeping one
            /// channel per component; only the "last" mix entry enables it.
            /// </summary>
            bool UseRGBMult { get; set; }

            #endregion

            public LEDPreviewColorInfo(float rMult, float gMult, float bMult, bool useRGBMult = false) {
                m_rMult = rMult;
                m_gMult = gMult;
                m_bMult = bMult;
                UseRGBMult = useRGBMult;
                updateComponents();
            }


            /// <summary>
            /// At exactly 6600 K the chroma is forced to (255, 255, 255) instead of Kelvin2RGB's
            /// output, so the default temperature previews as neutral white. For the White entry at
            /// intensity 1, the three components are that chroma scaled by 0.30, 0.59 and 0.11.
            /// </summary>
            void updateComponents() {
                var chroma = ColorHelpers.Kelvin2RGB(m_temperature);
                if(m_temperature == 6600.0f)
                    chroma = new Constants.RGB(255, 255, 255);
                if(UseRGBMult) {
                    C1 = chroma.multRet(m_intensity * m_rMult).multRet(new Constants.RGB(255, 0, 0));
                    C2 = chroma.multRet(m_intensity * m_gMult).multRet(new Constants.RGB(0, 255, 0));
                    C3 = chroma.multRet(m_intensity * m_bMult).multRet(new Constants.RGB(0, 0, 255));
                }
                else {
                    C1 = chroma.multRet(m_intensity * m_rMult);
                    C2 = chroma.multRet(m_intensity * m_gMult);
                    C3 = chroma.multRet(m_intensity * m_bMult);
                }
            }

            /// <summary>
            /// Records the current values as what reset() restores; initLedPreviewColors calls it
            /// once after building the palette.
            /// </summary>
            public void saveAsDefault() {
                m_defIntensity = m_intensity;
                m_defTemperature = m_temperature;
            }

            /// <summary>
            /// Goes through the setters, so components are recomputed only when a value actually
            /// changes.
            /// </summary>
            public void reset() {
                Intensity = m_defIntensity;
                Temperature = m_defTemperature;
            }
        }
        /// <summary>
        /// Filled once in the constructor and never rebuilt; later resets change the same objects
        /// in place, so references taken through LEDColors stay valid.
        /// </summary>
        Dictionary<StripFixture.ELEDType, LEDPreviewColorInfo> m_ledPreviewColors = new Dictionary<StripFixture.ELEDType, LEDPreviewColorInfo>();
        public IEnumerable<LEDPreviewColorInfo> LEDColors => m_ledPreviewColors.Values;

        /// <summary>
        /// The first call builds five entries and records their values as defaults. Later calls,
        /// from newProject and from loading an empty palette node, reset those same objects. For
        /// example, WhiteWarm keeps only the red multiplier, at intensity 0.33 and 2700 K.
        /// </summary>
        void initLedPreviewColors() {
            if (m_ledPreviewColors.Count == 0) {
                m_ledPreviewColors.Add(StripFixture.ELEDType.White, new LEDPreviewColorInfo(0.30f, 0.59f, 0.11f) {
                    Name = new LocalizedString("interface.chroma.white", "Équilibre (blanc)"),
                    Intensity = 1.0f,
                    Temperature = 6600.0f,
                    Description = new LocalizedString("interface.chroma.whiteDesc", "Affecte le rouge, vert et bleu avec un coefficient fixe.")
                });
                m_ledPreviewColors.Add(StripFixture.ELEDType.WhiteCool, new LEDPreviewColorInfo(0.0f, 0.0f, 1.0f) {
                    Name = new LocalizedString("interface.chroma.blu", "Bleu (froid)"),
                    Intensity = 0.33f,
                    Temperature = 9000.0f,
                    Description = new LocalizedString("interface.chroma.bluDesc", "Affecte uniquement le canal bleu.")
                });
                m_ledPreviewColors.Add(StripFixture.ELEDType.WhiteNeutral, new LEDPreviewColorInfo(0.0f, 1.0f, 0.0f) {
                    Name = new LocalizedString("interface.chroma.blc", "Blanc (neutre)"),
                    Intensity = 0.33f,
                    Temperature = 6600.0f,
                    Description = new LocalizedString("interface.chroma.blcDesc", "Affecte uniquement le canal vert.")
                });
                m_ledPreviewColors.Add(StripFixture.ELEDType.WhiteWarm, new LEDPreviewColorInfo(1.0f, 0.0f, 0.0f) {
                    Name = new LocalizedString("interface.chroma.ros", "Rouge (chaud)"),
                    Intensity = 0.33f,
                    Temperature = 2700.0f,
                    Description = new LocalizedString("interface.chroma.rosDesc", "Affecte uniquement le canal rouge.")
                });
                // The entry is stored under ELEDType.last and serves as the fallback for every LED
                // type not handled explicitly in LEDPreviewColorCompsFor.
                m_ledPreviewColors.Add(StripFixture.ELEDType.last, new LEDPreviewColorInfo(1.0f, 1.0f, 1.0f, true) {
                    Name = new LocalizedString("interface.chroma.mix", "Mélange"),
                    Intensity = 1.0f,
                    Temperature = 6600.0f,
                    Description = new LocalizedString("interface.chroma.mixDesc", "Affecte le rouge, vert et bleu indépendamment.")
                });
                foreach (var color in m_ledPreviewColors.Values)
                    color.saveAsDefault();
            } else {
                foreach (var color in m_ledPreviewColors.Values)
                    color.reset();
            }
        }

        // Stage rgb space to device space
        public void LEDPreviewColorCompsFor(StripFixture.ELEDType type, out Constants.RGB c1, out Constants.RGB c2, out Constants.RGB c3) {
            switch (type) {
                case StripFixture.ELEDType.White: {
                    var color = m_ledPreviewColors[StripFixture.ELEDType.White];
                    c1 = color.C1;
                    c2 = color.C2;
                    c3 = color.C3;
                    break;
                }
                case StripFixture.ELEDType.WhiteCool: {
                    var color = m_ledPreviewColors[StripFixture.ELEDType.WhiteCool];
                    c1 = color.C1;
                    c2 = color.C2;
                    c3 = color.C3;
                    break;
                }
                case StripFixture.ELEDType.WhiteNeutral: {
                    var color = m_ledPreviewColors[StripFixture.ELEDType.WhiteNeutral];
                    c1 = color.C1;
                    c2 = color.C2;
                    c3 = color.C3;
                    break;
                }
                case StripFixture.ELEDType.WhiteWarm: {
                    var color = m_ledPreviewColors[StripFixture.ELEDType.WhiteWarm];
                    c1 = color.C1;
                    c2 = color.C2;
                    c3 = color.C3;
                    break;
                }
                case StripFixture.ELEDType.WWA:
                case StripFixture.ELEDType.WAW:
                case StripFixture.ELEDType.AWW: {
                    var chromaCool = m_ledPreviewColors[StripFixture.ELEDType.WhiteCool];
                    var chromaNeutral = m_ledPreviewColors[StripFixture.ELEDType.WhiteNeutral];
                    var chromaWarm = m_ledPreviewColors[StripFixture.ELEDType.WhiteWarm];
                    c1 = chromaWarm.C1;
                    c2 = chromaNeutral.C2;
                    c3 = chromaCool.C3;
                    break;
                }
                default: {
                    var colors = m_ledPreviewColors[StripFixture.ELEDType.last];
                    c1 = colors.C1;
                    c2 = colors.C2;
                    c3 = colors.C3;
                    break;
                }
            }
        }

        // Per-strip variant: picks up the strip's own intent first.
        // For MEW (multi-emitter white) strips with a configured EmitterPalette, blends
        // at preview time via WhiteMixer.previewChroma.
        // Falls back to the global per-LEDType palette for every other LEDType.
        public void LEDPreviewColorCompsFor(MappedString strip, out Constants.RGB c1, out Constants.RGB c2, out Constants.RGB c3) {
            if (StripFixture.isMultiEmitterWhite(strip.LEDType)
                && strip.Source != null
                && strip.Source.WhiteEmitterCCTs.Length > 0) {
                var preview = Output.WhiteMixer.previewChroma(strip.Source.WhiteEmitterCCTs, strip.TargetCCT, strip.Source.WhiteDimBehaviour);
                c1 = preview.multRet(0.30f);
                c2 = preview.multRet(0.59f);
                c3 = preview.multRet(0.11f);
                return;
            }
            LEDPreviewColorCompsFor(strip.LEDType, out c1, out c2, out c3);
        }

        #endregion

        #region stages
        /// <summary>
        /// Anyone locking this object blocks evaluate(), because evaluate() holds the same list
        /// lock for its whole evaluation phase; stages and voxel stages get it through their
        /// EvaluateLock.
        /// </summary>
        public object EvaluateLock => m_stages;

        /// <summary>
        /// Computed the same way as playTime in evaluate(), so callers and the engine agree on the
        /// playhead while stepping.
        /// </summary>
        public long PlayTimeMs => m_playTimeClock.ElapsedMilliseconds + m_stepGate.SteppedMs;

        public event EventHandler DemoBlackoutFirstStarted;
        /// <summary>
        /// Previous frame's demo blackout state, used to log only transitions rather than every
        /// frame.
        /// </summary>
        bool m_lastDemoBlackout = false;
        bool m_demoBlackoutEverStarted = false;
        /// <summary>
        /// Counts frames held in the current report second and is reset with the other per-second
        /// counters.
        /// </summary>
        int m_heldFramesThisSecond = 0;
        double m_lastTamperIntensity = 0.0;

        public RenderBackendKind RenderBackendKind => m_renderBackend.Kind;

        /// <summary>
        /// Consecutive frames with no active stage. Output stays active only while this is below
        /// twice the desired fps: at 40 fps it stops after 80 idle frames, about two seconds.
        /// </summary>
        long m_nbFramesWithoutActiveStages = 0;


        bool m_isDMXOutputActive = true;
        public event EventHandler<bool> IsDMXOutputActiveChanged;

        public bool IsDMXOutputActive {
            get => m_isDMXOutputActive;
            set {
                if(m_isDMXOutputActive == value)
                    return;

                m_isDMXOutputActive = value;
                IsDMXOutputActiveChanged?.Invoke(this, m_isDMXOutputActive);
            }
        }


        bool m_isPaused = false;
        /// <summary>
        /// There is no equality check, so every set stops or restarts the clock; unpausing also
        /// cancels any pending step.
        /// </summary>
        public bool Paused {
            get => m_isPaused;
            set {
                m_isPaused = value;
                if(m_isPaused)
                    m_playTimeClock.Stop();
                else
                {
                    // Resuming cancels any in-flight step.
                    m_stepGate.Cancel();
                    m_playTimeClock.Start();
                }
            }
        }


        public EngineStepGate StepGate => m_stepGate;

        bool m_isStagesAccessRestricted = false;
        /// <summary>
        /// Turning the restriction on or off also sets IsStagesLocked to match; IsStagesLocked can
        /// still be changed on its own afterwards.
        /// </summary>
        public bool IsStagesAccessRestricted {
            get => m_isStagesAccessRestricted;
            set {
                if(m_isStagesAccessRestricted == value)
                    return;
                m_isStagesAccessRestricted = value;
                IsStagesLocked = m_isStagesAccessRestricted;
            }
        }

        public delegate void IsStagesLockedChangedHandler(bool locked);
        public event IsStagesLockedChangedHandler IsStagesLockedChanged;
        bool m_isStagesLocked = false;
        public bool IsStagesLocked {
            get => m_isStagesLocked;
            set {
                if(m_isStagesLocked == value)
                    return;
                m_isStagesLocked = value;
                IsStagesLockedChanged?.Invoke(m_isStagesLocked);
            }
        }

        /// <summary>
        /// Holds user stages and voxel slice stages alike, since voxel stages add their slices
        /// through addStage. The flag starts true so the first frame computes the DMX channel
        /// count.
        /// </summary>
        List<Stage> m_stages = new List<Stage>();
        bool m_stageMappedStripsUpdated = true; // true so that the first frame updates the DMX channel count
        public IReadOnlyList<Stage> Stages => m_stages;

        /// <summary>
        /// Returns a new list built under the lock, so callers can enumerate it while stages are
        /// added or removed.
        /// </summary>
        public IReadOnlyList<Stage> UserStages {
            get {
                lock (m_stages)
                    return m_stages.Where(a => !a.IsManaged).ToList();
            }
        }

        /// <summary>
        /// All stages a scheduler / sequence strip targeting should offer:
        /// the visible, unlocked user stages plus the authoring stage of
        /// every <see cref="VoxelStage"/>.
        /// </summary>
        public IReadOnlyList<Stage> sequenceableStages()
        {
            // Hidden and locked stages are not offered as sequence targets;
            // managed stages are excluded through UserStages.
            var list = UserStages
                .Where(a => !a.IsHidden && !a.IsLocked)
                .ToList();
            // Authoring stages come from the voxel stages rather than from UserStages, filtered by
            // the same hidden and locked rules.
            foreach (var voxelStage in VoxelStages)
            {
                var authoring = voxelStage?.AuthoringStage;
                if (authoring != null && !authoring.IsHidden && !authoring.IsLocked)
                    list.Add(authoring);
            }
            return list;
        }

        /// <summary>
        /// Unlike sequenceableStages, hidden and locked stages are included, and every voxel
        /// authoring stage is added whatever its flags.
        /// </summary>
        public IReadOnlyList<Stage> remoteControllableStages() {
            lock (m_stages) {
                // IsManaged stages must never be flipped via the
                // remote-control surface.
                var remoteControllable = m_stages.Where(a => !a.IsManaged).ToList();
                foreach (var voxelStage in m_voxelStages)
                {
                    var authoring = voxelStage?.AuthoringStage;
                    if (authoring != null)
                        remoteControllable.Add(authoring);
                }
                return remoteControllable;
            }
        }

        /// <summary>
        /// Wires a stage into the console: shared media manager and evaluate lock, crossfade notice
        /// and strip-change subscriptions, and a forced recount of DMX channels on the next frame.
        /// StageAdded gets the new stage's index, which is always the last.
        /// </summary>
        public void addStage(Stage stage) {
            lock (m_stages) {
                m_stages.Add(stage);
                stage.MediaManager = MediaManager;
                stage.EvaluateLock = EvaluateLock;
                stage.LayerStackDroppedOnCrossfade += onStageLayerStackDropped;
                stage.MappedStripsUpdated += Stage_MappedStripsUpdated;

                m_stageMappedStripsUpdated = true;

                StageAdded?.Invoke(stage, m_stages.Count - 1);
            }
        }

        private void Stage_MappedStripsUpdated(object sender, EventArgs e)
            => m_stageMappedStripsUpdated = true;

        #region stage3d

        List<ThreeD.Stage3D> m_stage3Ds = new List<ThreeD.Stage3D>();

        public event EventHandler<ThreeD.Stage3D> Stage3DAdded;
        public event EventHandler<ThreeD.Stage3D> Stage3DDeleted;

        /// <summary>
        /// Raised when a project load finishes and at least one 3D stage was
        /// loaded from it, so the view can inform the user.
        /// </summary>
        public event Action LegacyStage3DContentLoaded;

        /// <summary>
        /// The event is raised after the lock is released, so handlers do not run while holding the
        /// stage lock.
        /// </summary>
        public void addStage3D(ThreeD.Stage3D stage) {
            lock (m_stages)
                m_stage3Ds.Add(stage);

            Stage3DAdded?.Invoke(this, stage);
        }

        /// <summary>
        /// Removing a 3D stage that is not in the list does nothing and raises no event; a removed
        /// stage is disposed inside the lock.
        /// </summary>
        public void deleteStage3D(ThreeD.Stage3D stage) {
            lock (m_stages) {
                if(!m_stage3Ds.Contains(stage))
                    return;
                m_stage3Ds.Remove(stage);
                stage.Dispose();
            }

            Stage3DDeleted?.Invoke(this, stage);
        }
        #endregion

        #region voxelstage
        public event EventHandler<VoxelStage> VoxelStageAdded;
        public event EventHandler<VoxelStage> VoxelStageDeleted;

        public IReadOnlyList<VoxelStage> VoxelStages => m_voxelStages;
        List<VoxelStage> m_voxelStages = new List<VoxelStage>();

        /// <summary>
        /// The slice events are subscribed before setLive and reslice, so any slice stage the first
        /// reslice reports is added to m_stages through addStage. The lock is re-entrant, so
        /// addStage can lock again inside.
        /// </summary>
        public void addVoxelStage(VoxelStage voxelStage)
        {
            lock (m_stages)
            {
                m_voxelStages.Add(voxelStage);
                voxelStage.SliceStageAdded += addStage;
                voxelStage.SliceStageRemoved += deleteStage;
                voxelStage.setLive(true);
                // Initial reslice once the stage is live.
                voxelStage.reslice();
                voxelStage.bindMediaManager(MediaManager);
            }

            VoxelStageAdded?.Invoke(this, voxelStage);
        }

        /// <summary>
        /// Dispose runs before the slice events are unsubscribed, so slice removals it reports
        /// still reach deleteStage. A voxel stage not in the list is ignored.
        /// </summary>
        public void deleteVoxelStage(VoxelStage voxelStage)
        {
            lock (m_stages)
            {
                if (!m_voxelStages.Contains(voxelStage))
                    return;
                m_voxelStages.Remove(voxelStage);
                voxelStage.setLive(false);
                voxelStage.Dispose();
                voxelStage.SliceStageAdded -= addStage;
                voxelStage.SliceStageRemoved -= deleteStage;
            }

            VoxelStageDeleted?.Invoke(this, voxelStage);
        }
        #endregion

        public delegate void StageDeletedHandler(Stage Stage);
        public event StageDeletedHandler StageDeleted;

        /// <summary>
        /// A stage not in the list is ignored and raises no event; otherwise StageDeleted fires
        /// after the lock is released.
        /// </summary>
        public void deleteStage(Stage stage) {
            lock (m_stages) {
                if(!m_stages.Contains(stage))
                    return;
                rawDeleteStage(stage);
            }
            StageDeleted?.Invoke(stage);
        }

        public delegate void StageAddedHandler(Stage Stage, int index);
        public event StageAddedHandler StageAdded;


        public delegate void StageBeingReplacedHandler(Stage oldStage, Stage newStage);
        public event StageBeingReplacedHandler StageBeingReplaced;

        /// <summary>
        /// Swaps a stage in place, keeping its index. stageToRemove must be in the list: otherwise
        /// IndexOf returns -1 and List.Insert throws. stageToAdd is passed as excluded so its size
        /// still counts as in use. The three events fire inside the lock, unlike deleteStage.
        /// </summary>
        public void replaceStage(Stage stageToRemove, Stage stageToAdd) {
            lock (m_stages) {
                var index = m_stages.IndexOf(stageToRemove);
                rawDeleteStage(stageToRemove, stageToAdd);

                stageToAdd.MappedStripsUpdated += Stage_MappedStripsUpdated;

                m_stages.Insert(index, stageToAdd);
                stageToAdd.MediaManager = MediaManager;

                StageBeingReplaced?.Invoke(stageToRemove, stageToAdd);
                StageDeleted?.Invoke(stageToRemove);
                StageAdded?.Invoke(stageToAdd, index);
            }
        }

        /// <summary>
        /// Shows the crossfade notice with the stage name, or an empty name when the stage is null;
        /// any exception is swallowed so the notice cannot disturb the caller.
        /// </summary>
        private void onStageLayerStackDropped(Stage stage) {
            try {
                EventHandler?.onInfo(Localizer.T("Notifications.CrossfadeStackDropTitle", "Crossfade : empilement transitoire libéré (adapté à la sortie)."),
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Localizer.T("Notifications.CrossfadeStackDroppedForStage", "{0} : empilement de couches redimensionné sur pause (silhouette de sortie)."), stage?.Name ?? ""));
            } catch { }
        }

        /// <summary>
        /// The caller holds the stage lock. Unhooks the stage, flags a channel recount, removes and
        /// disposes it, then checks its size. If no remaining stage (plus excludedStage) has the
        /// same width and height, the media manager gets the distinct sizes still in use: deleting
        /// the only 800×600 stage beside a 1920×1080 one passes just 1920×1080, while deleting one
        /// of two 1920×1080 stages passes nothing.
        /// </summary>
        void rawDeleteStage(Stage stage, Stage excludedStage = null) {
            stage.MappedStripsUpdated -= Stage_MappedStripsUpdated;
            stage.LayerStackDroppedOnCrossfade -= onStageLayerStackDropped;
            m_stageMappedStripsUpdated = true;

            m_stages.Remove(stage);
            stage.Dispose(m_outputManager);
            var otherStages = m_stages.ToList();
            if (excludedStage != null)
                otherStages.Add(excludedStage);

            // if no more stage is using that size then the media manager is told the output sizes changed
            if (!otherStages.Any(a => a.Width == stage.Width && a.Height == stage.Height)) {
                var uniqueSizes = otherStages.Select(e => new Size(e.Width, e.Height)).Distinct().ToList();
                m_mediaManager.onSomeOutputSizesRemoved(uniqueSizes);
            }
        }

        public event EventHandler<Stage> StageMoved;

        /// <summary>
        /// Removes the stage, then inserts it right after target, or first when target is null. For
        /// example, moving A after C in [A, B, C] gives [B, C, A]. StageMoved is raised outside the
        /// lock.
        /// </summary>
        public void moveStageAfter(Stage stage, Stage target) {
            lock (m_stages) {
                m_stages.Remove(stage);
                if (target != null)
                    m_stages.Insert(m_stages.IndexOf(target) + 1, stage);
                else
                    m_stages.Insert(0, stage);
            }
            StageMoved?.Invoke(this, stage);
        }

        /// <summary>
        /// Same ordering rule as moveStageAfter, but no event is raised.
        /// </summary>
        public void moveStage3DAfter(ThreeD.Stage3D stage, ThreeD.Stage3D target) {
            lock (m_stages) {
                m_stage3Ds.Remove(stage);
                if (target != null)
                    m_stage3Ds.Insert(m_stage3Ds.IndexOf(target) + 1, stage);
                else
                    m_stage3Ds.Insert(0, stage);
            }
        }
        #endregion

        #region FrameRateLimiter
        /// <summary>
        /// The limit is read from the player on each access, so a change to DesiredFramesPerSecond
        /// applies to the media manager without rebuilding the limiter.
        /// </summary>
        public class PlayerFrameRateLimiter : FrameRateLimiter
        {
            private Player m_player;
            public PlayerFrameRateLimiter(Player player) { m_player = player; }
            public int MaxFrameRate => m_player.DesiredFramesPerSecond;
        }

        #endregion

        /// <summary>
        /// One engine frame. After the tempo pump and step gate, sequences, inputs, CITP, voxel
        /// volumes, stages, performers, media and rendering are evaluated under both locks. Then,
        /// outside the locks, DMX buffers are written unless held, licence gating is applied, the
        /// output manager sends, and the per-second report runs. Phase timestamps are marked at
        /// each boundary.
        /// </summary>
        public void evaluate() {
            // The tempo pump runs before the step gate, so audio tempo keeps updating on frames
            // the gate skips.
            pumpAudioTempo();

            var stepping = false;
            // A false result skips the whole frame, with no output write and no statistics;
            // stepping is true when this frame is a single step taken while paused.
            if (!m_stepGate.TryEnterFrame(m_isPaused, out stepping))
                return;

            bool hasActiveStage = false;
            int nbActiveStages = 0;
            long startTimestamp = Stopwatch.GetTimestamp();
            m_phases.BeginFrame(startTimestamp);
            #region Evaluate
            float masterOpacity = 1.0f;
            lock (m_mediaLock) {
                lock (m_stages) {
                    m_phases.Mark(EnginePhase.Lock, Stopwatch.GetTimestamp());
                    // While stepping, the playhead includes the stepped time.
                    var playTime = m_playTimeClock.ElapsedMilliseconds + m_stepGate.SteppedMs;
                    m_sequenceManager.evaluatePerformersMediaNeeded(m_dateTimeManager.DateTime, playTime, m_dateTimeManager.IsDuringDaylight);
                    m_inputManager.evaluate();
                    m_citpServer.evaluate();
                    m_stageMerger.beforeEvaluate();

                    for (var i = 0; i < m_voxelStages.Count; i++)
                        m_voxelStages[i].tickVolume(playTime);

                    // Only stages that report needing strip evaluation are passed to the render
                    // backend; this list is rebuilt every frame.
                    List<Stage> stagesToEvaluateStrips = new List<Stage>(m_stages.Count);
                    double masterSpeed = MasterSpeed;
                    // Media needs and strip needs are evaluated for every stage before performer
                    // values and media are updated; all stages get the same play time and master
                    // speed.
                    foreach (var stage in m_stages) {
                        stage.evaluateMediaNeeded(playTime, masterSpeed);
                        if (stage.evaluateNeedToEvaluateStrips(m_stageMerger, m_outputManager)) {
                            stagesToEvaluateStrips.Add(stage);
                        }
                        if (stage.IsActive) {
                            hasActiveStage = true;
                            ++nbActiveStages;
                        }
                    }

                    m_sequenceManager.evaluatePerformersValues(playTime);
                    m_phases.Mark(EnginePhase.Show, Stopwatch.GetTimestamp());

                    m_mediaManager.evaluate();
                    m_phases.Mark(EnginePhase.Media, Stopwatch.GetTimestamp());


                    // Captured once here and reused by the write step after the locks are
                    // released, so evaluation and write use the same opacity.
                    masterOpacity = (float)MasterOpacity;
                    m_renderBackend.Evaluate(stagesToEvaluateStrips, m_stageMerger, m_phases, masterOpacity);


                    // The DMX channel count is recomputed only after a stage was added, removed,
                    // replaced or reported new mapped strips.
                    if (m_stageMappedStripsUpdated) {
                        updateDMXChannelsCountForLicense();
                        m_stageMappedStripsUpdated = false;
                    }
                }
            }

            if (hasActiveStage)
                m_nbFramesWithoutActiveStages = 0;
            else
                m_nbFramesWithoutActiveStages++;

            m_outputManager.beforeUpdatingDMXBuffers();

            #region Write output DMX buffers
            // When the held-frame scheduler says to hold, Write is skipped and the output buffers
            // keep the previous frame; the count feeds the per-second reset.
            var tamperIntensity = TamperResponse.Shared.CurrentIntensity();
            var tamperWasHeld = m_heldFrames.ShouldHold(tamperIntensity);
            if (tamperWasHeld)
            {
                // Freeze path. Output keeps the last evaluated frame.
                m_heldFramesThisSecond++;
            }
            else
            {
                m_renderBackend.Write(m_stageMerger, m_outputManager, masterOpacity);
            }
            m_lastTamperIntensity = tamperIntensity;
            m_phases.Mark(EnginePhase.Write, Stopwatch.GetTimestamp());

            // Receiving its own traffic is refused only when input and output ArtNet servers share
            // an adapter and the universe buffer at the input offset is in use.
            m_outputManager.ArtnetInputServer.AllowReceivingSameComputer = m_outputManager.ArtnetInputServer.CurNetworkAdapter != m_outputManager.ArtnetOutputServer.CurNetworkAdapter || !m_outputManager.universeBuffersFor(StripFixture.EDMXUniverseType.ArtNet)[m_outputManager.ArtnetInputServer.InputUniverseOffset].IsInUse;
            #endregion

            bool licenseDrivenBlackout = false;
            // Without a licence manager no gating applies and the content suspend override stays
            // false.
            if (m_licenceManager != null)
            {
                var status = m_licenceManager.CurrentStatus;

                // Transition detection for Server Edition Demo countdown blackout.
                bool currentDemoBlackout = m_licenceManager.IsDemoBlackoutActive;
                // Only transitions are logged; DemoBlackoutFirstStarted fires on the first
                // blackout of this Console's life and never again.
                if (currentDemoBlackout != m_lastDemoBlackout)
                {
                    m_lastDemoBlackout = currentDemoBlackout;
                    Log.Info("Server Edition Demo countdown " + (currentDemoBlackout ? "reached" : "cleared") +
                             ": applying universe allowance gating (" + m_outputManager.NbUniversesInUse() + " in use)");

                    if (currentDemoBlackout && !m_demoBlackoutEverStarted)
                    {
                        m_demoBlackoutEverStarted = true;
                        DemoBlackoutFirstStarted?.Invoke(this, EventArgs.Empty);
                    }
                }

                var gate = OutputGate.Create(
                    isFunctional: status.IsFunctional,
                    isDemo: status.IsDemo,
                    isDemoBlackout: currentDemoBlackout,
                    maxDmxUniverses: status.MaxDmxUniverses,
                    serverEdition: status.ServerEdition);

                // Reaching the universe cap also blacks out content, and the result is published
                // on the licence manager as IsMaxLedsReached.
                bool universeCapReached = gate.IsUniverseCapReached(m_outputManager);
                m_licenceManager.IsMaxLedsReached = universeCapReached;
                licenseDrivenBlackout = currentDemoBlackout || universeCapReached;
            }
            m_outputManager.ContentSuspendOverride = licenseDrivenBlackout;
            m_phases.Mark(EnginePhase.Gate, Stopwatch.GetTimestamp());

            // Output is active only while DMX output is enabled and fewer than two seconds' worth
            // of frames have passed with no active stage.
            m_outputManager.evaluate(m_isDMXOutputActive && m_nbFramesWithoutActiveStages < 2 * m_player.DesiredFramesPerSecond, m_player.DesiredFramesPerSecond);
            // StepDone comes after output, so a stepped frame is sent before the gate closes
            // again.
            if (stepping)
                m_stepGate.StepDone(m_player.DesiredFramesPerSecond);

            long endTimestamp = Stopwatch.GetTimestamp();
            m_phases.Mark(EnginePhase.Output, endTimestamp);
            m_phases.EndFrame(endTimestamp);
            // Converts Stopwatch ticks to milliseconds: 20,000 ticks at a frequency of 10,000,000
            // is 2.0 ms.
            double elapsedMs = (endTimestamp - startTimestamp) * 1000.0 / Stopwatch.Frequency;
            m_evalFrameTimeMsAccum += elapsedMs;
            m_evalFrameCount++;

            // Once a second, logs the averages and resets the counters: 40 frames totalling 200 ms
            // report 5.0 ms. NbActiveStages is updated only here, from the last frame's count.
            if (m_evalReportStopWatch.ElapsedMilliseconds >= 1000)
            {
                int nbUniversesInUse = m_outputManager.NbUniversesInUse();
                double avgFrameMs = m_evalFrameCount > 0
                    ? m_evalFrameTimeMsAccum / m_evalFrameCount
                    : 0;

                NbActiveStages = nbActiveStages;
                Log.Info("Stages en cours : " + nbActiveStages + " / " + m_stages.Count +
                    " - Universes utilises : " + nbUniversesInUse +
                    " - evaluate() moyen : " + avgFrameMs.ToString("F1") + " ms" +
                    " - Frames : " + m_evalFrameCount);
                m_phases.TakeSnapshot();
                // The GPU stats use the elapsed report time in seconds, read before the stopwatch
                // is restarted below.
                var gpu = GlslRenderStats.Shared.TakeSnapshot(m_evalReportStopWatch.ElapsedMilliseconds / 1000.0);
                if (gpu.Frames > 0)
                    Log.Info("Video GLSL " + gpu.ToLogString());
                logGpuAndUi(gpu);

                // The self-checks run once per report, and the integrity ticker is started on the
                // first report if not already running.
                RuntimeSelfCheck.ProbeCanary();
                RuntimeSelfCheck.ProbeOutputGate();
                m_integrityProbes.EnsureStarted();

                m_heldFramesThisSecond = 0;
                m_evalFrameTimeMsAccum = 0;
                m_evalFrameCount = 0;
                m_evalReportStopWatch.Restart();
            }
            else if (!m_evalReportStopWatch.IsRunning)
            {
                m_evalReportStopWatch.Start();
            }
            #endregion
        }

        /// <summary>
        /// One UI snapshot serves both the log line and the stored window; the window is updated
        /// only when a probe exists, and numbers are formatted with the invariant culture.
        /// </summary>
        private void logGpuAndUi(GlslRenderSnapshot gpu)
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            var pump = m_stageMerger.PumpStats;
            // One snapshot serves both the report line and the stored window
            // read through UiResponsiveness.
            var probe = m_uiProbe;
            var ui = probe != null ? probe.TakeSnapshot() : UiResponsivenessProbe.Snapshot.Empty;
            if (probe != null)
                System.Threading.Volatile.Write(ref m_uiWindow,
                    new UiWindow(ui, Stopwatch.GetTimestamp()));
            Log.Info("UI responsiveness max/p95 " + ui.MaxDelayMs.ToString("F0", culture) +
                     " / " + ui.P95DelayMs.ToString("F0", culture) +
                " ms - VLC present " + pump.Fps.ToString("F0", culture) +
                " fps, max/avg handler " + pump.MaxHandlerMs.ToString("F0", culture) +
                " / " + pump.AvgHandlerMs.ToString("F0", culture) + " ms");
        }

        // Measures UI thread responsiveness by queuing work on the
        // application's dispatcher; does nothing until an application exists.
        private void startUiProbe()
        {
            // Runs at most once and only under a WPF application, so the probe stays null in hosts
            // without one. Work is posted at Background priority, so the measured delay is how
            // long low-priority UI work waits.
            if (System.Windows.Application.Current is not { } app || m_uiProbe != null)
                return;
            var dispatcher = app.Dispatcher;
            m_uiProbe = new UiResponsivenessProbe(
                action => dispatcher.BeginInvoke(DispatcherPriority.Background, action),
                Stopwatch.GetTimestamp,
                100);
        }

        public EnginePhaseSnapshot EnginePhases => m_phases.Latest;

        #region Utils
        /// <summary>
        /// Strips shared across stages are counted once by Key, keeping the copy with the most
        /// channels: the same strip at 600 and 900 channels counts 900. The total gives universes
        /// by ceiling over 512 channels, so 900 channels need 2 universes. Called only from
        /// evaluate() under the stage lock.
        /// </summary>
        private void updateDMXChannelsCountForLicense()
        {
            var uniqueStrips = new Dictionary<int, MappedString>();
            foreach (var stage in m_stages)
            {
                foreach (var strip in stage.MappedStrips)
                {
                    if (uniqueStrips.ContainsKey(strip.Key))
                    {
                        if (countStripNbDMXChannels(strip) > countStripNbDMXChannels(uniqueStrips[strip.Key]))
                            uniqueStrips[strip.Key] = strip;
                    }
                    else
                    {
                        uniqueStrips[strip.Key] = strip;
                    }
                }
            }

            long totalChannels = 0;
            foreach (var strip in uniqueStrips.Values)
            {
                totalChannels += countStripNbDMXChannels(strip);
            }
            NbUsedDMXChannels = totalChannels;
            long nbUsedDMXUniverses = (long)Math.Ceiling(totalChannels / 512.0);
            NbUsedDMXUniverses = nbUsedDMXUniverses;
        }

        private long countStripNbDMXChannels(MappedString strip)
        {
            // Channels per pixel depend on LED type and bit depth; multiplied by the pixel count,
            // e.g. 3 channels × 300 pixels = 900.
            return DMXPatcher.nbChannelsFor(strip.LEDType, strip.BitDepth) * strip.Pixels.Length;
        }
        #endregion

        #region SmokeTests
        /// <summary>
        /// Set by updateDMXChannelsCountForLicense and readable from outside for checks;
        /// NbActiveStages is written only by the per-second report.
        /// </summary>
        public long NbUsedDMXChannels { get; set; }
        public long NbUsedDMXUniverses { get; set; }
        public int NbActiveStages { get; private set; } = 0;
        #endregion

        /// <summary>
        /// TakenAtTicks comes from Stopwatch.GetTimestamp, not DateTime ticks; 0 marks the initial
        /// empty window that no probe has filled.
        /// </summary>
        internal sealed record UiWindow(
            UiResponsivenessProbe.Snapshot Snapshot, long TakenAtTicks);
        /// <summary>
        /// Pairs with the Volatile.Write in logGpuAndUi, so readers on other threads see a whole
        /// record.
        /// </summary>
        internal UiWindow UiResponsiveness => Volatile.Read(ref m_uiWindow);
    }

    /// <summary>
    /// Turns each call into an ApplicationEventDesc at the matching level and passes it to the
    /// Event subscribers; with none, the event is dropped.
    /// </summary>
    class ConsoleEventHandler : ApplicationEventHandler
    {
        public void onInfo(string title, string details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Info, title, details));
        }

        public void onImportantInfo(string title, string details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.ImportantInfo, title, details));
        }

        public void onWarning(string title, Exception details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Warning, title, details));
        }

        public void onWarning(string title, string details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Warning, title, details));
        }

        public void onError(string title, string details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Error, title, details));
        }

        public void onError(string title, Exception details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Error, title, details));
        }

        /// <summary>
        /// The null check means raising with no listeners does nothing.
        /// </summary>
        private void onEvent(ApplicationEventDesc desc)
        {
            if (Event != null)
                Event(desc);
        }

        public event ApplicationEventListener Event;
    }
}
