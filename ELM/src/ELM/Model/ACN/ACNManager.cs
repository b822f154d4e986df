/*
 * Coordinates two sACN/DMX servers that write into one shared DMX input buffer, so that input and
 * output can run on separate network adapters or share one server. start picks which server acts
 * as input by comparing the preferred adapter MACs. The adapter setters keep that choice current
 * at runtime, moving the input universe offset along and raising InputServerChanged when the
 * acting input server changes. Preferences store the acting input server's settings in the given
 * node and the output server's settings in an "outputserver" child.
 */
using System.Collections.Generic;
using System.Xml;

namespace ELM.Model.ACN {
	public class ACNManager {
		public delegate void InputServerChangedHandler(ACNServer oldServer, ACNServer newServer);
		public event InputServerChangedHandler InputServerChanged;

		// The "input" server will either be a separate instanse, or the output server if the preferred adapters are the same.
		ACNServer m_inputServer;
		ACNServer m_outputServer;
		/// <summary>
		/// Points at either m_inputServer or m_outputServer; it is null until start runs.
		/// </summary>
		ACNServer m_curInputServer;
		DMXUniversesBuffer m_dmxInBuffer;
		SubsystemStatus m_status = new SubsystemStatus();

		public ACNManager(DMXUniversesBuffer dmxInBuffer) {
			m_inputServer = new ACNServer(dmxInBuffer);
			m_outputServer = new ACNServer(dmxInBuffer);
			m_dmxInBuffer = dmxInBuffer;
			// Only the output server's status is linked under this manager's status.
			m_outputServer.Status.Parent = Status;
		}

		public void start(List<NetworkAdapter> adapters) {
			// With equal preferred MACs, only the output server is started and it also handles
			// input.
			if (m_inputServer.PreferredNetworkAdapterMAC == m_outputServer.PreferredNetworkAdapterMAC) {
				m_curInputServer = m_outputServer;
				m_outputServer.start(adapters);
			} else {
				m_curInputServer = m_inputServer;
				m_inputServer.start(adapters);
				m_outputServer.start(adapters);
			}
		}

		public void stop() {
			// Both servers are stopped, including the input server that start may have left
			// unstarted.
			m_inputServer.stop();
			m_outputServer.stop();
		}

		public ACNServer InputServer {
			get { return m_curInputServer; }
		}

		public ACNServer OutputServer {
			get { return m_outputServer; }
		}

		public SubsystemStatus Status {
			get { return m_status; }
		}

		public void setInputServerNetworkAdapter(NetworkAdapter adapter) {
			// This is a reference comparison, while the no-check path below uses Equals.
			if (m_curInputServer.CurNetworkAdapter == adapter)
				return;

			setInputServerNetworkAdapterNoCheck(adapter);
		}

		void setInputServerNetworkAdapterNoCheck(NetworkAdapter adapter) {
			ACNServer oldServer = m_curInputServer;

			// Sharing carries the current input offset over to the output server and stops the
			// separate input server. Otherwise the separate server keeps the current input
			// offset.
			if (adapter.Equals(m_outputServer.CurNetworkAdapter)) {
				m_outputServer.InputUniverseOffset = m_curInputServer.InputUniverseOffset;
				m_curInputServer = m_outputServer;
				m_inputServer.stop();
			} else {
				m_inputServer.InputUniverseOffset = m_curInputServer.InputUniverseOffset;
				m_inputServer.CurNetworkAdapter = adapter;
				m_curInputServer = m_inputServer;
			}

			// The event fires only when the acting server changes, not for an adapter change on
			// the same separate server.
			if (oldServer != m_curInputServer) {
				if (InputServerChanged != null)
					InputServerChanged(oldServer, m_curInputServer);
			}
		}

		public void setOutputServerNetworkAdapter(NetworkAdapter adapter) {
			if (m_outputServer.CurNetworkAdapter == adapter)
				return;

			// Captured before the output adapter changes at the assignment below, because the
			// current input server may be the output server itself.
			NetworkAdapter oldAdapter = m_curInputServer.CurNetworkAdapter;
			// Example: input and output share adapter A and output moves to B. A.Equals(A) and
			// !A.Equals(B) give true, so input is rebuilt on A as a separate server.
			bool oldInputHadSameOutput = m_curInputServer.CurNetworkAdapter.Equals(m_outputServer.CurNetworkAdapter) && !m_curInputServer.CurNetworkAdapter.Equals(adapter);
			// Example: input is separate on A, output is on B and output moves to A. !A.Equals(B)
			// and A.Equals(A) give true, so input then shares the output server.
			bool newInputHasSameOutput = !m_curInputServer.CurNetworkAdapter.Equals(m_outputServer.CurNetworkAdapter) && m_curInputServer.CurNetworkAdapter.Equals(adapter);

			m_outputServer.CurNetworkAdapter = adapter;

			if (oldInputHadSameOutput) {
				setInputServerNetworkAdapterNoCheck(oldAdapter);
			} else if (newInputHasSameOutput) {
				setInputServerNetworkAdapterNoCheck(adapter);
			}
		}

		public void savePreferences(XmlNode node) {
			// The acting input server's settings go directly into node, which loadPreferences
			// reads into m_inputServer.
			m_curInputServer.savePreferences(node);

			if (m_outputServer != null) {
				XmlNode outputNode = XmlHelpers.createChild(node, "outputserver");
				m_outputServer.savePreferences(outputNode);
			}
		}

		public void loadPreferences(XmlNode node) {
			XmlNode outputServerNode = XmlHelpers.getOptionalChild(node, "outputserver");
			if (outputServerNode != null) {
				m_inputServer.loadPreferences(node);
				m_outputServer.loadPreferences(outputServerNode);
			} else {
				// Old file format, where there was only a single network adapter.
				m_inputServer.loadPreferences(node);
				// Both servers read the same node, so their preferred MACs match and start will
				// share one server.
				m_outputServer.loadPreferences(node);
			}
		}
	}
}
