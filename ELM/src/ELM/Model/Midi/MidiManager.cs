/*
 * Tracks the MIDI input and output devices that NAudio reports, keeps the current note and
 * controller values for each channel, and holds 32 clock slots whose tempo, time code and beat
 * position input devices can update. start runs a background loop until stop: rescan devices, roll
 * up channel activity, wait three seconds, then refresh each device. Rescans keep devices whose id
 * is unchanged and error-free, and rebuild or drop the others. Each rescanned device gets its
 * enabled state from a whitelist of ids and may rebind to a clock slot that remembers its id. The
 * enabled-device ids and manual clock bindings are saved as preferences, and the controller values
 * are saved in the project file, all as XML.
 */
using NAudio.Midi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ELM.Model.Midi
{
    public class MidiManager
    {
        /// <summary>
        /// Backing delegate for DevicesChange; scanForDevices invokes it only after a rescan that
        /// added, replaced or removed a device.
        /// </summary>
        private DevicesChangedHanlder? m_devicesChange;

        /// <summary>
        /// When true, getOrCreateClock gives the first free slot to a device that sends clock data
        /// with clock id -1, and disabling an input device frees its slot. loadPreferences sets it
        /// from whether a clock_sources element exists, assignClock always clears it, and
        /// savePreferences writes clock bindings only while it is false.
        /// </summary>
        public bool AutomaticClockIdAssignment { get; set; } = true;

        /// <summary>
        /// Each latest-note index starts at -1 so that getLatestChannelNote can report that no note
        /// has played yet. Each channel info and clock slot is allocated here because the arrays
        /// start with null entries, and each clock's id is set to its array index.
        /// </summary>
        public MidiManager()
        {
            for (int i = 0; i < m_latestChannelNoteIndex.Length; i++)
            {
                m_latestChannelNoteIndex[i] = -1;
            }
            for (int i = 0; i < NB_CHANNELS; i++)
            {
                m_inputChannelInfos[i] = new ChannelInfo();
            }
            for (int i = 0; i < MAX_CLOCKS; i++)
            {
                m_clocks[i] = new ClockInfo { id = i };
            }
        }

        /// <summary>
        /// Controller values indexed [channel, controller number], 16 by 128, each holding the last
        /// received value; save writes these to the project file.
        /// </summary>
        readonly byte[,] m_controls = new byte[NB_CHANNELS, NB_NOTES];
        /// <summary>
        /// Current note velocities indexed [channel, note]; 0 means the note is off.
        /// </summary>
        readonly byte[,] m_notes = new byte[NB_CHANNELS, NB_NOTES];
        /// <summary>
        /// Last note on each channel that was set with a nonzero intensity, or -1 when none has
        /// been.
        /// </summary>
        readonly int[] m_latestChannelNoteIndex = new int[16];
        /// <summary>
        /// activityCounter counts messages since the last refresh pass; isActive holds whether the
        /// previous pass saw any.
        /// </summary>
        readonly ChannelInfo[] m_inputChannelInfos = new ChannelInfo[16];
        readonly ChannelInfo[] m_outputChannelInfos = new ChannelInfo[16];
        /// <summary>
        /// One shared instance that setLatestMessageInfo overwrites for every message, so holders
        /// of a reference see it change to later messages.
        /// </summary>
        readonly MessageInfo m_latestMessageInfo = new MessageInfo();

        private EventHandler<int>? m_clockBeat;
        private EventHandler<int>? m_clockStartSequence;

        /// <summary>
        /// Fixed pool of clock slots; a slot's index always equals its ClockInfo.id.
        /// </summary>
        readonly ClockInfo[] m_clocks = new ClockInfo[MidiManager.MAX_CLOCKS];

        /// <summary>
        /// Writes each enabled input and output id as a device child. Only in manual clock mode
        /// does it add a clock_source for each slot that currently has a source device, holding the
        /// slot index and the device id. loadPreferences reads back the same layout.
        /// </summary>
        public void savePreferences(System.Xml.XmlNode node)
        {
            var enabledDevicesNode = XmlHelpers.createChild(node, "enabled_inputs");

            foreach (var id in m_enabledInputDeviceIds)
            {
                var deviceNode = XmlHelpers.createChild(enabledDevicesNode, "device");
                XmlHelpers.setAttribute(deviceNode, "id", id);
            }

            var enabledOutputDevicesNode = XmlHelpers.createChild(node, "enabled_outputs");

            foreach (var id in m_enabledOutputDeviceIds)
            {
                var deviceNode = XmlHelpers.createChild(enabledOutputDevicesNode, "device");
                XmlHelpers.setAttribute(deviceNode, "id", id);
            }

            // In automatic mode no clock_sources element is written, and its absence is what makes
            // loadPreferences restore automatic mode.
            if (!AutomaticClockIdAssignment)
            {
                var clocksNode = XmlHelpers.createChild(node, "clock_sources");

                for (int i = 0; i < m_clocks.Length; i++)
                {
                    if (m_clocks[i].source != null)
                    {
                        var clockNode = XmlHelpers.createChild(clocksNode, "clock_source");
                        XmlHelpers.setAttribute(clockNode, "id", i);
                        XmlHelpers.setAttribute(clockNode, "source_id", m_clocks[i].source.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Writes controller values only when SaveCCToProjectFile is set, and skips any channel
        /// whose 128 values are all zero. For example, if only channel 3 has controller 7 at 100,
        /// one channel element with index 3 holding a 128-byte array is written.
        /// </summary>
        public void save(System.Xml.XmlNode node)
        {
            if (SaveCCToProjectFile)
            {
                var ccsNode = XmlHelpers.createChild(node, "ccs");

                for (int i = 0; i < NB_CHANNELS; i++)
                {
                    bool is_any_active = false;
                    var cc = new byte[NB_NOTES];
                    for (int j = 0; j < NB_NOTES; j++)
                    {
                        cc[j] = m_controls[i, j];
                        is_any_active |= cc[j] != 0;
                    }
                    if (is_any_active)
                    {
                        var channelNode = XmlHelpers.createChild(ccsNode, "channel");
                        XmlHelpers.setAttribute(channelNode, "index", i);
                        XmlHelpers.setChildValue(channelNode, "value", cc);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces both enabled-id lists; devices created by later scans take their enabled state
        /// from them. Clock entries with an id outside 0..31 are ignored. A valid entry only sets
        /// preferredDeviceId, so scanForInputDevices binds the slot when a device with that id
        /// appears.
        /// </summary>
        public void loadPreferences(System.Xml.XmlNode node)
        {
            var enabledDevicesNode = XmlHelpers.getOptionalChild(node, "enabled_inputs");

            m_enabledInputDeviceIds.Clear();

            if (enabledDevicesNode != null)
            {
                foreach (System.Xml.XmlNode deviceNode in enabledDevicesNode.ChildNodes)
                {
                    m_enabledInputDeviceIds.Add(XmlHelpers.getMandatoryAttributeAsString(deviceNode, "id"));
                }
            }

            var enabledOutputDevicesNode = XmlHelpers.getOptionalChild(node, "enabled_outputs");

            m_enabledOutputDeviceIds.Clear();

            if (enabledOutputDevicesNode != null)
            {
                foreach (System.Xml.XmlNode deviceNode in enabledOutputDevicesNode.ChildNodes)
                {
                    m_enabledOutputDeviceIds.Add(XmlHelpers.getMandatoryAttributeAsString(deviceNode, "id"));
                }
            }

            var clocksNode = XmlHelpers.getOptionalChild(node, "clock_sources");

            if (clocksNode != null)
            {
                AutomaticClockIdAssignment = false;

                foreach (System.Xml.XmlNode element in clocksNode.ChildNodes)
                {
                    int clockId = XmlHelpers.getMandatoryAttributeAsInt(element, "id");
                    string sourceId = XmlHelpers.getMandatoryAttributeAsString(element, "source_id");
                    if (clockId >= 0 && clockId < m_clocks.Length)
                    {
                        m_clocks[clockId].preferredDeviceId = sourceId;
                    }
                }
            }
            else
            {
                AutomaticClockIdAssignment = true;
            }
        }

        /// <summary>
        /// The presence of a ccs element both turns SaveCCToProjectFile on and supplies the values.
        /// At most 128 bytes are copied per channel, and a shorter array leaves the higher
        /// controllers unchanged.
        /// </summary>
        public void load(System.Xml.XmlNode node)
        {
            var ccsNode = XmlHelpers.getOptionalChild(node, "ccs");
            SaveCCToProjectFile = ccsNode != null;
            if (ccsNode != null)
            {
                foreach (System.Xml.XmlNode childNode in ccsNode.ChildNodes)
                {
                    if (childNode.Name == "channel")
                    {
                        var channel = XmlHelpers.getMandatoryAttributeAsInt(childNode, "index");
                        var value = XmlHelpers.getOptionalChildAsByteArray(childNode, "value", null);
                        if (value != null)
                        {
                            for (int j = 0; j < value.Length && j < NB_NOTES; j++)
                            {
                                m_controls[channel, j] = value[j];
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether save writes controller values; load sets it from whether the project
        /// contained a ccs element.
        /// </summary>
        public bool SaveCCToProjectFile { get; set; }

        /// <summary>
        /// Creates a fresh cancellation source on each call and runs the refresh loop on a
        /// background thread, so the thread does not keep the process alive. The token is taken
        /// before the thread starts, so the loop watches the source created here.
        /// </summary>
        public void start()
        {
            m_end = false;
            m_cts = new CancellationTokenSource();
            var token = m_cts.Token;
            m_refreshThread = new Thread(() => this.refreshThread(token))
            {
                IsBackground = true
            };
            m_refreshThread.Start();
        }

        /// <summary>
        /// Each list object also serves as the lock for reading or replacing it; scanForDevices
        /// swaps in a new list while it holds the lock on the old one.
        /// </summary>
        private List<MidiDevice> m_inputDevices = new List<MidiDevice>();
        private List<MidiDevice> m_outputDevices = new List<MidiDevice>();

        /// <summary>
        /// Ids of the devices the user enabled, persisted in preferences; the whitelist helpers
        /// lock each list while they read or edit it.
        /// </summary>
        private List<string> m_enabledInputDeviceIds = new List<string>();
        private List<string> m_enabledOutputDeviceIds = new List<string>();

        /// <summary>
        /// Returns a copy made under the lock, so callers can iterate it while a rescan replaces
        /// the underlying list.
        /// </summary>
        public List<MidiDevice> InputDevices
        {
            get
            {
                lock (m_inputDevices)
                {
                    return new List<MidiDevice>(m_inputDevices);
                }
            }
        }

        public List<MidiDevice> OutputDevices
        {
            get
            {
                lock (m_outputDevices)
                {
                    return new List<MidiDevice>(m_outputDevices);
                }
            }
        }

        /// <summary>
        /// Reads the count of the current output list without taking its lock.
        /// </summary>
        public int NbOutputDevices
        {
            get
            {
                return m_outputDevices.Count;
            }
        }

        /// <summary>
        /// Lock-free subscription: read the current delegate, build the combined one, and publish
        /// it with CompareExchange only if the field still holds what was read. If another thread
        /// changed the field first, the loop retries with that thread's value. OnClockBeat and
        /// OnClockStartSequence use the same pattern.
        /// </summary>
        public event DevicesChangedHanlder DevicesChange
        {
            add 
            {
                var initialValue = m_devicesChange;
                DevicesChangedHanlder assumedValue;
                do
                {
                    assumedValue = initialValue;
                    var newValue = (DevicesChangedHanlder)Delegate.Combine(assumedValue, value);
                    initialValue = System.Threading.Interlocked.CompareExchange(ref m_devicesChange, newValue, assumedValue);
                } while (initialValue != assumedValue);
            }
            remove
            {
                var initialValue = m_devicesChange;
                DevicesChangedHanlder assumedValue;
                do
                {
                    assumedValue = initialValue;
                    var newValue = (DevicesChangedHanlder?)Delegate.Remove(assumedValue, value);
                    initialValue = System.Threading.Interlocked.CompareExchange(ref m_devicesChange, newValue, assumedValue);
                } while (initialValue != assumedValue);
            }
        }

        /// <summary>
        /// Rebuilds the input list, then the output list, each under its own lock, and wraps a
        /// failure with a message naming the side that failed. On success the subsystem error is
        /// cleared and DevicesChange fires only if something changed. Any failure goes to
        /// Status.setErrorAndThrow, so callers receive an exception and the error is recorded.
        /// </summary>
        public void scanForDevices()
        {
            try
            {
                var changed = false;
                lock (m_inputDevices)
                {
                    try
                    {
                        List<MidiDevice> newInputDevices;
                        scanForInputDevices(out newInputDevices, ref changed);
                        removeDisconnectedDevices(newInputDevices, this.m_inputDevices, ref changed);
                        m_inputDevices = newInputDevices;
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Input Device Failure", ex);
                    }
                }

                lock (m_outputDevices)
                {
                    try
                    {
                        List<MidiDevice> newOutputDevices;
                        scanForOutputDevices(out newOutputDevices, ref changed);
                        removeDisconnectedDevices(newOutputDevices, this.m_outputDevices, ref changed);
                        m_outputDevices = newOutputDevices;
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Output Device Failure", ex);
                    }
                }

                Status.clearError();

                if (changed && m_devicesChange != null)
                {
                    m_devicesChange();
                }
            }
            catch (Exception ex)
            {
                Status.setErrorAndThrow(new SubsystemStatus.Event(SubsystemStatus.EventClass.error, "Failed to update the list of midi devices.", ex));
            }
        }

        /// <summary>
        /// Sends a note-on to every device in the output list. When intensity is 0, a note-off
        /// follows, so the note is released both as a zero-velocity note-on and as a note-off.
        /// </summary>
        public void sendNote(int channel, int note, int intensity)
        {
            var message = MidiMessage.StartNote(note, intensity, channel);
            sendMessageToOutputDevices(message);
            if (intensity == 0)
            {
                message = MidiMessage.StopNote(note, intensity, channel);
                sendMessageToOutputDevices(message);
            }
        }

        /// <summary>
        /// action is the controller number and intensity its value, sent to every device in the
        /// output list.
        /// </summary>
        public void sendCC(int channel, int action, int intensity)
        {
            var message = MidiMessage.ChangeControl(action, intensity, channel);
            sendMessageToOutputDevices(message);
        }

        /// <summary>
        /// Iterates the current output list without taking its lock.
        /// </summary>
        private void sendMessageToOutputDevices(NAudio.Midi.MidiMessage message)
        {
            foreach (var midiDevice in m_outputDevices)
            {
                midiDevice.send(message);
            }
        }

        /// <summary>
        /// For each device index NAudio reports, this builds and sets up a new instance, then
        /// matches it by Id against the current list. A matching device without errors is kept, and
        /// the new instance is not added. A matching device with errors is removed and replaced by
        /// the new one. Each added device gets its enabled state from the whitelist, subscribes to
        /// EnabledChange and may reclaim a clock slot. updated is set whenever a device is added or
        /// replaced.
        /// </summary>
        private void scanForInputDevices(out List<MidiDevice> devices, ref bool updated)
        {
            devices = new List<MidiDevice>();

            var nbDevices = MidiIn.NumberOfDevices;

            for (int i = 0; i < nbDevices; i++)
            {
                var newDevice = new MidiInputDevice(i, this);
                // Links the device's status under this manager's status.
                newDevice.Status.Parent = Status;
                newDevice.setup();
                var sameDevice =
                    m_inputDevices.Find(a => a.Id == newDevice.Id);
                if (sameDevice != null && sameDevice.Status.HasErrors)
                {
                    removeDevice(sameDevice);
                    sameDevice = null;
                    updated = true;
                }
                if (sameDevice == null)
                {
                    devices.Add(newDevice);
                    newDevice.Enabled = isDeviceNeedsToBeEnabledWhitelist(newDevice.Id, m_enabledInputDeviceIds);
                    newDevice.EnabledChange += intputDevice_EnabledChange;
                    // Only a slot with no current source that remembers this id is reclaimed.
                    // removeDevice keeps preferredDeviceId, so a device that reconnects gets its
                    // earlier slot back.
                    var clock = m_clocks.FirstOrDefault(a => a.source == null && a.preferredDeviceId == newDevice.Id);
                    if (clock != null)
                    {
                        clock.setSource(newDevice);
                        newDevice.ClockId = clock.id;
                    }
                    updated = true;
                }
                else
                {
                    devices.Add(sameDevice);
                }
            }
        }

        /// <summary>
        /// Same matching as for inputs, except that output devices never take part in clock
        /// binding.
        /// </summary>
        private void scanForOutputDevices(out List<MidiDevice> devices, ref bool updated)
        {
            devices = new List<MidiDevice>();

            var nbDevices = MidiOut.NumberOfDevices;

            for (int i = 0; i < nbDevices; i++)
            {
                var newDevice = new MidiOutputDevice(i, this);
                newDevice.Status.Parent = Status;
                newDevice.setup();
                var sameDevice =
                    m_outputDevices.Find(a => a.Id == newDevice.Id);

                if (sameDevice != null && sameDevice.Status.HasErrors)
                {
                    removeDevice(sameDevice);
                    sameDevice = null;
                    updated = true;
                }
                if (sameDevice == null)
                {
                    devices.Add(newDevice);
                    newDevice.Enabled = isDeviceNeedsToBeEnabledWhitelist(newDevice.Id, m_enabledOutputDeviceIds);
                    newDevice.EnabledChange += outputDevice_EnabledChange;
                    updated = true;
                }
                else
                {
                    devices.Add(sameDevice);
                }
            }
        }
        /// <summary>
        /// Keeps the input whitelist in step with the device. In automatic mode, disabling a device
        /// frees its slot for auto-assignment; the slot keeps preferredDeviceId because clearSource
        /// is called without clearing it. In manual mode the binding stays.
        /// </summary>
        private void intputDevice_EnabledChange(MidiDevice device)
        {
            handleEnabledChangeEventWhitelist(device, m_enabledInputDeviceIds);
            if (!device.Enabled)
            {
                int clockId = device.ClockId;
                if (AutomaticClockIdAssignment && clockId != -1)
                {
                    m_clocks[clockId].clearSource();
                    device.ClockId = -1;
                }
            }
        }

        private void outputDevice_EnabledChange(MidiDevice device)
        {
            handleEnabledChangeEventWhitelist(device, m_enabledOutputDeviceIds);
        }

        /// <summary>
        /// Adds or removes the id only when needed, so repeated events never duplicate an entry.
        /// </summary>
        private void handleEnabledChangeEventWhitelist(MidiDevice device, List<string> enabledDevices)
        {
            lock (enabledDevices)
            {
                if (device.Enabled)
                {
                    if (!enabledDevices.Contains(device.Id))
                    {
                        enabledDevices.Add(device.Id);
                    }
                }
                else
                {
                    if (enabledDevices.Contains(device.Id))
                    {
                        enabledDevices.Remove(device.Id);
                    }
                }
            }
        }

        private bool isDeviceNeedsToBeEnabledWhitelist(string id, List<string> enabledDevices)
        {
            lock (enabledDevices)
            {
                return enabledDevices.Contains(id);
            }
        }

        /// <summary>
        /// Any old device whose id is absent from the freshly built list is removed, and the change
        /// is flagged.
        /// </summary>
        private void removeDisconnectedDevices(List<MidiDevice> newDevices, List<MidiDevice> oldDevices, ref bool updated)
        {
            foreach (var deviceInfo in oldDevices)
            {
                var sameDevice =
                    newDevices.Find(a => a.Id == deviceInfo.Id);

                if (sameDevice == null)
                {
                    removeDevice(deviceInfo);
                    updated = true;
                }
            }
        }

        /// <summary>
        /// Unsubscribes the handler, lets the device release itself, then frees its clock slot. The
        /// slot keeps preferredDeviceId, so a later scan can bind the same device id to it again.
        /// </summary>
        private void removeDevice(MidiDevice device)
        {
            device.EnabledChange -= intputDevice_EnabledChange;
            device.remove();
            // Clear clock if attached to this device.
            if (device.ClockId != -1)
            {
                ClockInfo? clockInfo = getClock(device.ClockId);
                clockInfo?.clearSource();
            }
        }

        /// <summary>
        /// True if messages arrived since the last refresh pass or during the pass before it. An
        /// out-of-range channel throws here, while the other getters return 0.
        /// </summary>
        public bool isChannelActive(int channel)
        {
            if (channel < 0 || channel >= NB_CHANNELS)
            {
                throw new Exception("incorrect channel");
            }
            return m_inputChannelInfos[channel].isActive || m_inputChannelInfos[channel].activityCounter > 0;
        }

        /// <summary>
        /// Out-of-range arguments return 0, the same as a note that is off.
        /// </summary>
        public int getNoteIntensity(int channel, int note)
        {
            if (channel < 0 || note < 0 || channel >= NB_CHANNELS || note >= NB_NOTES)
            {
                return 0;
            }
            return m_notes[channel, note];
        }

        /// <summary>
        /// An out-of-range channel returns 0, while a valid channel with no note played yet returns
        /// -1.
        /// </summary>
        public int getLatestChannelNote(int channel)
        {
            if (channel < 0 || channel >= NB_CHANNELS)
            {
                return 0;
            }
            return m_latestChannelNoteIndex[channel];
        }

        /// <summary>
        /// Returns the shared instance rather than a snapshot.
        /// </summary>
        public MessageInfo getLatestMessage()
        {
            return m_latestMessageInfo;
        }

        /// <summary>
        /// Stores the velocity and counts activity. The latest note is updated only for a nonzero
        /// intensity, so after note 60 starts and then stops, 60 stays the latest note. The change
        /// is then published as a message.
        /// </summary>
        public void setNoteIntensity(int channel, byte note, byte intensity)
        {
            if (channel < 0 || note < 0 || channel >= NB_CHANNELS || note >= NB_NOTES)
            {
                return;
            }
            m_notes[channel, note] = intensity;
            m_inputChannelInfos[channel].activityCounter++;
            if (intensity > 0)
            {
                m_latestChannelNoteIndex[channel] = note;
            }
            setLatestMessageInfo(MessageType.notes, channel, note, intensity);
        }

        /// <summary>
        /// Zeroes all 128 notes of the channel and publishes controller 123, the MIDI All Notes Off
        /// controller.
        /// </summary>
        public void onAllNotesOff(int channel)
        {
            if (channel < 0 || channel >= NB_CHANNELS)
            {
                return;
            }
            for (int i = 0; i < NB_NOTES; i++)
            {
                m_notes[channel, i] = 0;
            }
            m_inputChannelInfos[channel].activityCounter++;
            setLatestMessageInfo(MessageType.controls, channel, 123, 0);
        }

        /// <summary>
        /// Zeroes all 128 controller values of the channel and publishes controller 121, the MIDI
        /// Reset All Controllers number.
        /// </summary>
        public void onAllControlsOff(int channel)
        {
            if (channel < 0 || channel >= NB_CHANNELS)
            {
                return;
            }
            for (int i = 0; i < NB_NOTES; i++)
            {
                m_controls[channel, i] = 0;
            }
            m_inputChannelInfos[channel].activityCounter++;
            setLatestMessageInfo(MessageType.controls, channel, 121, 0);
        }

        /// <summary>
        /// Out-of-range channel or controller numbers are dropped silently; otherwise the value is
        /// stored, counted as activity and published.
        /// </summary>
        public void setControlIntensity(int channel, int action, byte intensity)
        {
            if (channel < 0 || action < 0 || channel >= NB_CHANNELS || action >= NB_NOTES)
            {
                return;
            }
            m_controls[channel, action] = intensity;
            m_inputChannelInfos[channel].activityCounter++;
            setLatestMessageInfo(MessageType.controls, channel, action, intensity);
        }

        /// <summary>
        /// Out-of-range arguments return 0.
        /// </summary>
        public int getControlIntensity(int channel, int action)
        {
            if (channel < 0 || action < 0 || channel >= NB_CHANNELS || action >= NB_NOTES)
            {
                return 0;
            }
            return m_controls[channel, action];
        }

        /// <summary>
        /// Resolves the slot, which may auto-assign one, and ignores the update if the slot is
        /// bound to a different device. It increments the same counter as setBPM, so pollers of
        /// getBPMUpdateCounter also see time-code updates.
        /// </summary>
        public void setTimeCode(long timeMs, int clockId, MidiInputDevice? source)
        {
            var clockInfo = getOrCreateClock(clockId, source);
            if(clockInfo == null)
            {
                return;
            }
            // Note: when clock has an explicit source, only that device should process.
            if (clockInfo.source != null && source != clockInfo.source)
            {
                return;
            }

            clockInfo.timeMs = timeMs;
            clockInfo.bpmUpdateCounter++;
        }

        /// <summary>
        /// Ids of the slots with no source device, re-evaluated each time it is enumerated.
        /// </summary>
        public IEnumerable<int> FreeClockIds => from a in m_clocks where a.source == null select a.id;
        /// <summary>
        /// Returns null for ids outside 0..31, which callers treat as no clock.
        /// </summary>
        private ClockInfo? getClock(int id)
        {
            if (id < 0 || id >= m_clocks.Length)
            {
                return null;
            }
            return m_clocks[id];
        }

        /// <summary>
        /// Manual binding. The device's old slot is freed and forgets its id, the target slot's
        /// current owner gets ClockId -1, and then the device is bound. Example: a device on slot 2
        /// assigned to slot 5, owned by B, leaves slot 2 empty with no preferred id, sets B.ClockId
        /// to -1 and binds slot 5 to the device. An out-of-range id leaves the device unbound, and
        /// manual mode is turned on in every case.
        /// </summary>
        public void assignClock(int clockId, MidiInputDevice? source)
        {
            //Detach existing clock if any
            if (source.ClockId != -1)
            {
                ClockInfo? oldClockInfo = getClock(source.ClockId);
                oldClockInfo?.clearSource(true);
            }
            ClockInfo? newClockInfo = getClock(clockId);
            if (newClockInfo != null)
            {
                if (newClockInfo.source != null)
                {
                    newClockInfo.source.ClockId = -1;
                }
                source.ClockId = clockId;
                newClockInfo.setSource(source);
            }
            else
            {
                source.ClockId = -1;
            }

            AutomaticClockIdAssignment = false;
        }

        /// <summary>
        /// Clock id -1 means the sender has no slot. In automatic mode the first slot without a
        /// source is chosen under a lock on m_clocks and bound to the source, if one is given.
        /// Example: with slots 0 and 1 bound, device X gets slot 2 and X.ClockId becomes 2. Without
        /// a source, slot 2 serves this update but stays unbound. In manual mode, or with no free
        /// slot, the id stays -1 and null is returned.
        /// </summary>
        private ClockInfo? getOrCreateClock(int clockId, MidiInputDevice? source)
        {
            if (clockId == -1)
            {
                //Auto assign clockId if required
                if (AutomaticClockIdAssignment)
                {
                    lock (m_clocks)
                    {
                        int startIndex = 0;
                        for (int i = startIndex; i < MAX_CLOCKS; i++)
                        {
                            if (m_clocks[i].source == null)
                            {
                                clockId = i;

                                // Attach newly assigned clock to the source device (if known)
                                if (source != null)
                                {
                                    source.ClockId = i;
                                    m_clocks[i].setSource(source);
                                }
                                break;
                            }
                        }
                    }
                }
            }
            if (clockId < 0 || clockId >= MAX_CLOCKS)
            {
                return null;
            }
            // Use shared clockInfo for devices without explicit source.
            ClockInfo clockInfo;
            {
                clockInfo = m_clocks[clockId];
            }
            return clockInfo;
        }

        /// <summary>
        /// Same slot resolution and ownership check as setTimeCode; a valid update stores the tempo
        /// and increments the update counter.
        /// </summary>
        public void setBPM(int bpm, int clockId, MidiInputDevice? source)
        {
            var clockInfo = getOrCreateClock(clockId, source);
            if (clockInfo == null)
            {
                return;
            }
            if (clockInfo.source != null && source != clockInfo.source)
            {
                return;
            }
            clockInfo.bpm = bpm;
            clockInfo.bpmUpdateCounter++;
        }

        public event EventHandler<int>? OnClockBeat
        {
            add
            {
                var initialValue = m_clockBeat;
                EventHandler<int> assumedValue;
                do
                {
                    assumedValue = initialValue;
                    var newValue = (EventHandler<int>)Delegate.Combine(assumedValue, value);
                    initialValue = System.Threading.Interlocked.CompareExchange(ref m_clockBeat, newValue, assumedValue);
                } while (initialValue != assumedValue);
            }
            remove
            {
                var initialValue = m_clockBeat;
                EventHandler<int> assumedValue;
                do
                {
                    assumedValue = initialValue;
                    var newValue = (EventHandler<int>)Delegate.Remove(assumedValue, value);
                    initialValue = System.Threading.Interlocked.CompareExchange(ref m_clockBeat, newValue, assumedValue);
                } while (initialValue != assumedValue);
            }
        }

        public event EventHandler<int>? OnClockStartSequence
        {
            add
            {
                var initialValue = m_clockStartSequence;
                EventHandler<int> assumedValue;
                do
                {
                    assumedValue = initialValue;
                    var newValue = (EventHandler<int>)Delegate.Combine(assumedValue, value);
                    initialValue = System.Threading.Interlocked.CompareExchange(ref m_clockStartSequence, newValue, assumedValue);
                } while (initialValue != assumedValue);
            }
            remove
            {
                var initialValue = m_clockStartSequence;
                EventHandler<int> assumedValue;
                do
                {
                    assumedValue = initialValue;
                    var newValue = (EventHandler<int>)Delegate.Remove(assumedValue, value);
                    initialValue = System.Threading.Interlocked.CompareExchange(ref m_clockStartSequence, newValue, assumedValue);
                } while (initialValue != assumedValue);
            }
        }

        /// <summary>
        /// Writes the position without any ownership check. Handlers run synchronously on the
        /// caller's thread with the clock id as argument, and the start-sequence event fires before
        /// the beat event when both flags are set.
        /// </summary>
        public void setBeatPosition(double position, int clockId, bool isBeat = false, bool startSequence = false)
        {
            if (clockId < 0 || clockId >= MAX_CLOCKS)
            {
                return;
            }
            m_clocks[clockId].beatPosition = position;
            if (startSequence)
            {
                if (m_clockStartSequence != null)
                {
                    m_clockStartSequence(this, clockId);
                }
            }
            if (isBeat)
            {
                if (m_clockBeat != null)
                {
                    m_clockBeat(this, clockId);
                }
            }
        }

        /// <summary>
        /// Converts the stored milliseconds to seconds, e.g. 90500 becomes 90.5; an invalid id
        /// returns 0.
        /// </summary>
        public double getTimeCodeSeconds(int clockId)
        {
            if (clockId < 0 || clockId >= MAX_CLOCKS)
            {
                return 0;
            }
            return m_clocks[clockId].timeMs / 1000.0;
        }

        public int getBPM(int clockId)
        {
            if (clockId < 0 || clockId >= MAX_CLOCKS)
            {
                return 0;
            }
            return m_clocks[clockId].bpm;
        }

        /// <summary>
        /// Incremented by every setBPM and setTimeCode, so a poller can detect updates even when
        /// the tempo value itself has not changed.
        /// </summary>
        public int getBPMUpdateCounter(int clockId)
        {
            if (clockId < 0 || clockId >= MAX_CLOCKS)
            {
                return 0;
            }
            return m_clocks[clockId].bpmUpdateCounter;
        }

        public double getClockBeatPosition(int clockId)
        {
            if (clockId < 0 || clockId >= MAX_CLOCKS)
            {
                return 0;
            }
            return m_clocks[clockId].beatPosition;
        }

        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        /// <summary>
        /// True if any device in either list reports a connection; both lists are read without
        /// their locks.
        /// </summary>
        public bool IsConnected
        {
            get { return m_inputDevices.Find(a => a.IsConnected) != null || m_outputDevices.Find(a => a.IsConnected) != null; }
        }

        private const string MS_SYNTH_ID = "27Microsoft GS Wavetable Synth";
        /// <summary>
        /// Volatile so that the refresh thread sees the write made by stop without a lock.
        /// </summary>
        private volatile Boolean m_end = false;
        private Thread? m_refreshThread;
        private CancellationTokenSource? m_cts;
        /// <summary>
        /// 16 MIDI channels and 128 note or controller numbers per channel size the value arrays;
        /// MAX_CLOCKS sizes the clock pool.
        /// </summary>
        public const int NB_CHANNELS = 16;
        public const int NB_NOTES = 128;
        public const int MAX_CLOCKS = 32;

        /// <summary>
        /// Signals the loop, interrupts its three-second wait, then waits up to five seconds for it
        /// to end before disposing the cancellation source. Devices are removed on a separate
        /// background thread that is also joined for at most five seconds, and any exception there
        /// is discarded. The device lists themselves are not cleared.
        /// </summary>
        public void stop()
        {
            m_end = true;
            m_cts?.Cancel();
            m_refreshThread?.Join(5000);
            m_cts?.Dispose();
            m_cts = null;
            var disposeThread = new Thread(() =>
            {
                try
                {
                    foreach (var device in m_inputDevices)
                    {
                        device.remove();
                    }
                    foreach (var device in m_outputDevices)
                    {
                        device.remove();
                    }
                }
                catch
                {
                }
            })
            {
                IsBackground = true,
                Name = "MIDI Dispose"
            };
            disposeThread.Start();
            disposeThread.Join(5000); // don't hang the app if it deadlocks
        }

        /// <summary>
        /// id is the note number for note messages and the controller number for control messages,
        /// including 123 and 121 for the all-off calls.
        /// </summary>
        public class MessageInfo
        {
            public MessageType type;
            public int channel;
            public int id;
            public int intensity;
        }

        public enum MessageType
        {
            notes,
            controls
        }

        /// <summary>
        /// Raised synchronously on the thread that made the change and passed the shared
        /// MessageInfo instance.
        /// </summary>
        public event EventHandler<MessageInfo>? OnMessageReceived;
        private void setLatestMessageInfo(MessageType type, int channel, int id, int intensity)
        {
            m_latestMessageInfo.type = type;
            m_latestMessageInfo.channel = channel;
            m_latestMessageInfo.id = id;
            m_latestMessageInfo.intensity = intensity;
            OnMessageReceived?.Invoke(this, m_latestMessageInfo);
        }

        private MidiDevice? getDeviceById(string id, List<MidiDevice> devices)
        {
            foreach (var device in devices)
            {
                if (device.Id == id)
                {
                    return device;
                }
            }
            return null;
        }

        /// <summary>
        /// Per-channel activity tracking that refreshChannelInfos rolls over once per refresh pass.
        /// </summary>
        class ChannelInfo
        {
            public int activityCounter;
            public bool isActive = false;
        }

        /// <summary>
        /// preferredDeviceId outlives clearSource() without an argument, which is what allows a
        /// reconnected device to reclaim its slot.
        /// </summary>
        class ClockInfo
        {
            public int id;
            public int bpm;
            public int bpmUpdateCounter;
            public double beatPosition;
            public string preferredDeviceId = "";
            public long timeMs;
            //When a source device is attached to a clock, we ignore updates from other devices
            //(null means no specific source assigned yet - legacy/default behavior)
            public MidiDevice? source;

            /// <summary>
            /// Records the device id as preferred; passing null resets the preferred id to an empty
            /// string.
            /// </summary>
            public void setSource(MidiDevice? source)
            {
                this.source = source;
                this.preferredDeviceId = source?.Id ?? "";
            }
            /// <summary>
            /// Detaches the device; only clearId also forgets which device the slot prefers.
            /// </summary>
            public void clearSource(bool clearId = false)
            {
                this.source = null;
                if (clearId)
                {
                    this.preferredDeviceId = "";
                }
            }
        };

        /// <summary>
        /// Each pass scans, rolls up channel activity, waits three seconds, then refreshes the
        /// devices. The wait returns true on cancellation, which ends the loop immediately. Scan
        /// exceptions are already recorded in Status and are ignored unless a stop is under way.
        /// </summary>
        private void refreshThread(CancellationToken token)
        {
            while (!m_end && !token.IsCancellationRequested)
            {
                try
                {
                    this.scanForDevices();
                }
                catch (Exception)
                {
                    if (m_end || token.IsCancellationRequested)
                    {
                        break;
                    }
                }
                refreshChannelInfos();

                if (token.WaitHandle.WaitOne(3000))
                    break;

                try
                {
                    refreshDevices();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Calls refresh on every device under each list's lock; exceptions reach refreshThread,
        /// which ignores them.
        /// </summary>
        private void refreshDevices()
        {
            lock (m_inputDevices)
            {
                foreach (var deviceInfo in m_inputDevices)
                {
                    deviceInfo.refresh();
                }
            }
            lock (m_outputDevices)
            {
                foreach (var deviceInfo in m_outputDevices)
                {
                    deviceInfo.refresh();
                }
            }
        }

        /// <summary>
        /// Moves each channel's count into isActive and resets it. Example: 5 messages in one
        /// period give isActive true, and a following period with none gives false.
        /// </summary>
        private void refreshChannelInfos()
        {
            for (int i = 0; i < NB_CHANNELS; i++)
            {
                m_inputChannelInfos[i].isActive = m_inputChannelInfos[i].activityCounter > 0;
                m_inputChannelInfos[i].activityCounter = 0;
            }
        }

        private SubsystemStatus m_status = new SubsystemStatus();

        /// <summary>
        /// Signature used by DevicesChange; it carries no arguments, so subscribers re-read
        /// InputDevices or OutputDevices.
        /// </summary>
        public delegate void DevicesChangedHanlder();
    }

}
