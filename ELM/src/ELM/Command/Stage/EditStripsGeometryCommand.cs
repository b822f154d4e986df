using ELM.Model;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ELM.Command.Stage
{
	/// <summary>
	/// Undo/redo restores only strip geometry, stored as two XML snapshots: the state before the
	/// edit and the state after it.
	/// </summary>
	public class EditStripsGeometryCommand : FixtureCommand
	{
		/// <summary>
		/// The order matters, because snapshot child nodes are applied back by index in this list's
		/// order.
		/// </summary>
		List<StripFixture> m_fixtures;

		private XmlNode m_originalConfigNode;
		private XmlNode m_modifiedConfigNode;

		public EditStripsGeometryCommand(IEnumerable<StripFixture> fixtures)
		{
			// assert: all fixtures are of the same Stage

			// always perform undos on the proxies: we may then have to rehook fixtures to the receivers,
			// but we already do that anyway when projectors are re-read.
			m_fixtures = new(fixtures.Select(a => a.IsProxy ? a.ProxiedFixture : a));
			// Deep Copy for No Parameter, Including geometry
			m_originalConfigNode = backupFixtures(m_fixtures);

			//Default behaviour for edits in stage.
			this.InvalidateTransformCenter = true;
		}

		/// Execute the mutate function while recording changes into a newly created
		/// EditStripsGeometryCommand instance and finally take a snapshot of the changes.
		/// If the mutate function returns false, nothing is recorded.
		public static EditStripsGeometryCommand record(IEnumerable<StripFixture> fixtures, System.Func<bool> mutate)
		{
			// record changes to fixtures
			EditStripsGeometryCommand command = new EditStripsGeometryCommand(fixtures);

			// The constructor has already captured the original state, so the discarded command
			// leaves no side effects to revert.
			if (!mutate())
				return null;

			// take a snapshot of the changes to the fixtures.
			command.snapshot();

			return command;
		}

		public IEnumerable<StripFixture> OriginalFixtures
		{
			get { return m_fixtures; }
		}

		public IEnumerable<StripFixture> ModifiedFixtures
		{
			get { return m_fixtures; }
		}

		public bool InvalidateTransformCenter { get; set; }

		public string MergeTag
		{
			get
			{
				// An explicit tag wins; otherwise edits merge only when more than 100 fixtures are
				// involved and a fallback tag is set.
				if (m_mergeTag != null)
				{
					return m_mergeTag;
				}

				if (this.MergeTagWhenManyFixtures != null)
				{
					if (m_fixtures.Count > 100)
					{
						return this.MergeTagWhenManyFixtures;
					}
				}

				return null;
			}
			set
			{
				m_mergeTag = value;
			}
		}

		public string MergeTagWhenManyFixtures { get; set; }

		string m_mergeTag;
		bool m_hasBeenUndoneOnce;

		/// <summary>
		/// Merging keeps this command's modified snapshot and takes the other's original, so one
		/// undo returns to the state before both edits.
		/// </summary>
		public void merge(EditStripsGeometryCommand command)
		{

			//Copy Command.
			//only the original node is required.
			XmlNode original = command.m_originalConfigNode;
			m_originalConfigNode = original.CloneNode(false);
			foreach (StripFixture fixture in m_fixtures)
				m_originalConfigNode.AppendChild(original.ChildNodes[command.m_fixtures.IndexOf(fixture)].CloneNode(true));
		
		}

		public void snapshot()
		{
			// save geometry of all fixtures
			m_modifiedConfigNode = backupFixtures(m_fixtures);
		}

		/// <summary>
		/// A modified snapshot already exists when built through record; otherwise the edit was
		/// done beforehand and is captured now.
		/// </summary>
		public bool execute()
		{
			// the Editor already performed the edit.
			if (m_modifiedConfigNode == null)
				snapshot();

			return m_fixtures.Count > 0;
		}

		public void undo()
		{
			loadConfigNode(m_originalConfigNode);

			m_hasBeenUndoneOnce = true;
		}

		private void loadConfigNode(XmlNode node)
		{
			// Load is Keeping the index order in the XML, therefore it's following the same order as m_fixtures list.
			int i = 0;
			// Assumes the node has one child per fixture in list order; a count mismatch would
			// throw or leave fixtures unrestored.
			foreach (XmlNode childNode in node.ChildNodes)
			{
				m_fixtures[i].Geometry.load(childNode, 1d, 1d);
				i++;
			}
		}

		public void redo()
		{
			loadConfigNode(m_modifiedConfigNode);
		}

		public string Name { get { return awe.jlw(643252); } }

		XmlNode backupFixtures(List<StripFixture> fixtures)
		{
			XmlNode configNode = (new XmlDocument()).createChild(awe.jlw(643210));
			foreach (StripFixture fixture in fixtures)
				fixture.Geometry.save(configNode.createChild(awe.jlw(647023)),true); //Save Inner Index.
			
			return configNode;
		}

		public bool canMerge(Command other)
		{
			EditStripsGeometryCommand geometryCommand = other as EditStripsGeometryCommand;
			if (geometryCommand == null)
				return false;

			// A command that was undone must not absorb later edits, or its original snapshot
			// would be replaced.
			if (geometryCommand.m_hasBeenUndoneOnce)
				return false;

			if (MergeTag == null || MergeTag != geometryCommand.MergeTag)
				return false;

			// Merging needs the same fixture set: equal counts and no fixture missing from the
			// other list.
			if (m_fixtures == null || geometryCommand.m_fixtures == null)
				return false;

			//Asym can't merge.
			return m_fixtures.Count == geometryCommand.m_fixtures.Count && !m_fixtures.Except(geometryCommand.m_fixtures).Any();
		}

		public void merge(Command other)
		{
			EditStripsGeometryCommand geometryCommand = other as EditStripsGeometryCommand;
			if (geometryCommand == null)
				throw new System.Exception(awe.jlw(646923));

			merge(geometryCommand);
		}
	}
}
