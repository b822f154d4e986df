/*
 * Records a stage note's XML before and after an edit so the edit can be undone and redone.
 * takeSnapshot must run after the edit and before execute, which compares the two snapshots as
 * text; undo and redo make notes visible and reload the matching snapshot.
 */
using System.Xml;
using ELM.Model;

namespace ELM.Command.Stage
{
    public class EditStageNoteCommand : Command
    {
        private XmlNode m_originalXml;
        private XmlNode m_modifiedXml;
        private ELM.Model.Stage m_stage;
        private StageNote m_note;

        public EditStageNoteCommand(ELM.Model.Stage grid, StageNote note)
        {
            m_stage = grid;
            m_note = note;
            m_originalXml = ELM.Model.XmlHelpers.createChild(new XmlDocument(), "Note");
            note.save(m_originalXml);
        }

        /// <summary>
        /// Captures the note's current state as the edited version; calling it again replaces it.
        /// </summary>
        public void takeSnapshot()
        {
            XmlNode xmlNode = ELM.Model.XmlHelpers.createChild(new XmlDocument(), "Notes");
            m_note.save(xmlNode);
            m_modifiedXml = xmlNode;
        }

        public bool execute()
        {
            return m_modifiedXml.OuterXml != m_originalXml.OuterXml;
        }

        public void undo()
        {
            m_stage.IsNotesVisible = true;
            m_note.load(m_originalXml, 1, 1);
        }

        public void redo()
        {
            m_stage.IsNotesVisible = true;
            m_note.load(m_modifiedXml, 1, 1);
        }

        public string Name => "Modify note";

        public bool canMerge(Command other)
        {
            return false;
        }

        public void merge(Command other)
        {}
    }
}
