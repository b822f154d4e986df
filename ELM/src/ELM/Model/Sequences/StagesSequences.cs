/*
 * Keeps a fixed table of 255 sequences, all created in the constructor with their index as Id, so
 * each slot is filled and Sequences[i].Id equals i. save writes only the sequences that report
 * NeedToBeSaved, each tagged with its id. load first clears every sequence's steps, then loads
 * each sequence element into the slot its id names.
 */
using System.Xml;
using ELM.Model.Media;

namespace ELM.Model.Sequences
{
	public class StagesSequences
	{
		public const int MAX_SEQUENCES = 255;

		private StagesSequence[] m_sequences = new StagesSequence[MAX_SEQUENCES];

		private MediaManager m_mediaManager;
		public StagesSequence[] Sequences => m_sequences;

		public void replaceStage(Stage oldStage, Stage newStage)
		{
			foreach (var sequence in Sequences)
			{
				sequence.replaceStage(oldStage, newStage);
			}
		}

		public void save(XmlNode node)
		{
			foreach (var sequence in Sequences)
			{
				if (sequence.NeedToBeSaved)
				{
					var sub = XmlHelpers.createChild(node, "sequence");
					XmlHelpers.setAttribute(sub, "id", sequence.Id);
					sequence.save(sub);
				}
			}
		}
		public void load(XmlNode node)
		{
			// Sequences absent from the XML end up with no steps, though their names and colors
			// are kept.
			clearAllsequences();
			foreach (XmlNode subNode in node.ChildNodes)
			{
				if (subNode.Name == "sequence")
				{
					int id = XmlHelpers.getMandatoryAttributeAsInt(subNode, "id");
					// Ids of 255 or more are skipped.
					if (id < Sequences.Length)
					{
						Sequences[id].load(subNode);
					}
				}
			}
		}

		private void clearAllsequences()
		{
			foreach (var sequence in Sequences)
			{
				sequence.deleteAllSteps();
			}
		}

		public StagesSequences(MediaManager mediaManager)
		{
			m_mediaManager = mediaManager;
			for (int i = 0; i < Sequences.Length; ++i)
			{
				Sequences[i] = new StagesSequence(i, mediaManager);
			}
		}
	}
}
