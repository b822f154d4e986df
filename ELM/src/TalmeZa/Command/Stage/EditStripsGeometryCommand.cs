/*
 * Records strip fixture geometry before and after an edit so the edit can be undone and redone.
 * The constructor saves each fixture's geometry as one child of an XML root node. execute takes
 * the after-state unless snapshot already did, so a caller can edit and then either snapshot or
 * execute. undo and redo reload one of the two snapshots by position, pairing the i-th child with
 * the i-th fixture. Two commands with the same MergeTag and the same fixtures can merge, and the
 * merged command takes the other command's original snapshot as its own.
 */
using System.Collections.Generic;
using System.Xml;
using TalmeZa.Model;
using System.Linq;
using TalmeZa.ViewModel.Stage;
using TalmeZa.ViewModel.Stage.Control;

namespace TalmeZa.Command.Stage
{
	public class EditStripsGeometryCommand : Command
	{
		public EditStripsGeometryCommand(IEnumerable<StripFixture> fixtures)
		{
			// The sequence is copied, so later changes to the caller's collection cannot shift the
			// index pairing used by loadConfigNode.
			m_fixtures = new List<StripFixture>(fixtures);
			// The original state is taken here, so the command must be built before the fixtures
			// change.
			m_originalConfigNode = backupFixtures(m_fixtures);
			InvalidateTransformCenter = true;
		}

		public bool InvalidateTransformCenter { get; set; }

		/// <summary>
		/// Merging needs both commands to carry the same non-null tag; a null tag never merges.
		/// </summary>
		public string MergeTag { get; set; }

		public void merge(EditStripsGeometryCommand command)
		{
			// The other list may hold the same fixtures in another order, so its snapshot is
			// reordered to this list's order, in which loadConfigNode applies it.
			XmlNode original = command.m_originalConfigNode;
			// A shallow clone copies the root element without its children, and the loop then
			// appends the children in this list's order.
			m_originalConfigNode = original.CloneNode(false);
			foreach (StripFixture fixture in m_fixtures)
				m_originalConfigNode.AppendChild(original.ChildNodes[command.m_fixtures.IndexOf(fixture)].CloneNode(true));
		}

		public void snapshot()
		{
			m_modifiedConfigNode = backupFixtures(m_fixtures);
		}

		public bool execute()
		{
			// If snapshot has already run, execute keeps that state and does not read the fixtures
			// again.
			if (m_modifiedConfigNode == null)
				snapshot();

			// A command built from zero strips returns false.
			return m_fixtures.Count > 0;
		}

		public void undo()
		{
			loadConfigNode(m_originalConfigNode);
			// Once this is set, canMerge on another command returns false for this one.
			m_hasBeenUndoneOnce = true;
		}

		public void redo()
		{
			loadConfigNode(m_modifiedConfigNode);
		}

		public string Name
		{
			get { return "Edit geometry"; }
		}

		/// <summary>
		/// Loads children into fixtures by position, so the snapshot must have the same count and
		/// order as m_fixtures.
		/// </summary>
		private void loadConfigNode(XmlNode node)
		{
			int i = 0;
			foreach (XmlNode childNode in node.ChildNodes)
			{
				m_fixtures[i].Geometry.load(childNode, 1, 1);
				i++;
			}
		}

		private XmlNode backupFixtures(List<StripFixture> fixtures)
		{
			var doc = new XmlDocument();
			XmlNode rootNode = doc.createChild("root");

			foreach (StripFixture strip in fixtures)
			{
				strip.Geometry.save(rootNode.createChild("fixture"), true);
			}

			return rootNode;
		}

		/// <summary>
		/// Merge needs the same type, the other command never undone, equal tags, and two lists of
		/// equal length with every fixture of this list present in the other. For example, [A,B]
		/// and [B,A] merge, but [A,B] and [A,C] do not.
		/// </summary>
		public bool canMerge(Command other)
		{
			EditStripsGeometryCommand c2 = other as EditStripsGeometryCommand;

			if (c2 == null)
				return false;

			if (c2.m_hasBeenUndoneOnce)
				return false;

			if (MergeTag == null || MergeTag != c2.MergeTag)
				return false;

			if (m_fixtures == null || c2.m_fixtures == null)
				return false;

			return (m_fixtures.Count == c2.m_fixtures.Count &&
				m_fixtures.Except(c2.m_fixtures).Count() == 0);
		}

		/// <summary>
		/// A command of another type throws here rather than being ignored, so callers check
		/// canMerge first.
		/// </summary>
		public void merge(Command other)
		{
			var typedOther = other as EditStripsGeometryCommand;

			if (typedOther == null)
				throw new System.Exception("Cannot merge a command of another type");

			merge(typedOther);
		}


		private bool m_hasBeenUndoneOnce = false;
		private List<StripFixture> m_fixtures;
		private XmlNode m_originalConfigNode;
		private XmlNode m_modifiedConfigNode;
	}
}
