/*
 * Copies each source fixture's configuration onto its paired target, with undo and redo. Each
 * mapping tuple pairs a source (Item1) with a target (Item2), and the targets become m_fixtures.
 * execute saves the targets' current state and the sources' state, then loads the source state
 * into the targets by position. If loading fails, execute restores the targets and rethrows.
 */
using TalmeZa.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace TalmeZa.Command.Stage
{
	public class MirrorFixtureConfigsCommand : Command
	{
		public MirrorFixtureConfigsCommand(List<Tuple<StripFixture, StripFixture>> mapping)
		{
			m_fixtures = new List<StripFixture>(mapping.Select(m => m.Item2));
			m_mapping = mapping;
		}

		public bool execute()
		{
			// Both snapshots are taken in execute, not in the constructor, so they reflect the
			// fixtures at the moment the command runs.
			m_originalConfigNode = backupFixtures(m_fixtures);
			m_modifiedConfigNode = backupFixtures(m_mapping.Select(m => m.Item1));

			try
			{
				loadConfigNode(m_modifiedConfigNode);
			}
			catch (Exception)
			{
				// Restores targets that were already overwritten before the exception is passed
				// on.
				undo();
				throw;
			}

			return m_fixtures.Count > 0;
		}

		public void undo()
		{
			loadConfigNode(m_originalConfigNode);
		}

		public void redo()
		{
			loadConfigNode(m_modifiedConfigNode);
		}

		public string Name
		{
			get { return "Edit strips"; }
		}

		private void loadConfigNode(XmlNode node)
		{
			int i = 0;
			foreach (XmlNode childNode in node.ChildNodes)
			{
				m_fixtures[i].load(childNode, 1, 1);
				i++;
			}
		}

		private XmlNode backupFixtures(IEnumerable<StripFixture> fixtures)
		{
			var doc = new XmlDocument();
			XmlNode rootNode = doc.createChild("root");

			foreach (StripFixture fixture in fixtures)
			{
				fixture.save(rootNode.createChild("fixture"), false);
			}

			return rootNode;
		}

		public bool canMerge(Command other)
		{
			return false;
		}

		public void merge(Command other)
		{
		}

		private List<StripFixture> m_fixtures;
		private List<Tuple<StripFixture, StripFixture>> m_mapping;
		private XmlNode m_originalConfigNode;
		private XmlNode m_modifiedConfigNode;
	}
}
