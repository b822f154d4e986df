/*
 * Listens for OSC packets on a UDP port, queues them from the receiver's callback, and applies
 * them to matching stages when evaluate is called from the owner's loop. Queue and receiver are
 * shared under one lock, so packets that arrive while a batch is applied wait until it is done.
 * Each message address is lower-cased and split into parts; the first must equal Prefix, the
 * second "stages", the third a stage name or wildcard, and the fourth chooses the live or
 * scheduler handler. Start and port errors are reported through Status rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections;   //for ArrayList
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using OSC.NET;
using System.Windows.Media;
using System.Linq;
using TalmeZa.Model.Media;
using TalmeZa.Model.Scheduler;

namespace TalmeZa.Model.Input
{
    public class OSCInputManager
    {
        public const int DEFAULT_PORT = 9001;

        /// <summary>
        /// Compared case-insensitively with the first address part.
        /// </summary>
        public string Prefix { get; set; } = "elm";

        private MediaManager m_mediaManager;
        private OSCReceiver m_receiver = null;
        private int m_port = DEFAULT_PORT;
        /// <summary>
        /// Filled by the receiver callback and drained by evaluate, always under m_lockObject.
        /// </summary>
        private List<OSCPacket> m_packetsReceived = new List<OSCPacket>();
        private object m_lockObject = new object();
        private SubsystemStatus m_status = new SubsystemStatus();

        public OSCInputManager(MediaManager mediaManager, int port = DEFAULT_PORT)
        {
            m_mediaManager = mediaManager;
            m_port = port;
        }

        public int Port
        {
            get
            {
                return m_port;
            }

            set
            {
                // The same port causes no restart; any other value rebinds the receiver, and
                // starts it even if it was not running.
                if (m_port == value)
                {
                    return;
                }
                m_port = value;
                restart();
            }
        }

        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }

        /// <summary>
        /// Calling stop inside the lock is allowed because C# locks are re-entrant on the same
        /// thread, and it releases the old socket before the new bind.
        /// </summary>
        public void start()
        {
            lock (m_lockObject)
            {
                try
                {
                    stop();
                    IPEndPoint receiveEndpoint = new IPEndPoint(IPAddress.Any, Port);
                    m_receiver = new OSCReceiver(receiveEndpoint);
                    m_receiver.PacketReceived += new OSCReceiver.PacketReceivedHandler(receiver_PacketReceived);
                    m_receiver.StartReceive();
                    Status.clearError();
                }
                catch (SocketException e)
                {
                    // Binding a UDP port that another service holds gives AddressAlreadyInUse,
                    // which is reported with the port number.
                    if (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
                    {
                        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OSC, "Port already in use.", "The port " + m_port.ToString() + " is already used by another service. Make sure ArtNET or OSC isn't using it.");
                    }
                    else
                    {
                        Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OSC, "Error setting network adapter.", e);
                    }
                }
                catch (Exception e)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OSC, "Error creating OSC client", e);
                }
            }
        }

        public void stop()
        {
            lock (m_lockObject)
            {
                if (m_receiver != null)
                {
                    try
                    {
                        // A new delegate with the same target and method compares equal, so this
                        // removes the handler added in start.
                        m_receiver.PacketReceived -= new OSCReceiver.PacketReceivedHandler(receiver_PacketReceived);
                        m_receiver.Close();
                        m_receiver = null;
                    }
                    catch { }
                }
                Status.clear();
            }
        }

        public void restart()
        {
            stop();
            start();
        }

        /// <summary>
        /// isReceiving is true if any packet arrived since the last call; with no receiver it stays
        /// false and the queue is left as it is.
        /// </summary>
        public void evaluate(List<Stage> stages, out bool isReceiving)
        {
            isReceiving = false;
            lock (m_lockObject)
            {
                if (m_receiver == null) return;
                isReceiving = m_packetsReceived.Count > 0;
                // An exception stops the batch, and the queue is still cleared below, so the rest
                // of that batch is dropped.
                try
                {
                    foreach (OSCPacket packet in m_packetsReceived)
                    {
                        processPacket(packet, stages);
                    }
                    Status.clearErrorOnce(60);
                }
                catch (Exception e)
                {
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.OSC, "Packet Error", e);
                }
                m_packetsReceived.Clear();
            }
        }

        /// <summary>
        /// Bundles are unpacked recursively, so nested bundles reach the same message handling.
        /// </summary>
        private void processPacket(OSCPacket raw, List<Stage> stages)
        {
            if (raw.IsBundle())
            {
                ArrayList values = raw.Values;
                for (int i = 0; i < values.Count; i++)
                {
                    processPacket((OSCPacket)values[i], stages);
                }
                return;
            }

            OSCMessage packet = raw as OSCMessage;
            if (packet == null) return;

            //should match /elm/stages/*/live/intensity 0.8

            var addressParts = packet.Address.ToLower().Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // E.g. "/ELM//Stages/Main/live/intensity" gives elm, stages, main, live, intensity,
            // because empty parts are removed; the case-insensitive test also lets Prefix hold
            // capitals.
            if (addressParts.Length == 0 || string.Compare(addressParts[0], Prefix, /*ignorecase*/true) != 0)
            {
                //ignore: not our prefix
                return;
            }

            if (addressParts.Length > 1 && addressParts[1] == "stages")
            {
                processStagesPacket(packet, stages, addressParts);
            }
        }

        private void processStagesPacket(OSCMessage packet, List<Stage> stages, string[] addressParts)
        {
            // Needs at least prefix, "stages", a stage name and a type.
            if (addressParts.Length < 4) return;

            string stageName = addressParts[2];
            List<Stage> filteredStages;
            // A name with "*" becomes a regular expression; without one it must equal the stage
            // name ignoring case. No match gives an empty list, so the handlers change nothing.
            if (stageName.Contains('*'))
            {
                string regexString = WildCardToRegular(stageName);
                filteredStages = stages.FindAll((s) => { return Regex.IsMatch(s.Name, regexString, RegexOptions.IgnoreCase); });
            }
            else
            {
                filteredStages = stages.FindAll((s) => { return string.Compare(s.Name, stageName, /*ignorecase*/true) == 0; });
            }

            // Types other than live and scheduler are ignored.
            string type = addressParts[3];
            if (type == "live")
            {
                processLivePacket(packet, filteredStages, addressParts);
            }
            else if (type == "scheduler")
            {
                processSchedulerPacket(packet, filteredStages, addressParts);
            }
        }

        /// <summary>
        /// Only the first number is used except for rgb; intensity and colour changes suspend the
        /// scheduler's control of those values instead of marking the stage as remotely controlled.
        /// </summary>
        private void processLivePacket(OSCMessage packet, List<Stage> stages, string[] addressParts)
        {
            //should match /elm/stages/*/live/intensity 0.8

            if (addressParts.Length < 5) return;
            string property = addressParts[4];

            bool isRemotelyControlled = false;
            if (property == "mix")
            {
                // mix/a and mix/b set a zone's media or speed, and mix/position sets the fade
                // position.
                if (addressParts.Length < 6) return;
                property = addressParts[5];
                if (packet.numbers.Count > 0)
                {
                    float firstNumber = packet.numbers.First();
                    if (property == "a")
                    {
                        if (addressParts.Length < 7) return;
                        property = addressParts[6];
                        if (property == "media")
                        {
                            // Media numbers are 1-based: 3 selects slot index 2, while 0 or a
                            // number past the slot count empties the zone.
                            int mediaIndex = (int)firstNumber - 1;
                            stages.ForEach((s) => { s.MediaZone1.Media = mediaIndex >= 0 && mediaIndex < m_mediaManager.NbSlots ? m_mediaManager.getSlot(mediaIndex) : null; });
                            isRemotelyControlled = true;
                        }
                        else if (property == "speed")
                        {
                            stages.ForEach((s) => { s.SpeedMediaZone1 = Constants.restrainValue(firstNumber, 0, 10); });
                            isRemotelyControlled = true;
                        }
                    }
                    else if (property == "b")
                    {
                        if (addressParts.Length < 7) return;
                        property = addressParts[6];
                        if (property == "media")
                        {
                            int mediaIndex = (int)firstNumber - 1;
                            stages.ForEach((s) => { s.MediaZone2.Media = mediaIndex >= 0 && mediaIndex < m_mediaManager.NbSlots ? m_mediaManager.getSlot(mediaIndex) : null; });
                            isRemotelyControlled = true;
                        }
                        else if (property == "speed")
                        {
                            stages.ForEach((s) => { s.SpeedMediaZone2 = Constants.restrainValue(firstNumber, 0, 10); });
                            isRemotelyControlled = true;
                        }
                    }
                    else if (property == "position")
                    {
                        // Position changes do not mark stages as remotely controlled.
                        stages.ForEach((s) => { s.FadePosition = Constants.restrainValue(firstNumber, 0, 1); });
                    }
                }
            }
            else if (packet.numbers.Count > 0)
            {
                float firstNumber = packet.numbers.First();
                switch (property)
                {
                    case "intensity":
                        stages.ForEach((s) =>
                        {
                            s.Scheduler.IsOpacityControlSuspended = true;
                            s.Opacity = Constants.restrainValue(firstNumber, 0, 1);
                        });
                        break;

                    case "speed":
                        stages.ForEach((s) => { s.Speed = Constants.restrainValue(firstNumber, 0, 10); });
                        break;

                    case "transitionduration":
                        // Seconds become milliseconds, e.g. 2.5 gives 2500.
                        stages.ForEach((s) => { s.CrossfadeMs = (int)(Constants.restrainValue(firstNumber, 0, 9999) * 1000); });
                        break;
                        
                    case "transitionfx":
                        int transitionMixIndex = (int)firstNumber;
                        // The index is checked against the first matched stage's list and then
                        // used for every matched stage.
                        if (stages.Count > 0 && transitionMixIndex >= 0 && transitionMixIndex < stages.First().MixEffects.Count)
                        {
                            stages.ForEach((s) => { s.MixEffect = s.MixEffects[transitionMixIndex]; });
                        }
                        break;

                    case "media":
                        // An out-of-range number passes null to playMedia.
                        int mediaIndex = (int)firstNumber - 1;
                        MediaSlot media = null;
                        if (mediaIndex >= 0 && mediaIndex < m_mediaManager.NbSlots)
                        {
                            media = m_mediaManager.getSlot(mediaIndex);
                        }
                        stages.ForEach((s) => { s.playMedia(media); });
                        isRemotelyControlled = true;
                        break;

                    case "rgb":
                        // Needs three numbers in 0..1, each scaled by 255 and truncated, e.g. 0.5
                        // gives 127.
                        if (packet.numbers.Count < 3) break;
                        Color color = Color.FromRgb(
                                (byte)(packet.numbers[0] * 255),
                                (byte)(packet.numbers[1] * 255),
                                (byte)(packet.numbers[2] * 255)
                            );
                        stages.ForEach((s) => { s.Scheduler.IsColorFilterControlSuspended = true; s.ColorFilter = color; });
                        break;

                    case "r":
                        // r, g and b replace one channel of the current filter and keep the other
                        // two.
                        stages.ForEach((s) => { s.Scheduler.IsColorFilterControlSuspended = true; s.ColorFilter = Color.FromRgb((byte)(firstNumber * 255), s.ColorFilter.G, s.ColorFilter.B); });
                        break;

                    case "g":
                        stages.ForEach((s) => { s.Scheduler.IsColorFilterControlSuspended = true; s.ColorFilter = Color.FromRgb(s.ColorFilter.R, (byte)(firstNumber * 255), s.ColorFilter.B); });
                        break;

                    case "b":
                        stages.ForEach((s) => { s.Scheduler.IsColorFilterControlSuspended = true; s.ColorFilter = Color.FromRgb(s.ColorFilter.R, s.ColorFilter.G, (byte)(firstNumber * 255)); });
                        break;
                }
            }

            // Set only by the media and speed commands that set the flag above.
            if (isRemotelyControlled)
            {
                stages.ForEach((s) => { s.IsRemotelyControlled = true; });
            }
        }

        /// <summary>
        /// "running" above 0 hands the stages back to the scheduler and lifts both suspensions; 0
        /// or less marks them remotely controlled and calls evaluateInactive.
        /// </summary>
        private void processSchedulerPacket(OSCMessage packet, List<Stage> stages, string[] addressParts)
        {
            if (addressParts.Length < 5) return;
            var property = addressParts[4];

            if (property == "running")
            {
                if (packet.numbers.Count > 0)
                {
                    var isSchedulerActive = packet.numbers[0] > 0;
                    stages.ForEach((s) => { s.IsRemotelyControlled = !isSchedulerActive; });
                    if (isSchedulerActive)
                    {
                        stages.ForEach((s) => { s.Scheduler.IsColorFilterControlSuspended = false; s.Scheduler.IsOpacityControlSuspended = false; });
                    }
                    else
                    {
                        stages.ForEach((s) => { s.Scheduler.evaluateInactive(); });
                    }
                }
            }
            else if (property == "playlists")
            {
                // "playlists/<name>" with a number above 0 starts that playlist, otherwise stops
                // it.
                if (addressParts.Length > 5)
                {
                    var playlistName = addressParts[5];

                    if (packet.numbers.Count > 0)
                    {
                        var isRunning = packet.numbers[0] > 0f;
                        stages.ForEach((s) => { setPlaylistRunning(s, playlistName, isRunning); });
                    }
                }
            }
        }

        /// <summary>
        /// Names match ignoring case; an unknown name does nothing, and stopping clears the current
        /// playlist only when it is the named one.
        /// </summary>
        public void setPlaylistRunning(Stage stage, string playlistName, bool isRunning)
        {
            var playlistFound = stage.Scheduler.Playlists.FirstOrDefault((p) => { return p.Name.Equals(playlistName, StringComparison.InvariantCultureIgnoreCase); });
            if (playlistFound != null)
            {
                if (isRunning)
                {
                    stage.Scheduler.CurPlaylist = playlistFound;
                    stage.IsRemotelyControlled = false;
                }
                else if (stage.Scheduler.CurPlaylist == playlistFound)
                {
                    stage.Scheduler.CurPlaylist = null;
                }
            }
        }

        /// <summary>
        /// E.g. "main*" is escaped to "main\*" and becomes "^main.*$"; other special characters
        /// such as "." are matched literally.
        /// </summary>
        private static string WildCardToRegular(String value)
        {
            return "^" + Regex.Escape(value).Replace(@"\*", ".*") + "$";
        }

        /// <summary>
        /// Runs on the receiver's thread, so it only queues the packet under the lock and leaves
        /// processing to evaluate.
        /// </summary>
        private void receiver_PacketReceived(OSCPacket packet)
        {
            lock(m_lockObject)
            {
                m_packetsReceived.Add(packet);
            }
        }
    }
}
