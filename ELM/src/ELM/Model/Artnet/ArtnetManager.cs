/*
 * Runs two ArtNet servers: a dedicated input server, and an output server that always receives.
 * Only one of them, the current input server, writes received DMX into the shared input buffer.
 * start gives the input role to the dedicated server only when its preferred adapter MAC or port
 * differs from the output server's. The adapter setters move that role between the servers, hand
 * over the buffer and universe offset, and raise InputServerChanged. m_curInputServer is set only
 * in start, so the setters and savePreferences rely on start having run first.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace ELM.Model.Artnet {
    public class ArtnetManager {
        public delegate void InputServerChangedHandler(ArtnetServer oldServer, ArtnetServer newServer);
        private InputServerChangedHandler m_inputServerChangedHandler;

        private ArtnetServer m_inputServer;
        private ArtnetServer m_outputServer;
        /// <summary>
        /// Refers to either m_inputServer or m_outputServer, whichever currently holds the input
        /// role and the DMX input buffer.
        /// </summary>
        private ArtnetServer m_curInputServer;

        // DMX values received from ArtNet.
        private DMXUniversesBuffer m_dmxInBuffer;

        private SubsystemStatus m_status = new SubsystemStatus();

        public ArtnetManager(DMXUniversesBuffer dmxInBuffer) {
            m_inputServer = new ArtnetServer();
            m_outputServer = new ArtnetServer();
            m_dmxInBuffer = dmxInBuffer;
            // Media server always receives artnet.
            m_outputServer.IsReceiveEnabled = true;
            // Only the output server's status is chained to this manager's status here.
            m_outputServer.Status.Parent = Status;
        }

        public void start(List<NetworkAdapter> adapters) {
            // Check which servers to start.
            bool inputEnabled = m_inputServer.PreferredNetworkAdapterMAC != m_outputServer.PreferredNetworkAdapterMAC ||
                                m_inputServer.Port != m_outputServer.Port;
            // Example: both servers prefer the same MAC and port, so the output server handles
            // input alone and the dedicated server is never started.
            if (inputEnabled) {
                m_curInputServer = m_inputServer;
                m_inputServer.start(adapters);
                m_outputServer.start(adapters);
            } else {
                m_curInputServer = m_outputServer;
                m_outputServer.start(adapters);
            }

            // Set the input dmx values.
            m_curInputServer.DMXInBuffer = m_dmxInBuffer;
        }

        public void stop() {
            m_inputServer.stop();
            m_outputServer.stop();
        }

        public void setInputServerNetworkAdapter(NetworkAdapter adapter) {
            // Returning early avoids re-running the switch when the input adapter is unchanged.
            if (m_curInputServer.CurNetworkAdapter == adapter) {
                return;
            }

            setInputServerNetworkAdapterNoCheck(adapter);
        }

        private void setInputServerNetworkAdapterNoCheck(NetworkAdapter adapter) {
            ArtnetServer oldInputServer = m_curInputServer;
            // When input and output share an adapter, the dedicated server is stopped and its
            // buffer cleared, so exactly one server writes into m_dmxInBuffer.
            if (adapter.Equals(m_outputServer.CurNetworkAdapter)) {
                // reuse output server for input.
                m_outputServer.InputUniverseOffset = m_curInputServer.InputUniverseOffset;
                m_curInputServer = m_outputServer;
                m_inputServer.stop();
                m_inputServer.DMXInBuffer = null;
                m_outputServer.DMXInBuffer = m_dmxInBuffer;
            } else {
                // set the input component on a dedicated server.
                m_inputServer.InputUniverseOffset = m_curInputServer.InputUniverseOffset;
                m_inputServer.CurNetworkAdapter = adapter;
                m_curInputServer = m_inputServer;
                m_inputServer.DMXInBuffer = m_dmxInBuffer;
                m_outputServer.DMXInBuffer = null;

            }

            // The event fires only when the role moves between servers, not when the dedicated
            // server merely changes adapter.
            if (oldInputServer != m_curInputServer) {
                // Notify clients the server changed.
                m_inputServerChangedHandler?.Invoke(oldInputServer, m_curInputServer);
            }
        }

        public void setOutputServerNetworkAdapter(NetworkAdapter adapter) {
            if (m_outputServer.CurNetworkAdapter == adapter) {
                return;
            }

            NetworkAdapter prevInputAdapter = m_curInputServer.CurNetworkAdapter;
            // Both flags compare against the output adapter before it changes on the next
            // assignment. Example: input and output on A, output moves to B, so input is reapplied
            // to A on the dedicated server. Input on A, output on B, output moves to A, so input
            // joins the output server.
            bool wasOutputInput = m_curInputServer.CurNetworkAdapter.Equals(m_outputServer.CurNetworkAdapter)
                                  && !m_curInputServer.CurNetworkAdapter.Equals(adapter);
            bool wasInputOutput = !m_curInputServer.CurNetworkAdapter.Equals(m_outputServer.CurNetworkAdapter)
                                  && m_curInputServer.CurNetworkAdapter.Equals(adapter);

            m_outputServer.CurNetworkAdapter = adapter;

            if (wasOutputInput) {
                // reswitch input component to new adapter.
                setInputServerNetworkAdapterNoCheck(prevInputAdapter);
            } else if (wasInputOutput) {
                // reswitch input component to new adapter.
                setInputServerNetworkAdapterNoCheck(adapter);
            }
        }

        public event InputServerChangedHandler InputServerChanged {
            add => m_inputServerChangedHandler += value;
            remove => m_inputServerChangedHandler -= value;
        }

        public ArtnetServer InputServer => m_curInputServer;
        public ArtnetServer OutputServer => m_outputServer;
        public SubsystemStatus Status => m_status;

        public void savePreferences(XmlNode node) {

            // Input settings go directly under the node, and output settings go under the
            // OutputServer child.
            m_curInputServer.savePreferences(node);

            if (m_outputServer != null) {
                XmlNode outputNode = XmlHelpers.createChild(node, "OutputServer");
                m_outputServer.savePreferences(outputNode);
            }
        }

        public void loadPreferences(XmlNode node) {
            // Check if output server preferences
            XmlNode outputNode = XmlHelpers.getOptionalChild(node, "OutputServer");
            if (outputNode != null) {
                m_inputServer.loadPreferences(node, true);
                m_outputServer.loadPreferences(outputNode, false);
            } else {
                // backward compatibility.
                m_inputServer.loadPreferences(node, true);
                m_outputServer.loadPreferences(node, false);
            }
        }
    }
}
