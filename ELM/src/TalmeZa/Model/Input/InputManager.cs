/*
 * Picks one remote-control source for the stages (Art-Net, sACN, a USB DMX input, OSC or HTTP) and
 * applies what arrives to each Stage when evaluate is called. The InputMode setter is where the
 * previous source is torn down and the new one started, with its status linked under this
 * manager's Status. DMX modes read a fixed block of channels per stage from universe 0 of the
 * shared input buffer, starting at DMXAddress; OSC and HTTP modes hand the stages to their own
 * managers. One Stopwatch and a write counter, shared by these paths, decide IsReceiving, and the
 * mode, universe and address setters reset them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Media;
using System.Xml;
using TalmeZa.Model.Artnet;
using TalmeZa.Model.ACN;
using TalmeZa.Model.Media;

namespace TalmeZa.Model.Input
{
    public class InputManager
    {
        public enum EInputMode
        {
            none,
            ArtNet,
            sACN,
            DormerelDmxUsbPro,
            OSC,
            HTTP
        };

        public enum EDMXValueMode
        {
            raw,
            percent,
        };

        public enum EControlMode
        {
            basic,
            extended,
        };

        /// <summary>
        /// Channel index of the first stage's block; stage n starts n * DMXChannelsPerStage
        /// channels later.
        /// </summary>
        private int m_dmxAddress;
        private EDMXValueMode m_dmxValueMode;
        private EInputMode m_inputMode;
        private ArtnetServer m_artnetServer;
        private ACNServer m_acnServer;
        private OSCInputManager m_oscInputManager;
        private HttpInputManager m_httpInputManager;
        private MediaManager m_mediaManager;
        /// <summary>
        /// Stored ports, used when no OSC or HTTP manager exists yet; the new manager is created
        /// with them when that mode is selected.
        /// </summary>
        private int m_httpPort = 80;
        private int m_oscPort = OSCInputManager.DEFAULT_PORT;
        private DMXUniversesBuffer m_inputBuffer;
        private SubsystemStatus m_status = new SubsystemStatus();
        private DormerelUsbProInput m_usbInput = new DormerelUsbProInput();
        /// <summary>
        /// Write counter of universe 0 seen on the previous evaluateIsReceivingDMX call; a
        /// different value means fresh DMX data arrived.
        /// </summary>
        private long m_lastReceiveWriteCounter;
        /// <summary>
        /// Shared by both receive checks: in DMX modes it runs while the write counter stays
        /// unchanged, in OSC and HTTP modes it measures the time since the last packet.
        /// </summary>
        private Stopwatch m_receiveTimer = new Stopwatch();
        /// <summary>
        /// Compared against whole seconds, so the DMX input counts as lost only once at least 6000
        /// ms pass without new data.
        /// </summary>
        private long m_receiveTimeoutSeconds = 5;
        private bool m_isReceiving;

        public InputManager(ArtnetServer artnetServer, ACNServer acnServer, DMXUniversesBuffer inputBuffer, MediaManager mediaManager)
        {
            m_artnetServer = artnetServer;
            m_acnServer = acnServer;
            // The USB input lives as long as this manager, so its status is linked once here,
            // while the other sources are linked only while their mode is active.
            m_usbInput.Status.Parent = Status;
            m_inputBuffer = inputBuffer;
            m_mediaManager = mediaManager;
        }

        public ArtnetServer ArtnetServer
        {
            get
            {
                return m_artnetServer;
            }
        }

        public ACNServer ACNServer
        {
            get
            {
                return m_acnServer;
            }
        }

        /// <summary>
        /// Only inputMode is written for mode none; every other attribute is skipped, and load
        /// reads them only when the mode is not none.
        /// </summary>
        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "inputMode", m_inputMode.ToString());
            if (m_inputMode != EInputMode.none)
            {
                XmlHelpers.setAttribute(node, "dmxAddress", m_dmxAddress);
                XmlHelpers.setAttribute(node, "dmxValueMode", m_dmxValueMode.ToString());
                XmlHelpers.setAttribute(node, "controlMode", ControlMode.ToString());
                // Modes without a universe offset (USB, OSC, HTTP) save 0.
                int universe = 0;
                if (m_inputMode == EInputMode.ArtNet)
                {
                    universe = m_artnetServer.InputUniverseOffset;
                }
                else if (m_inputMode == EInputMode.sACN)
                {
                    universe = m_acnServer.InputUniverseOffset;
                }
                XmlHelpers.setAttribute(node, "dmxUniverse", universe);
                if (m_inputMode == EInputMode.OSC)
                {
                    XmlHelpers.setAttribute(node, "oscPort", OSCPort);
                }
                if (m_inputMode == EInputMode.HTTP)
                {
                    XmlHelpers.setAttribute(node, "httpPort", HTTPPort);
                    XmlHelpers.setAttribute(node, "httpAuthEnabled", m_httpInputManager.IsBasicAuthEnabled);
                    // User name and password are written only while basic authentication is on, so
                    // load keeps the manager's current values when they are absent.
                    if (m_httpInputManager.IsBasicAuthEnabled)
                    {
                        XmlHelpers.setAttribute(node, "httpUserName", m_httpInputManager.BasicAuthUserName);
                        XmlHelpers.setAttribute(node, "httpPassword", m_httpInputManager.BasicAuthPassword);
                    }
                }
            }
        }

        public void load(XmlNode node)
        {
            // Ports are read before InputMode is assigned, because the setter builds the OSC or
            // HTTP manager from OSCPort and HTTPPort.
            m_httpPort = XmlHelpers.getOptionalAttributeAsInt(node, "httpPort", HTTPPort);
            m_oscPort = XmlHelpers.getOptionalAttributeAsInt(node, "oscPort", OSCPort);
            EInputMode inputMode = EInputMode.none;
            // When parsing fails, TryParse sets the out value to the enum's zero member, so an
            // unknown text gives none here, raw for the value mode and basic for the control mode.
            Enum.TryParse(XmlHelpers.getMandatoryAttributeAsString(node, "inputMode"), true, out inputMode);
            InputMode = inputMode;
            if (inputMode != EInputMode.none)
            {
                // Set after InputMode, and DMXUniverse below is routed by the current mode, so
                // these must follow the mode switch.
                DMXAddress = XmlHelpers.getMandatoryAttributeAsInt(node, "dmxAddress");
                EDMXValueMode d = m_dmxValueMode;
                Enum.TryParse(XmlHelpers.getMandatoryAttributeAsString(node, "dmxValueMode"), true, out d);
                DMXValueMode = d;
                EControlMode f = ControlMode;
                Enum.TryParse(XmlHelpers.getOptionalAttributeAsString(node, "controlMode", EControlMode.basic.ToString()), true, out f);
                ControlMode = f;
                // -1 marks a missing attribute, so the server keeps its current offset.
                int universe = XmlHelpers.getOptionalAttributeAsInt(node, "dmxUniverse", -1);
                if (universe != -1)
                {
                    DMXUniverse = universe;
                }
                // Only valid after InputMode has created the HTTP manager.
                if (inputMode == EInputMode.HTTP)
                {
                    m_httpInputManager.IsBasicAuthEnabled = XmlHelpers.getOptionalAttributeAsBool(node, "httpAuthEnabled", m_httpInputManager.IsBasicAuthEnabled);
                    m_httpInputManager.BasicAuthUserName = XmlHelpers.getOptionalAttributeAsString(node, "httpUserName", m_httpInputManager.BasicAuthUserName);
                    m_httpInputManager.BasicAuthPassword = XmlHelpers.getOptionalAttributeAsString(node, "httpPassword", m_httpInputManager.BasicAuthPassword);
                }
            }
        }

        public SubsystemStatus Status
        {
            get
            {
                return m_status;
            }
        }

        public EControlMode ControlMode
        {
            get;
            set;
        }

        public EInputMode InputMode
        {
            get
            {
                return m_inputMode;
            }
            set
            {
                // Assigning the current mode does nothing, so the running source is not restarted.
                if (m_inputMode == value) return;
                try
                {
                    // Old values, the receive timer and the flag are cleared first so that data
                    // from the previous source cannot drive stages under the new mode.
                    m_inputBuffer.clearValues();
                    m_receiveTimer.Reset();
                    m_isReceiving = false;
                    if (m_inputMode == EInputMode.ArtNet)
                    {
                        m_artnetServer.unregisterInputConsumer(this);
                        m_artnetServer.Status.Parent = null;
                    }
                    else if (m_inputMode == EInputMode.sACN)
                    {
                        m_acnServer.unregisterInputConsumer(this);
                    }
                    else if (m_inputMode == EInputMode.DormerelDmxUsbPro)
                    {
                        m_usbInput.stop();
                    }
                    else if (m_inputMode == EInputMode.OSC)
                    {
                        if (m_oscInputManager != null)
                        {
                            m_oscInputManager.stop();
                            m_oscInputManager = null;
                        }
                    }
                    else if (m_inputMode == EInputMode.HTTP)
                    {
                        if (m_httpInputManager != null)
                        {
                            m_httpInputManager.stop();
                            m_httpInputManager = null;
                        }
                    }

                    // The new mode is stored before it is started, so if starting throws, the
                    // catch below overwrites it with none.
                    m_inputMode = value;
                    if (m_inputMode == EInputMode.ArtNet)
                    {
                        m_artnetServer.Status.Parent = Status;
                        m_artnetServer.registerInputConsumer(this);
                    }
                    else if (m_inputMode == EInputMode.sACN)
                    {
                        // sACN receives nothing until a universe is subscribed, so universe index
                        // 0 is subscribed before the consumer is registered.
                        m_acnServer.setInputUniverseSubscribed(0, true);   //1st universe is subscribed by default
                        m_acnServer.registerInputConsumer(this);
                    }
                    else if (m_inputMode == EInputMode.DormerelDmxUsbPro)
                    {
                        m_usbInput.start(m_inputBuffer);
                    }
                    else if (m_inputMode == EInputMode.OSC)
                    {
                        m_oscInputManager = new OSCInputManager(m_mediaManager, OSCPort);
                        m_oscInputManager.Status.Parent = Status;
                        m_oscInputManager.start();
                    }
                    else if (m_inputMode == EInputMode.HTTP)
                    {
                        m_httpInputManager = new HttpInputManager(m_mediaManager, HTTPPort);
                        m_httpInputManager.Status.Parent = Status;
                        m_httpInputManager.start();
                    }
                    // Reached only if the switch completed without an exception, so an error left
                    // by the previous source is cleared.
                    Status.clear();
                }
                catch (Exception e)
                {
                    // Any failure while stopping or starting leaves the manager in mode none, and
                    // the exception is recorded as this manager's error.
                    m_inputMode = EInputMode.none;
                    Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.none, "Error setting mode", e);
                }
            }
        }

        public bool IsReceiving
        {
            get
            {
                return m_isReceiving;
            }
        }

        public int OSCPort
        {
            get
            {
                // The running OSC manager's port wins over the stored one; the HTTPPort property
                // below works the same way.
                return m_oscInputManager?.Port ?? m_oscPort;
            }

            set
            {
                // The manager restarts its receiver when the port changes; the stored value is
                // kept too, for the next mode switch and for save.
                if (m_oscInputManager != null)
                {
                    m_oscInputManager.Port = value;
                }
                m_oscPort = value;
            }
        }

        public HttpInputManager HttpInputManager
        {
            get
            {
                return m_httpInputManager;
            }
        }

        public int HTTPPort
        {
            get
            {
                return m_httpInputManager?.Port ?? m_httpPort;
            }

            set
            {
                if (m_httpInputManager != null)
                {
                    m_httpInputManager.Port = value;
                }
                m_httpPort = value;
            }
        }

        public int DMXUniverse
        {
            // Only Art-Net and sACN carry a universe offset; every other mode reports 0.
            get
            {
                if (InputMode == EInputMode.ArtNet)
                {
                    return ArtnetServer.InputUniverseOffset;
                }
                else if (InputMode == EInputMode.sACN)
                {
                    return ACNServer.InputUniverseOffset;
                }
                return 0;
            }

            set
            {
                // Changing the universe resets the receive state like a mode change, and for modes
                // other than Art-Net and sACN nothing else happens.
                m_inputBuffer.clearValues();
                m_receiveTimer.Reset();
                m_isReceiving = false;
                if (InputMode == EInputMode.ArtNet)
                {
                    ArtnetServer.InputUniverseOffset = value;
                }
                else if (InputMode == EInputMode.sACN)
                {
                    ACNServer.InputUniverseOffset = value;
                }
            }
        }

        public int DMXAddress
        {
            get
            {
                return m_dmxAddress;
            }

            set
            {
                // A new start address invalidates the current values, so they are cleared and
                // receiving must be detected again.
                m_inputBuffer.clearValues();
                m_receiveTimer.Reset();
                m_isReceiving = false;
                m_dmxAddress = value;
            }
        }

        public int DMXChannelsPerStage
        {
            get
            {
                // Size of each stage's block, including its leading control channel.
                return ControlMode == EControlMode.basic ? 8 : 15;
            }
        }

        public EDMXValueMode DMXValueMode
        {
            get
            {
                return m_dmxValueMode;
            }

            set
            {
                m_dmxValueMode = value;
            }
        }

        /// <summary>
        /// Stops the USB, HTTP and OSC sources without changing InputMode or touching the Art-Net
        /// and sACN registrations.
        /// </summary>
        public void stop()
        {
            m_usbInput?.stop();
            m_httpInputManager?.stop();
            m_oscInputManager?.stop();
        }

        /// <summary>
        /// Called with the full stage list on each evaluation; a stage's position in the list
        /// chooses its DMX block.
        /// </summary>
        public void evaluate(List<Stage> stages)
        {
            if (m_inputMode == EInputMode.none)
            {
                foreach (Stage stage in stages)
                {
                    stage.IsRemotelyControlled = false;
                }
            }
            else if (m_inputMode == EInputMode.OSC || m_inputMode == EInputMode.HTTP)
            {
                // Both managers apply packets to the stages themselves and only report whether
                // anything arrived since the previous call.
                bool isReceiving;
                if (m_inputMode == EInputMode.OSC)
                {
                    m_oscInputManager.evaluate(stages, out isReceiving);
                }
                else
                {
                    m_httpInputManager.evaluate(stages, out isReceiving);
                }
                // Each call with packets restarts the timer, so IsReceiving stays true until 1000
                // ms pass with no packet.
                if (isReceiving)
                {
                    m_isReceiving = true;
                    m_receiveTimer.Restart();
                }
                else if (m_isReceiving)
                {
                    // The timer may have been reset by a setter, so it is started here before it
                    // is measured.
                    if (!m_receiveTimer.IsRunning)
                    {
                        m_receiveTimer.Restart();
                    }
                    if (m_receiveTimer.ElapsedMilliseconds > 1000)
                    {
                        m_isReceiving = false;
                    }
                }
            }
            else
            {
                int stageIndex = 0;
                foreach (Stage stage in stages)
                {
                    stage.IsRemotelyControlled = evaluateDMX(stage, stageIndex);
                    stageIndex++;
                }
                // With no stages evaluateIsReceivingDMX is never called, so the flag is cleared
                // here.
                if (stages.Count == 0)
                {
                    m_isReceiving = false;
                }
            }
            Status.clearErrorOnce(60);
        }

        /// <summary>
        /// Returns true only when the stage's control channel is 255 and DMX is still arriving;
        /// only then are the following channels applied to the stage.
        /// </summary>
        private bool evaluateDMX(Stage stage, int stageIndex)
        {
            try
            {
                bool isReceiving = evaluateIsReceivingDMX();
                bool isRemotelyControlled = false;
                // Converts a 0..255 channel value to 0..100 in percent mode, e.g. 128 * 100 / 255
                // = 50.196, which rounds to 50.
                const double PERCENT_TO_VALUE = 100.0 / 255.0;

                // E.g. with DMXAddress 10 in basic mode, the third stage (index 2) starts at 10 +
                // 2 * 8 = 26.
                int address = m_dmxAddress + (stageIndex * DMXChannelsPerStage);
                // E.g. address 500 for stage index 1 in basic mode gives 508 + 8 = 516 > 512, so
                // that stage is not remotely controlled.
                if (address + DMXChannelsPerStage > 512)
                {
                    //config data is overflow the current universe
                    return false;
                }
                // First channel of the block is the take-over switch; the stage values start one
                // channel later.
                byte remoteControlByte = m_inputBuffer.value(0, address);
                address++;

                // When receiving stops, this test fails, so the stage drops back from remote
                // control.
                if (remoteControlByte == 255 && isReceiving)
                {
                    isRemotelyControlled = true;
                    if (ControlMode == EControlMode.basic)
                    {
                        evaluateBasicMode(address, stage, PERCENT_TO_VALUE);
                    }
                    else
                    {
                        evaluateExtendedMode(address, stage, PERCENT_TO_VALUE);
                    }
                }
                return isRemotelyControlled;
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.none, "Error in evaluate for stage " + stage.Name, e);
                return false;
            }
        }

        /// <summary>
        /// Basic block after the control channel: media, opacity, red, green, blue, speed and
        /// crossfade time, one channel each.
        /// </summary>
        private void evaluateBasicMode(int address, Stage stage, double percentToValueMult)
        {
            // Media numbers are 1-based; 0 and numbers beyond the slot count start nothing, so the
            // stage keeps what it plays.
            int zone1MediaIndex = m_dmxValueMode == EDMXValueMode.raw ?
                m_inputBuffer.value(0, address) : (int)Math.Round(m_inputBuffer.value(0, address) * percentToValueMult);
            address++;

            // Full channel range maps to opacity 0..1 through Constants.scale.
            stage.Opacity = Constants.scale(m_inputBuffer.value(0, address), 0, 255, 0, 1);
            address++;

            byte r = m_inputBuffer.value(0, address);
            address++;

            byte g = m_inputBuffer.value(0, address);
            address++;

            byte b = m_inputBuffer.value(0, address);
            address++;

            stage.ColorFilter = Color.FromRgb(r, g, b);

            // 0..255 maps to speed 0..10, e.g. 128 gives about 5.02.
            stage.Speed = m_inputBuffer.value(0, address) / 255.0 * 10.0;
            address++;

            // 0..255 maps to 0..20000 ms, e.g. 51 gives 4000 ms.
            stage.CrossfadeMs = (int)(m_inputBuffer.value(0, address) / 255.0 * 20000.0);
            address++;

            // Basic mode has no channels for these, so each evaluation forces the crossfade effect
            // with a sigmoid transform.
            stage.setCrossfadeMixEffect();
            stage.MixEffectPositionTransform = PositionTransformer.ETransform.sigmoid;

            if (zone1MediaIndex <= m_mediaManager.NbSlots && zone1MediaIndex > 0)
            {
                stage.playMedia(m_mediaManager.getSlot(zone1MediaIndex - 1));
            }
        }

        /// <summary>
        /// Extended block after the control channel: 16-bit opacity, red, green, blue, zone A and B
        /// speeds, zone A and B media, 16-bit fade position, position transform and mix effect
        /// index.
        /// </summary>
        private void evaluateExtendedMode(int address, Stage stage, double percentToValueMult)
        {
            // Two channels, high byte first, give a finer opacity than one channel.
            stage.Opacity = bytesToDouble(m_inputBuffer.value(0, address), m_inputBuffer.value(0, address + 1));
            address += 2;

            byte r = m_inputBuffer.value(0, address);
            address++;

            byte g = m_inputBuffer.value(0, address);
            address++;

            byte b = m_inputBuffer.value(0, address);
            address++;

            stage.ColorFilter = Color.FromRgb(r, g, b);

            stage.SpeedMediaZone1 = m_inputBuffer.value(0, address) / 255.0 * 10.0;
            address++;

            stage.SpeedMediaZone2 = m_inputBuffer.value(0, address) / 255.0 * 10.0;
            address++;

            // 1-based like basic mode, but here an out-of-range number, including 0, empties the
            // zone instead of leaving it unchanged.
            int zone1MediaIndex = m_dmxValueMode == EDMXValueMode.raw ?
                m_inputBuffer.value(0, address) : (int)Math.Round(m_inputBuffer.value(0, address) * percentToValueMult);
            address++;
            stage.MediaZone1.Media = zone1MediaIndex > 0 && zone1MediaIndex <= m_mediaManager.NbSlots ? m_mediaManager.getSlot(zone1MediaIndex - 1) : null;

            int zone2MediaIndex = m_dmxValueMode == EDMXValueMode.raw ?
                m_inputBuffer.value(0, address) : (int)Math.Round(m_inputBuffer.value(0, address) * percentToValueMult);
            address++;
            stage.MediaZone2.Media = zone2MediaIndex > 0 && zone2MediaIndex <= m_mediaManager.NbSlots ? m_mediaManager.getSlot(zone2MediaIndex - 1) : null;

            // Read now but assigned last, after the transform and mix effect from this same block
            // are set.
            double fadePosition = bytesToDouble(m_inputBuffer.value(0, address), m_inputBuffer.value(0, address + 1));
            address += 2;

            // Values 8 and above keep the current transform.
            int mixEffectPositionTransform = m_dmxValueMode == EDMXValueMode.raw ?
                m_inputBuffer.value(0, address) : (int)Math.Round(m_inputBuffer.value(0, address) * percentToValueMult);
            address++;
            if (mixEffectPositionTransform < 8)
            {
                stage.MixEffectPositionTransform = (PositionTransformer.ETransform)mixEffectPositionTransform;
            }

            int mixEffectIndex = m_dmxValueMode == EDMXValueMode.raw ?
                m_inputBuffer.value(0, address) : (int)Math.Round(m_inputBuffer.value(0, address) * percentToValueMult);
            // An index past the stage's list keeps the current mix effect; negative values cannot
            // occur since the channel is a byte.
            if (mixEffectIndex < stage.MixEffects.Count)
            {
                stage.MixEffect = stage.MixEffects[mixEffectIndex];
            }
            address++;

            stage.FadePosition = fadePosition;
        }

        /// <summary>
        /// Joins two channels into 0..1, e.g. 0x80, 0x00 gives 32768 / 65535 ≈ 0.5 and 0xFF, 0xFF
        /// gives 1.0.
        /// </summary>
        private double bytesToDouble(byte msb, byte lsb)
        {
            return ((msb << 8) + lsb) / (double)0xffff;
        }

        /// <summary>
        /// Called once per stage on each evaluation, so later stages in the same pass see an
        /// unchanged counter and start the timer; the next new data stops it again.
        /// </summary>
        private bool evaluateIsReceivingDMX()
        {
            //note: this method should be called at regular intervals to update the IsReceiving flag
            bool status = false;

            long writeCounter = m_inputBuffer.writeCounter(0);
            // An unchanged counter means no new data since the previous call, so the time without
            // data is measured.
            if (m_lastReceiveWriteCounter == writeCounter)
            {
                if (m_receiveTimer.IsRunning)
                {
                    long elapsed = m_receiveTimer.ElapsedMilliseconds;
                    // Integer division: 5999 ms gives 5, still receiving; 6000 ms gives 6 > 5, not
                    // receiving.
                    if (elapsed / 1000 > m_receiveTimeoutSeconds)
                    {
                        status = true;
                    }
                    // IsReceiving turns false after 3 s, earlier than this method's result, which
                    // flips only at 6 s.
                    if (elapsed > 3000)
                    {
                        m_isReceiving = false;
                    }
                }
                else
                {
                    m_receiveTimer.Restart();
                }
            }
            else
            {
                // New data marks receiving and stops the timer until the counter stops changing
                // again.
                m_isReceiving = true;
                if (m_receiveTimer.IsRunning)
                {
                    m_receiveTimer.Stop();
                }
            }

            // Saved on every call so the next call compares against the latest counter.
            m_lastReceiveWriteCounter = writeCounter;

            // status is true only after the timeout, so the result is false only then.
            return !status;
        }
    }
}
