/*
 * Groups two Art-Net servers: the input server writes into the DMX buffer passed in, and the
 * output server gets no buffer but has receiving switched on. Start, stop and preference calls are
 * passed on to both servers, input first. Output-server settings are saved under a child node
 * named "outputServer", and loading falls back to reading both servers from the same node when
 * that child is absent.
 */
using System.Collections.Generic;
using System.Xml;

namespace TalmeZa.Model.Artnet
{
	public class ArtnetManager
	{
		#region members
		private ArtnetServer m_inputServer = null;	// manages communication with a controller
		private ArtnetServer m_outputServer = null; // manages communication with a fixture
		private SubsystemStatus m_status = new SubsystemStatus();
		#endregion

		public ArtnetManager(DMXUniversesBuffer dmxInBuffer)
		{
			m_inputServer = new ArtnetServer(dmxInBuffer);
			m_outputServer = new ArtnetServer(null);
			m_outputServer.IsReceiveEnabled = true;
			// Makes the manager's Status the parent of the output server's status; the input
			// server's status is not linked here.
			m_outputServer.Status.Parent = Status;
		}

		public void start(List<NetworkAdapter> adapters)
		{
			m_inputServer.start(adapters);
			m_outputServer.start(adapters);
		}

		public void stop()
		{
			m_inputServer.stop();
			m_outputServer.stop();
		}

		public ArtnetServer InputServer { get { return m_inputServer; } }
		public ArtnetServer OutputServer { get { return m_outputServer; } }
		public SubsystemStatus Status { get { return m_status; } }

		public void savePreferences(XmlNode node)
		{
			m_inputServer.savePreferences(node);
			if (m_outputServer != null)
			{
				// This child node is what loadPreferences looks for to tell the two file layouts
				// apart.
				XmlNode channel = XmlHelpers.createChild(node, "outputServer");
				m_outputServer.savePreferences(channel);
			}
		}

		public void loadPreferences(XmlNode node)
		{
			// new config file
			XmlNode outputServerNode = XmlHelpers.getOptionalChild(node, "outputServer");
			if (outputServerNode != null)
			{
				m_inputServer.loadPreferences(node);
				m_outputServer.loadPreferences(outputServerNode);
				return;
			}
			// old config file
			m_inputServer.loadPreferences(node);
			// With no output section, the input server reads the shared node, then has
			// removeAllNodes(true, false) applied, and only after that does the output server read
			// the same node.
			m_inputServer.removeAllNodes(true, false);
			m_outputServer.loadPreferences(node); // when config filed don't contain that section, use input config
		}

		public int InputSubnet
		{
			// InputSubnet is backed by the input server's InputUniverseOffset, while OutputSubnet
			// maps to the output server's OutputSubnet.
			get { return m_inputServer.InputUniverseOffset; }
			set { m_inputServer.InputUniverseOffset = value; }
		}
		public int OutputSubnet
		{
			get { return m_outputServer.OutputSubnet; }
			set { m_outputServer.OutputSubnet = value; }
		}

		public bool isOutputUniverseActive(int universe)
		{
			return m_outputServer.isOutputUniverseActive(universe);
		}
	}
}
