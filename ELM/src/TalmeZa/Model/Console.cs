/*
 * Holds the stage list and the subsystem managers, and drives them. The constructor wires the
 * managers, start and stop run them, save, load and the preference pair move their state to and
 * from XML, and evaluate computes one frame. Each frame waits for the previous frame's
 * asynchronous transforms, feeds input to the stages and lets them pick media. It then starts new
 * transforms, updates media, has the stages write into the merger and applies the licensed
 * universe limit, before merging and sending output outside the locks. Where both locks are held,
 * m_mediaLock is always taken before the stage list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using TalmeZa.Model.EventHandling;
using TalmeZa.Model.Input;
using TalmeZa.Model.Licence;
using TalmeZa.Model.Media;
using TalmeZa.Model.Output;

namespace TalmeZa.Model
{
    public class Console
    {
        private bool m_isSchedulerActive = true;
        /// <summary>
        /// While set, evaluate returns at once. load sets the field directly, which skips the clock
        /// handling in Paused.
        /// </summary>
        private bool m_isPaused;
        private bool m_isStagesAccessRestricted;
        private bool m_isStagesLocked;
        private Player m_player;
        private readonly SubsystemStatus m_status = new SubsystemStatus();
        private LicenceManager m_licenceManager;
        private SystemInfo m_systemInfo;
        private OutputManager m_outputManager;
        private InputManager m_inputManager;
        private MediaManager m_mediaManager;
        private DateTimeManager m_dateTimeManager;
        /// <summary>
        /// Shared with the media manager, so media work and stage evaluation exclude each other.
        /// </summary>
        object m_mediaLock = new object();
        /// <summary>
        /// Also serves as the lock object for every change to the stage list.
        /// </summary>
        private readonly List<Stage> m_stages = new List<Stage>();
        private StageMerger m_stageMerger = new StageMerger();
        /// <summary>
        /// Started in the constructor. Its elapsed milliseconds are passed to the stages as play
        /// time, and Paused stops and restarts it.
        /// </summary>
        private readonly Stopwatch m_playTimeClock = new Stopwatch();
        private readonly NetworkAdapterManager m_networkManager = new NetworkAdapterManager();
        /// <summary>
        /// Only created in start, so evaluate must not run before start, and stop checks it for
        /// null.
        /// </summary>
        private MediaZoneTransformsExecutor m_mediaZoneTransformsExecutor;
        private readonly ConsoleEventHandler m_eventHandler = new ConsoleEventHandler();

        #region Events

        public delegate void IsStagesLockedChangedHandler(bool locked);

        public delegate void StageAddedHandler(Stage Stage, int index);

        public delegate void StageDeletedHandler(Stage Stage);

        #endregion Events

        #region Methods

        /// <summary>
        /// The construction order matters. The adapters are scanned before the output manager is
        /// built on them, and the input manager takes the output manager's Art-Net input server,
        /// sACN server and DMX buffers, so it comes last. Each manager's status is parented to this
        /// console's Status.
        /// </summary>
        public Console()
        {
            m_systemInfo = new SystemInfo();
            m_player = new Player(this);
            m_playTimeClock.Start();

            m_networkManager.scanForAdapters();

            m_outputManager = new OutputManager(m_networkManager);
            m_outputManager.Status.Parent = Status;

            // The limiter reads the player's desired frame rate on each access, so a later change
            // of fps also limits media.
            m_mediaManager = new MediaManager(m_mediaLock, new PlayerFrameRateLimiter(m_player));
            m_mediaManager.Status.Parent = Status;

            m_dateTimeManager = new DateTimeManager();
            m_dateTimeManager.Status.Parent = Status;
            m_dateTimeManager.AddedMinutesChanged += m_dateTimeManager_AddedMinutesChanged;

            m_inputManager = new InputManager(
                    m_outputManager.ArtnetInputServer,
                    m_outputManager.ACNServer,
                    m_outputManager.DMXUniversesBuffer,
                    m_mediaManager
                );
            m_inputManager.Status.Parent = Status;
        }

        public ApplicationEventHandler EventHandler
        {
            get { return m_eventHandler; }
        }

        public LicenceManager LicenceManager
        {
            get { return m_licenceManager; }
            set { m_licenceManager = value; }
        }

        public SystemInfo SystemInfo
        {
            get { return m_systemInfo; }
        }

        /// <summary>
        /// Turning access restriction off also unlocks the stages through its setter. The stages
        /// are deleted under m_mediaLock so no frame evaluates them midway.
        /// </summary>
        public void newProject()
        {
            IsSchedulerActive = true;
            IsStagesAccessRestricted = false;

            lock (m_mediaLock)
            {
                deleteAllStages();
            }
        }

        /// <summary>
        /// Preferences cover only output and date-time settings; the stages and media belong to
        /// save.
        /// </summary>
        public void savePreferences(XmlNode node)
        {
            m_outputManager.savePreferences(XmlHelpers.createChild(node, "output"));
            m_dateTimeManager.savePreferences(XmlHelpers.createChild(node, "dateTime"));
        }

        /// <summary>
        /// A missing child node leaves that manager's current settings untouched instead of
        /// failing.
        /// </summary>
        public void loadPreferences(XmlNode node)
        {
            var outputNode = XmlHelpers.getOptionalChild(node, "output");
            if (outputNode != null)
                m_outputManager.loadPreferences(outputNode);

            var dateTimeNode = XmlHelpers.getOptionalChild(node, "dateTime");
            if (dateTimeNode != null)
                m_dateTimeManager.loadPreferences(dateTimeNode);
        }

        /// <summary>
        /// The stage list is locked while the stages are written so it cannot change mid-save. Each
        /// stage also receives the media base directory.
        /// </summary>
        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "fps", m_player.DesiredFramesPerSecond);
            XmlHelpers.setAttribute(node, "isStagesAccessRestricted", IsStagesAccessRestricted);

            lock (m_stages)
            {
                var stagesNode = XmlHelpers.createChild(node, "stages");
                foreach (Stage lStage in m_stages)
                {
                    lStage.save(XmlHelpers.createChild(stagesNode, "stage"), m_mediaManager.BaseDir);
                }
            }
            lock (m_mediaLock)
            {
                m_mediaManager.save(XmlHelpers.createChild(node, "media"));
            }
            m_outputManager.save(XmlHelpers.createChild(node, "output"));
            m_inputManager.save(XmlHelpers.createChild(node, "input"));
        }

        public void load(XmlNode node, WorkProgress progress)
        {
            try
            {
                // Setting the field makes evaluate skip frames during the load while the play
                // clock keeps running.
                m_isPaused = true;

                m_player.DesiredFramesPerSecond = XmlHelpers.getMandatoryAttributeAsInt(node, "fps");
                IsStagesAccessRestricted = XmlHelpers.getOptionalAttributeAsBool(node, "isStagesAccessRestricted", false);

                // m_mediaLock is held across the whole load, so no frame runs against half-loaded
                // media or stages.
                lock (m_mediaLock)
                {
                    lock (m_stages)
                    {
                        var mediaProgress = new WorkProgress();
                        mediaProgress.Parent = progress;
                        mediaProgress.setParentTransform(0, .5);
                        m_mediaManager.load(XmlHelpers.getMandatoryChild(node, "media"), mediaProgress);
                    }

                    progress.SubTitle = "Loading stages...";
                    // Existing stages are deleted only after media has loaded. Each deletion
                    // raises StageDeleted.
                    deleteAllStages();

                    var stagesNode = XmlHelpers.getMandatoryChild(node, "stages");
                    // Counts every child node, including any that are not "stage", and iStage
                    // advances for each node, so the percent spans all children. For example, the
                    // third of four nodes reports 2/4 × 100 = 50.
                    int nbStages = stagesNode.ChildNodes.Count;
                    int iStage = 0;

                    var curStageProgress = new WorkProgress();
                    curStageProgress.Parent = progress;
                    curStageProgress.setParentTransform(50, .5);

                    foreach (XmlNode stageNode in stagesNode)
                    {
                        if (progress.IsCancelled)
                            break;

                        if (stageNode.Name == "stage")
                        {
                            curStageProgress.Percent = (int)((double)iStage / nbStages * 100);
                            try
                            {
                                addStage(Stage.load(stageNode, -1, -1, MediaManager, false, m_mediaManager.BaseDir));
                            }
                            catch (Exception e)
                            {
                                // An error-tolerant load skips the failing stage and logs its
                                // exception chain joined by ">". Otherwise the exception
                                // propagates and ends the load.
                                if (progress.IsErrorTolerant)
                                    progress.logWarning(Constants.formatException(e, ">"));
                                else
                                    throw;
                            }
                        }
                        ++iStage;
                    }
                    // A cancelled load leaves a partial project, so newProject clears it. The
                    // output and input settings are read only when every stage was processed.
                    if (progress.IsCancelled)
                    {
                        newProject();
                    }
                    else
                    {
                        m_outputManager.load(XmlHelpers.getMandatoryChild(node, "output"));   
                        m_inputManager.load(XmlHelpers.getMandatoryChild(node, "input"));
                    }
                    IsSchedulerActive = true;
                }
            }
            finally
            {
                // Runs even when the load throws, so frames resume. It also leaves the console
                // unpaused when it was paused before loading.
                m_isPaused = false;
            }
        }

        /// <summary>
        /// The count is taken first and index 0 is deleted each time, because deleteStage shrinks
        /// the list. Monitor locks are re-entrant, so deleteStage can lock m_stages again.
        /// </summary>
        private void deleteAllStages()
        {
            lock (m_stages)
            {
                int nbStages = m_stages.Count;
                for (int i = 0; i < nbStages; ++i)
                    deleteStage(m_stages[0]);
            }
        }

        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        public DateTimeManager DateTimeManager
        {
            get { return m_dateTimeManager; }
        }

        public MediaManager MediaManager
        {
            get { return m_mediaManager; }
        }

        public OutputManager OutputManager
        {
            get { return m_outputManager; }
        }

        public InputManager InputManager
        {
            get { return m_inputManager; }
        }

        public Player Player
        {
            get { return m_player; }
        }

        public StageMerger StageMerger
        {
            get { return m_stageMerger; }
            set { m_stageMerger = value; }
        }

        /// <summary>
        /// Rescans the adapters so output starts on the adapters present now, not those found at
        /// construction. The transform executor must exist before the player begins frames.
        /// </summary>
        public void start()
        {
            m_networkManager.scanForAdapters();
            m_outputManager.start(m_networkManager.NetworkAdapters);
            m_dateTimeManager.start();
            m_mediaZoneTransformsExecutor = new MediaZoneTransformsExecutor();
            m_player.start();
        }

        /// <summary>
        /// The player stops first so no new frame starts while the managers shut down. The
        /// transform executor is skipped if start never ran.
        /// </summary>
        public void stop()
        {
            m_player.stop();
            m_mediaManager.stop();
            m_outputManager.stop();
            m_inputManager.stop();
            if (m_mediaZoneTransformsExecutor != null)
                m_mediaZoneTransformsExecutor.stop();
        }

        /// <summary>
        /// Tells every stage the new manual date-time while holding the stage lock.
        /// </summary>
        void m_dateTimeManager_AddedMinutesChanged(DateTimeManager manager)
        {
            lock (m_stages)
            {
                foreach (Stage lStage in m_stages)
                {
                    lStage.onDateTimeManuallyChanged(manager.DateTime);
                }
            }
        }

        /// <summary>
        /// Needs start to have run and LicenceManager to be set, since both the transform executor
        /// and the licence are used unconditionally.
        /// </summary>
        public void evaluate()
        {
            if (m_isPaused)
                return;

            bool isLicensedUniverseExceeded = false;

            var mediaZonesToEvaluateInParallel = new List<MediaZone>();

            lock (m_mediaLock)
            {
                lock (m_stages)
                {
                    // first: prepare next frame for all tracks that have a transform asynchronously.
                    // do this before and independently of music playback.
                    m_mediaZoneTransformsExecutor.waitUntilTransformsFinished();

                    long playTime = m_playTimeClock.ElapsedMilliseconds;

                    m_inputManager.evaluate(m_stages);

                    // then: evaluate all stages for playback
                    foreach (Stage lStage in m_stages)
                    {
                        // evaluateMediaNeeded will return which tracks can / need to be evaluated asynchronously in mediaZonesToEvaluateInParallel.
                        lStage.evaluateMediaNeeded(m_isSchedulerActive, m_dateTimeManager.DateTime, playTime, m_dateTimeManager.IsDuringDaylight, mediaZonesToEvaluateInParallel);
                    }

                    // second: initialize the evaluation of all tracks that have a transform AND have MediaNeeded change only.
                    // note that we do that before updating the non asynchronous tracks
                    // so that synchronized transforms put a common hold on all the zones involved.
                    m_mediaZoneTransformsExecutor.evaluateAsync(mediaZonesToEvaluateInParallel);

                    m_mediaManager.evaluate();

                    // evaluate all stages for output
                    m_stageMerger.beforeEvaluate();
                    foreach (Stage lStage in m_stages)
                    {
                        lStage.evaluateOutput(m_stageMerger, m_outputManager);
                    }


                    // A licence allowing 4 universes with 5 in use counts as exceeded.
                    if (m_outputManager.NbUsedUniverses > m_licenceManager.Licence.MaxUniverses)
                    {
                        isLicensedUniverseExceeded = true;
                    }
                    // The warning fires only when the limit is first passed. The flag set below
                    // keeps it from repeating each frame until usage drops back within the limit.
                    if (isLicensedUniverseExceeded && !m_licenceManager.IsMaxLedsReached)
                    {
                        EventHandler.onWarning("License Limit Reached", "Your license allows a maximum of " + m_licenceManager.Licence.MaxUniverses + " universes. Please remove some LEDs.");
                    }

                    m_licenceManager.IsMaxLedsReached = isLicensedUniverseExceeded;
                }
            } // end of lock the media manager!

            // Merging and sending run after both locks are released, so media and stage edits are
            // not held up by output work.
            m_stageMerger.evaluate(m_outputManager);

            // make sure all input is muted when we're using the same network adapter & universes
            m_outputManager.ArtnetInputServer.AllowReceivingSameComputer = !(
                (m_outputManager.ArtnetInputServer.CurNetworkAdapter == m_outputManager.ArtnetOutputServer.CurNetworkAdapter) &&
                m_outputManager.universeBuffersFor(StripFixture.EDMXUniverseType.ArtNet)[m_outputManager.ArtnetInputServer.InputUniverseOffset].IsInUse
            );

            // Output receives false while the universe limit is exceeded.
            m_outputManager.evaluate(!isLicensedUniverseExceeded);
        }

        public bool IsSchedulerActive
        {
            get { return m_isSchedulerActive; }
            set
            {
                // Returning early on an unchanged value means media is stopped only on a change
                // from on to off.
                if (m_isSchedulerActive == value)
                    return;

                m_isSchedulerActive = value;

                // As this value is checked before applying an action, when the scheduler is turned off
                // we should stop all video (audio and video sync rules cannot play anything if turned off so we dont stop them)
                if (!m_isSchedulerActive)
                {
                    lock (m_stages)
                    {
                        foreach (var stage in m_stages)
                        {
                            stage.playMedia(null);
                        }
                    }
                }
            }
        }

        public bool Paused
        {
            get { return m_isPaused; }
            // Stopping the clock freezes the play time the stages see. Restarting continues from
            // the frozen count instead of jumping ahead.
            set
            {
                m_isPaused = value;
                if (m_isPaused)
                    m_playTimeClock.Stop();
                else
                    m_playTimeClock.Start();
            }
        }

        public bool IsStagesAccessRestricted
        {
            get { return m_isStagesAccessRestricted; }
            set
            {
                if (m_isStagesAccessRestricted == value)
                    return;

                m_isStagesAccessRestricted = value;
                // A change in restriction also sets the lock state, replacing any value set
                // directly on IsStagesLocked.
                IsStagesLocked = m_isStagesAccessRestricted;
            }
        }

        public event IsStagesLockedChangedHandler IsStagesLockedChanged;

        public bool IsStagesLocked
        {
            get { return m_isStagesLocked; }
            set
            {
                // The event is raised only on an actual change.
                if (m_isStagesLocked == value)
                    return;

                m_isStagesLocked = value;
                if (IsStagesLockedChanged != null)
                    IsStagesLockedChanged(m_isStagesLocked);
            }
        }

        /// <summary>
        /// Returns the live list. This class locks on it for each change, so readers on other
        /// threads need the same lock.
        /// </summary>
        public List<Stage> Stages
        {
            get { return m_stages; }
        }

        /// <summary>
        /// StageAdded is raised inside the lock with the new last index, so handlers run while the
        /// list is held.
        /// </summary>
        public void addStage(Stage stage)
        {
            lock (m_stages)
            {
                m_stages.Add(stage);
                stage.MediaManager = MediaManager;
                if (StageAdded != null)
                    StageAdded(stage, m_stages.Count - 1);
            }

        }

        /// <summary>
        /// A stage not in the list is ignored and raises no event. StageDeleted is raised after the
        /// lock is released.
        /// </summary>
        public void deleteStage(Stage Stage)
        {
            lock (m_stages)
            {
                if (!m_stages.Contains(Stage))
                    return;
                m_stages.Remove(Stage);
                Stage.Dispose(m_outputManager);
            } // end lock m_stages

            if (StageDeleted != null)
                StageDeleted(Stage);
        }

        /// <summary>
        /// Keeps the removed stage's position for the new one. stageToRemove must be in the list,
        /// or IndexOf gives -1 and Insert throws. Both events are raised inside the lock, deletion
        /// first.
        /// </summary>
        public void replaceStage(Stage stageToRemove, Stage stageToAdd)
        {
            lock (m_stages)
            {
                int stageToRemoveIndex = m_stages.IndexOf(stageToRemove);
                m_stages.Remove(stageToRemove);
                m_stages.Insert(stageToRemoveIndex, stageToAdd);
                stageToAdd.MediaManager = MediaManager;
                stageToRemove.Dispose(m_outputManager);

                if (StageDeleted != null)
                    StageDeleted(stageToRemove);

                if (StageAdded != null)
                    StageAdded(stageToAdd, stageToRemoveIndex);
            }
        }

        public event StageAddedHandler StageAdded;

        public event StageDeletedHandler StageDeleted;

        /// <summary>
        /// The target index is looked up after removal, so the shortened list is used. For example,
        /// in [A,B,C] moving A after C gives [B,C,A]; a null target moves the stage to the front.
        /// No event is raised.
        /// </summary>
        public void moveStageAfter(Stage stage, Stage target)
        {
            lock (m_stages)
            {
                m_stages.Remove(stage);
                if (target != null)
                    m_stages.Insert(m_stages.IndexOf(target) + 1, stage);
                else
                    m_stages.Insert(0, stage);
            }
        }

        /// <summary>
        /// Exposes the player's desired frames per second as the media manager's frame-rate cap,
        /// read live on each access.
        /// </summary>
        public class PlayerFrameRateLimiter : FrameRateLimiter
        {
            private readonly Player m_player;

            public PlayerFrameRateLimiter(Player player)
            {
                m_player = player;
            }

            public int MaxFrameRate
            {
                get { return m_player.DesiredFramesPerSecond; }
            }
        }

        #endregion Methods
    }

    /// <summary>
    /// Wraps each call in an ApplicationEventDesc of the matching level and passes it to the Event
    /// subscribers.
    /// </summary>
    class ConsoleEventHandler : ApplicationEventHandler
    {
        public void onInfo(string title, string details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Info, title, details));
        }

        public void onWarning(string title, Exception details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Warning, title, details));
        }

        public void onWarning(string title, string details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Warning, title, details));
        }

        public void onError(string title, string details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Error, title, details));
        }

        public void onError(string title, Exception details)
        {
            onEvent(new ApplicationEventDesc(ApplicationEventDesc.EventLevel.Error, title, details));
        }

        /// <summary>
        /// With no subscriber the event is dropped.
        /// </summary>
        private void onEvent(ApplicationEventDesc desc)
        {
            if (Event != null)
                Event(desc);
        }

        public event ApplicationEventListener Event;
    }
}
