/*
 * Keeps a named set of stages taken from a console, together with that set's sequences and
 * performer, and keeps the set in step with the console. The constructor subscribes to three
 * console events, and the handlers replace or remove stages as the console changes them. Dispose
 * must be called to unsubscribe, or the console keeps the group reachable and keeps editing it.
 * Saving writes stage IDs only. Loading resolves those IDs back to live console stages, so the
 * console's stages must exist before load runs.
 */
using ELM.Model.Media;
using ELM.Model.Voxel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ELM.Model.Sequences
{
    /// <summary>
    /// Groups a number of stages.
    /// </summary>
    public class StagesGroup : IDisposable
    {
        public StagesGroup(Console console)
        {
            this.m_console = console;
            // The ID is a fresh GUID until load overwrites it with the stored one.
            this.ID = Guid.NewGuid().ToString();

            this.Performer = new StagesGroupPerformer(console, this);
            this.StagesSequences = new StagesSequences(console.MediaManager);
            // These subscriptions hold this group in the console's event lists until Dispose
            // removes them.
            this.m_console.StageBeingReplaced += M_console_StageBeingReplaced; ;
            this.m_console.StageDeleted += M_console_StageDeleted;
            this.m_console.VoxelStageDeleted += M_console_VoxelStageDeleted;
        }

        public MediaManager MediaManager => this.m_console.MediaManager;

        /// <summary>
        /// The id.
        /// </summary>
        public string ID
        {
            get;
            private set;
        }

        public event EventHandler<string> NameChanged;

        /// <summary>
        /// String indicating the name.
        /// </summary>
        public String Name
        {
            get { return this.m_name; }
            // Assigning the current name again returns early, so NameChanged fires only on a real
            // change.
            set { if (this.m_name == value) return; this.m_name = value; this.NameChanged?.Invoke(this, this.m_name); }
        }

        public event EventHandler<IReadOnlyList<Stage>> StagesChanged;

        public IReadOnlyList<Stage> Stages
        {
            get { return this.m_stages; }
            // There is no equality check, so every assignment raises StagesChanged, even with the
            // same list. Handlers therefore build a new list and assign it here instead of
            // mutating in place.
            set { this.m_stages = value;  this.StagesChanged?.Invoke(this, this.m_stages); }
        }

        public StagesSequences StagesSequences { get; }

        public StagesGroupPerformer Performer { get; }

        public StagesSnapshot takeSnapshot(IReadOnlyList<Stage> stages, bool storeMediaParams)
        {
            StagesSnapshot snapshot = new StagesSnapshot(this.m_console.MediaManager, stages, storeMediaParams);

            return snapshot;
        }

        /// <summary>
        /// Called when the comp is being saved to stores its data in the node
        /// provided.
        /// </summary>
        /// <param name="node">the node to which to save the data</param>
        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "name", this.Name);
            XmlHelpers.setAttribute(node, "id", this.ID);

            XmlNode stagesNode = XmlHelpers.createChild(node, "stages");
            // Only stage IDs are written, so load depends on the console already holding stages
            // with these IDs.
            foreach (Stage stage in this.Stages)
            {
                XmlHelpers.setAttribute(XmlHelpers.createChild(stagesNode, "stage"), "id", stage.ID);
            }

            this.StagesSequences.save(XmlHelpers.createChild(node, "stages-sequences"));
            this.Performer.save(XmlHelpers.createChild(node, "performer"));
        }

        /// <summary>
        /// Called when the comp is loading from file in order to restore its data from
        /// the node provided.
        /// </summary>
        /// <param name="node">the node from which to load the data</param>
        /// <param name="newId">if <see langword="true"/> the id of the group will be changed</param>
        public void load(XmlNode node, bool newId = false)
        {
            this.Name = XmlHelpers.getOptionalAttributeAsString(node, "name", this.Name);
            // A missing attribute keeps the current value. When newId is true, the stored ID is
            // read and then discarded for a new GUID.
            this.ID = XmlHelpers.getOptionalAttributeAsString(node, "id", this.ID);

            if (newId)
            {
                this.ID = Guid.NewGuid().ToString();
            }

            List<Stage> stages = new List<Stage>();
            XmlNode stagesNode = XmlHelpers.getOptionalChild(node, "stages");
            if (stagesNode != null)
            {
                foreach (XmlNode child in stagesNode.ChildNodes)
                {
                    if (child.Name == "stage")
                    {
                        string id = XmlHelpers.getMandatoryAttributeAsString(child, "id");
                        Stage stage = resolveStage(id);
                        // IDs that match no console stage are dropped silently, so the group loads
                        // with fewer stages instead of failing.
                        if (stage != null)
                        {
                            stages.Add(stage);
                        }
                    }
                }
            }
            this.Stages = stages;

            // Unlike the optional stages child, the sequences and performer children are fetched
            // as mandatory.
            this.StagesSequences.load(XmlHelpers.getMandatoryChild(node, "stages-sequences"));
            this.Performer.load(XmlHelpers.getMandatoryChild(node, "performer"));
        }

        private Stage resolveStage(string id)
        {
            // Console stages are searched before voxel authoring stages, so a console stage wins
            // when both share an ID.
            Stage stage = this.m_console.Stages.FirstOrDefault(s => s.ID == id);
            if (stage != null) return stage;

            foreach (VoxelStage voxelStage in this.m_console.VoxelStages)
            {
                Stage authoringStage = voxelStage.AuthoringStage;
                if (authoringStage != null && authoringStage.ID == id) return authoringStage;
            }

            return null;
        }

        //
        // IDisposable Interface
        //
        public void Dispose()
        {
            this.m_console.StageBeingReplaced -= M_console_StageBeingReplaced; ;
            this.m_console.StageDeleted -= M_console_StageDeleted;
            this.m_console.VoxelStageDeleted -= M_console_VoxelStageDeleted;

            // Assigning an empty list raises StagesChanged once more, so listeners see the group
            // emptied before the performer is disposed.
            this.Stages = new List<Stage>();
            this.Performer.Dispose();
        }

        private Console m_console;

        private void M_console_StageBeingReplaced(Stage sa, Stage sb)
        {
            // The replacement is appended rather than put in the old slot. For example, replacing
            // A with D in [A, B, C] gives [B, C, D].
            if (this.Stages.Contains(sa))
            {
                List<Stage> l = this.Stages.ToList();
                l.Remove(sa);
                l.Add(sb);
                this.Stages = l;
            }

            // Sequences are updated even when the old stage is not in this group's list.
            this.StagesSequences.replaceStage(sa, sb);
        }

        private void M_console_StageDeleted(Stage stage)
        {
            if (this.m_stages.Contains(stage))
            {
                List<Stage> l = this.m_stages.ToList();
                // Remove drops only the first occurrence, so a stage listed twice would stay once.
                l.Remove(stage);
                this.Stages = l;
            }
        }

        private void M_console_VoxelStageDeleted(object sender, VoxelStage voxelStage)
        {
            // The match is by ID rather than by reference, and only the first stage with that ID
            // is removed.
            Stage stage = this.m_stages.FirstOrDefault(s => s.ID == voxelStage.ID);
            if (stage == null) return;

            List<Stage> l = this.m_stages.ToList();
            l.Remove(stage);
            this.Stages = l;
        }

        private string m_name = "New Group";
        private IReadOnlyList<Stage> m_stages = new List<Stage>();
    }
}
