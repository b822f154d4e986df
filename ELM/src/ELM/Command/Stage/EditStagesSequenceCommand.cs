using ELM.Model.Sequences;
using ELM.Model;
using System.Linq;
using System.Xml;

namespace ELM.Command.Stage
{
    /// <summary>
    /// Undo state is a whole-sequence XML snapshot taken before the edit and after it.
    /// </summary>
    public class EditStagesSequenceCommand: Command
    {   
        public EditStagesSequenceCommand(StagesSequence sequence)
        {
            m_sequence = sequence;
            // Construct before editing, since this snapshot is the undo state.
            m_originalConfigNode = backupSequence(sequence);
        }

        /// <summary>
        /// Takes a snapshot of the node's state (should be done after the edition is complete)
        /// </summary>
        public void snapshot()
        {
            m_modifiedConfigNode = backupSequence(m_sequence);
        }

        /// <summary>
        /// Takes the snapshot if none was taken yet
        /// </summary>
        /// <returns>True when the sequence differs from its original state</returns>
        public bool execute()
        {
            if (m_modifiedConfigNode == null)
                snapshot();

            // Counts as a change only when the serialized XML differs.
            return (m_originalConfigNode.OuterXml != m_modifiedConfigNode.OuterXml);
        }
        
        public void undo()
        {
            loadConfigNode(m_originalConfigNode);
        }

        public void redo()
        {
            loadConfigNode(m_modifiedConfigNode);
        }

        public string Name => "Edit Stages Sequence";
        
        #region Private

        private StagesSequence m_sequence;
        private XmlNode m_originalConfigNode;
        private XmlNode m_modifiedConfigNode;

        private void loadConfigNode(XmlNode node)
        {
            // load the new state of the sequence from the node
            m_sequence.load(node, false);
        }

        /// <summary>
        /// Each snapshot lives in its own new XmlDocument.
        /// </summary>
        private XmlNode backupSequence(StagesSequence sequence)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode node = XmlHelpers.createChild(doc, "sequence");
            sequence.save(node);
            return node;
        }

        #endregion

        #region Public
        public bool canMerge(Command other) { return false; }
        public void merge(Command other) { }
        #endregion

    }
}
