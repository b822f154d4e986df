using System.Linq;
using System.Xml;

namespace ELM.Model.Sequences
{
    /// <summary>
    /// Verwaltet die Sequences-Groups eines Consoles
    /// Na ja, es verwaltet eher nur die geladenen Groups mit ihren Performern.
    /// </summary>
    public class SequenceManager
    {
        #region construction

        /// <summary>
        /// construction
        /// </summary>
        public SequenceManager(Console console)
        {
            m_console = console;

            resetGroups();
        }

        #endregion


        #region members

        private bool m_isSchedulerActive = true;
        private List<StagesGroup> m_groups = new List<StagesGroup>();
        #endregion

        #region event GroupAdded / GroupDeleted

        public event EventHandler<StagesGroup> GroupAdded; //param => group

        public event EventHandler<StagesGroup> GroupDeleted; //param => group

        #endregion


        #region properties

        // Zugriff sollte NIEMALS während einem Evaluate auf die Liste zugreifen. (stattdessen Console.EvaluateLock nutzen)
        public IReadOnlyList<StagesGroup> Groups => m_groups;

        #endregion


        #region methods

        /// <summary>
        /// fügt eine neue/geladene Group hinzu
        /// </summary>
        public void addGroup(StagesGroup group)
        {
            // The list is never changed in place: a new list is built and swapped in, so a loop
            // already running over the old Groups keeps a stable copy.
            var newList = Groups.ToList();
            newList.Add(group);
            m_groups = newList;

            GroupAdded?.Invoke(this, group);
        }

        /// <summary>
        /// löscht eine Group
        /// </summary>
        public void deleteGroup(StagesGroup group)
        {
            // Copy-on-write as in addGroup; the group is disposed before GroupDeleted fires, so
            // handlers receive a disposed group.
            var newList = Groups.ToList();
            newList.Remove(group);
            group.Dispose();
            m_groups = newList;

            GroupDeleted?.Invoke(this, group);
        }

        /// <summary>
        /// löscht alle Groups und "resetted" den Scheduler
        /// </summary>
        public void resetGroups()
        {
            // deleteGroup swaps m_groups for a new list, so this loop keeps walking the old list
            // and every group gets deleted.
            foreach (var group in m_groups)
            {
                deleteGroup(group);
            }

            // Both setters return early when the value is unchanged, so their events fire only if
            // the values differed before the reset.
            IsSchedulerActive = true; // Scheduler default beim Reset wieder aktiv setzen
            StopSchedulerDuringDaylight = false; // Window of Day dafür ebenfalls zurücksetzen
        }

        /// <summary>
        /// moved die andere Group hinter die eine Group
        /// </summary>
        public void moveGroupAfter(StagesGroup group, StagesGroup target)
        {
            // With a null target the group goes to the front. The group is removed first so that
            // IndexOf(target) is computed on the list without it.
            var newList = Groups.ToList();
            newList.Remove(group);
            if (target != null)
            {
                // If target is not in the list, IndexOf gives -1 and the group is inserted at
                // index 0.
                newList.Insert(newList.IndexOf(target) + 1, group);
            }
            else
            {
                newList.Insert(0, group);
            }
            m_groups = newList;
        }

        public void evaluatePerformersMediaNeeded(DateTime now, long timeMs, bool isDuringDaylight)
        {
            foreach (var group in Groups)
            {
                // The manager-wide scheduler flag is passed in on every evaluate rather than
                // stored in each group.
                group.Performer.evaluateMediaNeeded(IsSchedulerActive, now, timeMs, isDuringDaylight);
            }
        }

        public void evaluatePerformersValues(long timeMs)
        {
            foreach (var group in Groups)
            {
                group.Performer.evaluateValues(timeMs);
            }
        }

        #endregion


        #region properties IsSchedulerActive

        public event EventHandler<bool> IsSchedulerActiveChanged; //param => IsSchedulerActive

        public bool IsSchedulerActive
        {
            get => m_isSchedulerActive;
            set // No need to lock the evaluate here. This is just a flag.
            {
                if (m_isSchedulerActive == value) return;
                m_isSchedulerActive = value;

                // Forces each scheduler to choose its sequence again on the next evaluate, so
                // toggling takes effect without waiting for the current sequence to end.
                foreach (var group in m_groups)
                {
                    group.Performer.SequenceScheduler.makeSureToSelectSequenceAtNextEvaluate();
                }

                IsSchedulerActiveChanged?.Invoke(this, m_isSchedulerActive);
            }
        }

        #endregion

        #region properties Window of Day

        public event EventHandler<bool> StopSchedulerDuringDaylightChanged; //param => StopSchedulerDuringDaylight

        private bool m_stopSchedulerDuringDaylight = false;

        public bool StopSchedulerDuringDaylight
        {
            get => m_stopSchedulerDuringDaylight;
            set // No need to lock the evaluate here. This is just a flag.
            {
                if (m_stopSchedulerDuringDaylight == value) return;

                m_stopSchedulerDuringDaylight = value;

                // Pushed into every existing group. Groups added later are not updated here, which
                // is why load sets this only after all groups are added.
                foreach (var group in Groups)
                {
                    group.Performer.SequenceScheduler.StopDuringDaylight = m_stopSchedulerDuringDaylight;
                }

                StopSchedulerDuringDaylightChanged?.Invoke(this, m_stopSchedulerDuringDaylight);
            }
        }

        #endregion


        #region save / load

        private Console m_console;

        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "stopSchedulerDuringDaylight", StopSchedulerDuringDaylight);

            var groupsNode = XmlHelpers.createChild(node, "stagesGroups");
            foreach (var group in Groups)
            {
                group.save(XmlHelpers.createChild(groupsNode, "stagesGroup"));
            }
        }

        public void load(XmlNode node)
        {
            // Loading replaces everything: existing groups are disposed first and the scheduler
            // flags return to their defaults.
            resetGroups();

            var groupsNode = XmlHelpers.getMandatoryChild(node, "stagesGroups");
            foreach (XmlNode groupNode in groupsNode.ChildNodes)
            {
                // Child nodes with other names, such as comments or whitespace nodes, are skipped.
                if (groupNode.Name != "stagesGroup") continue;

                var group = new StagesGroup(m_console);
                group.load(groupNode, false);

                addGroup(group);
            }

            // Set last so the value reaches the schedulers of the groups just loaded. A missing
            // attribute means false.
            StopSchedulerDuringDaylight = XmlHelpers.getOptionalAttributeAsBool(node, "stopSchedulerDuringDaylight", false);
        }

        #endregion
    }
}
