using ELM.Model;
using System.Xml;

namespace ELM.Command.Stage
{
	/// <summary>
	/// Copies the configs of each mapping's first fixture onto its second fixture, keeping their
	/// previous configs for undo.
	/// </summary>
	public class MirrorFixtureConfigsCommand : Command
	{
		//  All the serialized configs
		//  at the time when this command is created
		//	Note: although this command doesn't really need a list of strips,
		//	it creates one to reuse the base command function to generate config stacks
		private List<StripFixture> m_fixtures;

		private List<Tuple<StripFixture, StripFixture>> m_mapping;

		//  Backup of all strips
		private XmlNode m_originalConfigNode;
		//  Modified configs node ref
		private XmlNode m_modifiedConfigNode;

		public MirrorFixtureConfigsCommand (List<Tuple<StripFixture, StripFixture>> mapping)
		{
			// Item2 fixtures are the targets; loadConfigNode indexes them in the same order the
			// configs were saved.
			m_fixtures = new(mapping.Select(a => a.Item2));
			//	Store or the fixtures cannot be remapped during redo
			m_mapping = mapping;
		}

		// Interface
		public bool execute ()
		{
			//  Creates the undo stack: before changing anything
			//  Remember all config nodes which were serialized to diff with
			//  the ones dererializated from the new configuration fields
			m_originalConfigNode = backupFixtures(m_fixtures);
			//  Change the list of strip fixtures
			//  to make sure to remember their current state before modification
			m_modifiedConfigNode = backupFixtures(m_mapping.Select(a => a.Item1));
			//  Mirror all the active strips
			try
			{
				loadConfigNode(m_modifiedConfigNode);
			}
			catch (Exception)
			{
				undo();
				throw;
			}
			return m_fixtures.Count > 0;
		}

		// Interface
		public void undo ()
		{
			loadConfigNode(m_originalConfigNode);
		}

		// Interface
		public void redo ()
		{
			loadConfigNode(m_modifiedConfigNode);
		}

		//  Interface
		public string Name
		{
			get
			{
				return "COMMAND_MIRROR_FIXTURES";
			}
		}

		/// <summary>
		/// Children are applied by position, so the node must hold exactly one Format per target
		/// and in the same order.
		/// </summary>
		private void loadConfigNode (XmlNode node)
		{
			int fix = 0;
			foreach (XmlNode n in node.ChildNodes)
			{
				m_fixtures[fix].load(n, 1, 1);
				fix++;
			}
		}

		private XmlNode backupFixtures (IEnumerable<StripFixture> fixtures)
		{
			XmlNode formats = new XmlDocument().createChild("Formats");
			foreach (StripFixture f in fixtures)
			{
				f.save(formats.createChild("Format"), false);
			}
			return formats;
		}

		// Interface
		public bool canMerge (Command other)
		{
			return false;
		}

		// Interface
		public void merge (Command other)
		{
		}
	}
}
