/*
 * Captures the state of a set of stages, and optionally the configuration of the media they use,
 * so it can be written to XML, read back and reapplied later. Each constructor builds one
 * StageSnapshot per stage, keyed by stage ID, plus MediaSnapshots keyed by media id. restore
 * applies the media configurations first and then the per-stage state, and the snapshot-wide
 * overrides take precedence over captured per-stage values. Playback timing is separate from
 * restore: start arms a timer, and evaluate must be called repeatedly to advance CurPlayTimeMs and
 * to end playback once DurationMs has elapsed.
 */
using ELM.Model.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Xml;

namespace ELM.Model.Sequences
{
    /// <summary>
    /// Holds editable settings that each raise a change event, the captured stage and media
    /// snapshots, and a simple play timer.
    /// </summary>
    public class StagesSnapshot
    {
        /// <summary>
        /// Like every setter in this class, this one raises its event only when the new value
        /// differs from the stored one, so assigning the same value is silent.
        /// </summary>
        public string Name { get { return m_name; } set { if (m_name != value) { m_name = value; NameChanged?.Invoke(this, m_name); }}}
        public event EventHandler<string> NameChanged;

        /// <summary>
        /// Null means no override, and each stage then uses its own captured crossfade time in
        /// restore.
        /// </summary>
        public int? TransitionTimeMsOverride { get { return m_transitionTimeMsOverride; } set { if (m_transitionTimeMsOverride != value) { m_transitionTimeMsOverride = value; TransitionTimeMsOverrideChanged?.Invoke(this, m_transitionTimeMsOverride); } } }
        public event EventHandler<int?> TransitionTimeMsOverrideChanged;

        /// <summary>
        /// When set, this replaces each stage's captured color filter, both in restore and in
        /// computeUsedMediaIdsAndColors.
        /// </summary>
        public Color? ColorFilterOverride { get { return m_colorFilterOverride; } set { if (m_colorFilterOverride != value) { m_colorFilterOverride = value; ColorFilterOverrideChanged?.Invoke(this, m_colorFilterOverride); } } }
        public event EventHandler<Color?> ColorFilterOverrideChanged;

        /// <summary>
        /// Applies only to stages whose captured opacity is above zero, so a hidden stage stays at
        /// 0.
        /// </summary>
        public double? OpacityOverride { get { return m_opacityOverride; } set { if (m_opacityOverride != value) { m_opacityOverride = value; OpacityOverrideChanged?.Invoke(this, m_opacityOverride); } } }
        public event EventHandler<double?> OpacityOverrideChanged;

        public double? SpeedOverride { get { return m_speedOverride; } set { if (m_speedOverride != value) { m_speedOverride = value; SpeedOverrideChanged?.Invoke(this, m_speedOverride); } } }
        public event EventHandler<double?> SpeedOverrideChanged;

        public PositionTransformer.ETransform? MixEffectPositionTransformOverride { get { return m_mixEffectPositionTransformOverride; } set { if (m_mixEffectPositionTransformOverride != value) { m_mixEffectPositionTransformOverride = value; MixEffectPositionTransformOverrideChanged?.Invoke(this, m_mixEffectPositionTransformOverride); } } }
        public event EventHandler<PositionTransformer.ETransform?> MixEffectPositionTransformOverrideChanged;

        public string MixEffectOverride { get { return m_mixEffectOverride; } set { if (m_mixEffectOverride != value) { m_mixEffectOverride = value; MixEffectOverrideChanged?.Invoke(this, m_mixEffectOverride); } } }
        public event EventHandler<string> MixEffectOverrideChanged;

        public int DurationMs { get { return m_durationMs; } set { if (m_durationMs != value) { m_durationMs = value; DurationMsChanged?.Invoke(this, m_durationMs); } } }
        public event EventHandler<int?> DurationMsChanged;

        public bool IsPlaying => m_isPlaying;
        public event EventHandler<bool> IsPlayingChanged;
        /// <summary>
        /// Carries -1 when stop ends playback, or StartPlayTimeMs + DurationMs when evaluate ends
        /// it.
        /// </summary>
        public event EventHandler<long> Finished;

        /// <summary>
        /// Elapsed time since StartPlayTimeMs, updated only by evaluate.
        /// </summary>
        public long CurPlayTimeMs { get; private set; } = 0;
        /// <summary>
        /// A value of -1 (after resetPlayTime) marks the start as unset; evaluate then adopts the
        /// next time it is given.
        /// </summary>
        public long StartPlayTimeMs { get; private set; } = 0;

        string m_name = "";
        int? m_transitionTimeMsOverride;
        Color? m_colorFilterOverride;
        double? m_opacityOverride;
        double? m_speedOverride;
        PositionTransformer.ETransform? m_mixEffectPositionTransformOverride;
        string m_mixEffectOverride;
        int m_durationMs = 10000;
        bool m_isPlaying = false;
        /// <summary>
        /// Keyed by stage ID; building it with ToDictionary, or adding with load, throws on a
        /// duplicate ID.
        /// </summary>
        Dictionary<string, StageSnapshot> m_stageSnapshots = new();
        /// <summary>
        /// Filled only when storeMediaParams is true or by load; otherwise restore finds no media
        /// configurations to apply.
        /// </summary>
        Dictionary<int, MediaSnapshot> m_mediaSnapshots = new();
        readonly MediaManager m_mediaManager;

        public StagesSnapshot(MediaManager mediaManager)
        {
            m_mediaManager = mediaManager;
        }

        /// <summary>
        /// When storeMediaParams is true, collects the distinct media ids used by all stage
        /// snapshots and keeps those whose slot has a source. For example, audio-mix stages using
        /// {1,2} and {2,3} give ids 1, 2 and 3.
        /// </summary>
        public StagesSnapshot(MediaManager mediaManager, IEnumerable<Stage> stages, bool storeMediaParams)
        {
            m_mediaManager = mediaManager;
            m_stageSnapshots = stages.Select(stage => new StageSnapshot(stage, mediaManager)).ToDictionary(a => a.StageID);
            if (storeMediaParams)
            {
                var usedMediaIds = m_stageSnapshots.Values.SelectMany(a => a.UsedMediaIds()).Distinct().Where(id => mediaManager.getSlot(id).Source != null);
                m_mediaSnapshots = usedMediaIds.Select(a => new MediaSnapshot(mediaManager, a)).ToDictionary(a => a.MediaId);
            }
        }

        /// <summary>
        /// Snapshots a single stage but records mediaId in place of the stage's own media; no media
        /// configurations are captured.
        /// </summary>
        public StagesSnapshot(MediaManager mediaManager, Stage s, int mediaId)
        {
            m_mediaManager = mediaManager;
            m_stageSnapshots.Add(s.ID, new StageSnapshot(s, mediaManager) { MediaId = mediaId });
        }

        /// <summary>
        /// Raises IsPlayingChanged even when already playing, and restarts the elapsed time from
        /// zero.
        /// </summary>
        public void start(long timeMs)
        {
            StartPlayTimeMs = timeMs;
            CurPlayTimeMs = 0;
            m_isPlaying = true;
            IsPlayingChanged?.Invoke(this, m_isPlaying);
        }

        /// <summary>
        /// Does nothing unless playing; Finished is raised before IsPlayingChanged here, the
        /// reverse of the order in evaluate.
        /// </summary>
        public void stop()
        {
            if (m_isPlaying)
            {
                m_isPlaying = false;
                resetPlayTime();
                Finished?.Invoke(this, -1);
                IsPlayingChanged?.Invoke(this, m_isPlaying);
            }
        }

        private void resetPlayTime()
        {
            StartPlayTimeMs = -1;
            CurPlayTimeMs = 0;
        }

        /// <summary>
        /// Ignored while not playing. Example: start(1000) with DurationMs 10000, then
        /// evaluate(11500, true) gives CurPlayTimeMs 10500, which reaches the duration, so playback
        /// ends and Finished receives 11000. With finishAfterDuration false, CurPlayTimeMs keeps
        /// growing and playback never ends here.
        /// </summary>
        public void evaluate(long timeMs, bool finishAfterDuration)
        {
            if (!m_isPlaying){
                return;
            }
            if (StartPlayTimeMs == -1)
            {
                StartPlayTimeMs = timeMs;
            }
            CurPlayTimeMs = timeMs - StartPlayTimeMs;
            var stop = false;
            if (finishAfterDuration && CurPlayTimeMs >= DurationMs)
            {
                stop = true;
            }
            if (stop)
            {
                // Computed before resetPlayTime sets StartPlayTimeMs to -1; reversing these two
                // lines would report the wrong end time.
                timeMs = StartPlayTimeMs + DurationMs;
                m_isPlaying = false;
                resetPlayTime();
                IsPlayingChanged?.Invoke(this, m_isPlaying);
                Finished?.Invoke(this, timeMs);
            }
        }

        /// <summary>
        /// Re-keys the snapshot and updates its StageID so that save writes the new ID. Nothing
        /// happens if oldStage has no snapshot, and an existing entry for newStage's ID is
        /// overwritten.
        /// </summary>
        public void replaceStage(Stage oldStage, Stage newStage)
        {
            if (m_stageSnapshots.TryGetValue(oldStage.ID, out var snapshot))
            {
                snapshot.StageID = newStage.ID;
                m_stageSnapshots.Remove(oldStage.ID);
                m_stageSnapshots[newStage.ID] = snapshot;
            }
        }

        /// <summary>
        /// Copies only the user-editable settings; stage and media snapshots and play state are
        /// left untouched.
        /// </summary>
        public void copyEditableValuesFrom(StagesSnapshot other)
        {
            Name = other.Name;
            DurationMs = other.DurationMs;
            TransitionTimeMsOverride = other.TransitionTimeMsOverride;
            OpacityOverride = other.OpacityOverride;
            SpeedOverride = other.SpeedOverride;
            MixEffectPositionTransformOverride = other.MixEffectPositionTransformOverride;
            MixEffectOverride = other.MixEffectOverride;
            ColorFilterOverride = other.ColorFilterOverride;
        }

        /// <summary>
        /// Optional overrides are written only when set, so load reads them back as unset. Both
        /// container elements are always created, even when empty, because load requires them.
        /// </summary>
        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "name", Name);
            XmlHelpers.setAttribute(node, "durationMs", DurationMs);
            if (TransitionTimeMsOverride != null)
            {
                XmlHelpers.setAttribute(node, "transitionTimeMsOverride", TransitionTimeMsOverride.Value);
            }
            if (OpacityOverride != null)
            {
                XmlHelpers.setAttribute(node, "opacityOverride", OpacityOverride.Value);
            }
            if (SpeedOverride != null)
            {
                XmlHelpers.setAttribute(node, "speedOverride", SpeedOverride.Value);
            }
            if (MixEffectPositionTransformOverride != null)
            {
                XmlHelpers.setAttribute(node, "mixEffectPositionTransformOverride", MixEffectPositionTransformOverride.Value.ToString());
            }
            if (MixEffectOverride != null)
            {
                XmlHelpers.setAttribute(node, "mixEffectOverride", MixEffectOverride);
            }
            if (ColorFilterOverride.HasValue)
            {
                XmlHelpers.setChildValue(node, "colorFilterOverride", ColorFilterOverride.Value);
            }
            var snapshotsNode = XmlHelpers.createChild(node, "stageSnapshots");
            foreach (var stageSnapshot in m_stageSnapshots.Values)
            {
                stageSnapshot.save(XmlHelpers.createChild(snapshotsNode, "stageSnapshot"));
            }
            var mediaSnapshotsNode = XmlHelpers.createChild(node, "mediaSnapshots");
            foreach (var mediaSnapshot in m_mediaSnapshots.Values)
            {
                mediaSnapshot.save(XmlHelpers.createChild(mediaSnapshotsNode, "mediaSnapshot"));
            }
        }

        /// <summary>
        /// Name and duration keep their current values when the attributes are absent. Snapshots
        /// are added to the existing dictionaries, so loading into an instance that already holds
        /// the same IDs throws.
        /// </summary>
        public void load(XmlNode node)
        {
            Name = XmlHelpers.getOptionalAttributeAsString(node, "name", Name);
            DurationMs = XmlHelpers.getOptionalAttributeAsInt(node, "durationMs", DurationMs);
            TransitionTimeMsOverride = XmlHelpers.getOptionalAttributeAsInt(node, "transitionTimeMsOverride");
            OpacityOverride = XmlHelpers.getOptionalAttributeAsDouble(node, "opacityOverride");
            SpeedOverride = XmlHelpers.getOptionalAttributeAsDouble(node, "speedOverride");
            MixEffectPositionTransformOverride = XmlHelpers.getOptionalAttributeAsEnum<PositionTransformer.ETransform>(node, "mixEffectPositionTransformOverride");
            MixEffectOverride = XmlHelpers.getOptionalAttributeAsString(node, "mixEffectOverride", null);
            ColorFilterOverride = XmlHelpers.getOptionalChildAsColor(node, "colorFilterOverride");
            foreach (XmlNode child in XmlHelpers.getMandatoryChild(node, "stageSnapshots").ChildNodes)
            {
                if (child.Name == "stageSnapshot")
                {
                    var snapshot = new StageSnapshot();
                    snapshot.load(child);
                    m_stageSnapshots.Add(snapshot.StageID, snapshot);
                }
            }
            foreach (XmlNode child in XmlHelpers.getMandatoryChild(node, "mediaSnapshots").ChildNodes)
            {
                if (child.Name == "mediaSnapshot")
                {
                    var snapshot = new MediaSnapshot();
                    snapshot.load(child);
                    m_mediaSnapshots.Add(snapshot.MediaId, snapshot);
                }
            }
        }

        /// <summary>
        /// Yields one tuple per given stage, in order. A stage without a snapshot gives all nulls.
        /// The media id is null when captured opacity is 0 or MediaId is -1. Example: captured
        /// opacity 0.5 with OpacityOverride 0.8 gives 0.8, while captured opacity 0 gives 0.0
        /// whatever the override.
        /// </summary>
        public IEnumerable<(int? MediaId, Color? ColorFilter, double? Opacity)> computeUsedMediaIdsAndColors(IEnumerable<Stage> stages)
        {
            foreach (var stage in stages)
            {
                if (m_stageSnapshots.TryGetValue(stage.ID, out var stageSnapshot))
                {
                    yield return (stageSnapshot.Opacity > 0 && stageSnapshot.MediaId != -1 ? (int?)stageSnapshot.MediaId : null, ColorFilterOverride ?? stageSnapshot.ColorFilter, stageSnapshot.Opacity > 0.0 ? OpacityOverride ?? stageSnapshot.Opacity : 0.0);
                }
                else
                {
                    yield return (null, null, null);
                }
            }
        }

        /// <summary>
        /// Checks only each stage's main visible media, not the ids included through audio mix.
        /// </summary>
        public bool usesMediaId(int mediaId)
        {
            foreach (var stageSnapshot in m_stageSnapshots.Values)
            {
                if (stageSnapshot.UsesLookMedia(mediaId))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stages without a snapshot are skipped. Media configurations are restored before stage
        /// state, each with a transition time chosen as the caller override, else this snapshot's
        /// override.
        /// </summary>
        public void restore(IEnumerable<Stage> stages, bool executeTransition, int? mediaTransitionTimeMsOverride, double mediaTransitionTimeMsMultiply, PositionTransformer.ETransform? mixEffectPositionTransform, string mixEffect)
        {
            var snapshotsAndStages = stages
                .Select(s => m_stageSnapshots.TryGetValue(s.ID, out var snapshot) ? Tuple.Create(snapshot, s) : null)
                .Where(a => a != null)
                .ToArray();
            var mediaSnapshots = snapshotsAndStages
                .SelectMany(a => a.Item1.UsedMediaIds())
                .Distinct()
                .Select(id => m_mediaSnapshots.TryGetValue(id, out var mediaSnapshot) ? mediaSnapshot : null)
                .Where(a => a != null);
            foreach (var mediaSnapshot in mediaSnapshots)
            {
                var transitionTimeMs = mediaTransitionTimeMsOverride ?? TransitionTimeMsOverride;
                var positionTransform = mixEffectPositionTransform ?? MixEffectPositionTransformOverride;
                // The first stage snapshot showing this media supplies the captured crossfade and
                // position transform. Media reached only through audio mix has no match, so the
                // multiplier is not applied and an unset time becomes 0.
                var snapshotAndStage = snapshotsAndStages.FirstOrDefault(a => a.Item1.MediaId == mediaSnapshot.MediaId);
                if (snapshotAndStage != null)
                {
                    // The multiplier applies to the chosen override or to the stage's captured
                    // time. Example: no override, multiplier 0.5 and captured 2000 gives 1000;
                    // override 1500 with multiplier 2 gives 3000; with multiplier 1 the override
                    // stays as it is.
                    if (transitionTimeMs == null || mediaTransitionTimeMsMultiply != 1)
                    {
                        if (transitionTimeMs != null)
                        {
                            transitionTimeMs = (int)(mediaTransitionTimeMsMultiply * transitionTimeMs.Value);
                        }
                        else
                        {
                            transitionTimeMs = (int)(mediaTransitionTimeMsMultiply * snapshotAndStage.Item1.TransitionTimeMs);
                        }
                    }
                    if (positionTransform == null)
                    {
                        positionTransform = snapshotAndStage.Item1.MixEffectPositionTransform;
                    }
                }
                if (!executeTransition)
                {
                    transitionTimeMs = 0;
                }
                // With no transform from the caller, this snapshot or the matching stage, sigmoid
                // is used.
                mediaSnapshot.restore(m_mediaManager, transitionTimeMs ?? 0, positionTransform ?? PositionTransformer.ETransform.sigmoid);
            }
            foreach (var snapshotAndStage in snapshotsAndStages)
            {
                // Only this snapshot's override is passed here; the caller's media override and
                // multiplier do not affect stage timing. Null lets each stage fall back to its
                // captured time.
                var transitionTimeMs = TransitionTimeMsOverride;
                var positionTransform = mixEffectPositionTransform ?? MixEffectPositionTransformOverride;
                var mixEffectToUse = mixEffect ?? MixEffectOverride;
                if (!executeTransition)
                {
                    transitionTimeMs = 0;
                }
                snapshotAndStage.Item1.restore(snapshotAndStage.Item2, m_mediaManager, transitionTimeMs, positionTransform, mixEffectToUse, ColorFilterOverride, SpeedOverride, OpacityOverride);
            }
        }

        /// <summary>
        /// Per-stage state captured from a Stage, kept either as the look media with its opacity,
        /// speed and filter, or as an audio mix configuration.
        /// </summary>
        private class StageSnapshot
        {
            public string StageID { get; set; }
            public int MediaId { get; set; }
            public double Opacity { get; set; }
            public double Speed { get; set; }
            public Color ColorFilter { get; set; }
            public int TransitionTimeMs { get; set; }
            public PositionTransformer.ETransform MixEffectPositionTransform { get; set; }
            public string MixEffect { get; set; }
            public double? TargetCCT { get; set; }
            public bool IsAudioMixEnabled { get; set; }
            public XmlNode AudioMixConfiguration { get; set; }
            public IReadOnlyCollection<int> AudioMixMediaIds { get; set; } = [];
            public StageSnapshot() { }

            public StageSnapshot(Stage stage, MediaManager mediaManager)
            {
                StageID = stage.ID;
                // A MediaId of -1 is treated throughout as no media.
                MediaId = stage.MostActiveZone.MediaId;
                Opacity = stage.NonMomentaryOpacity;
                Speed = stage.NonMomentarySpeed;
                ColorFilter = stage.NonMomentaryColorFilter;
                TransitionTimeMs = stage.NonMomentaryCrossfadeMs;
                MixEffectPositionTransform = stage.MixEffectPositionTransform;
                MixEffect = stage.MixEffect.Id;
                TargetCCT = stage.TargetCCT;
                IsAudioMixEnabled = stage.IsAudioMixEnabled;
                if (stage.IsAudioMixEnabled)
                {
                    // The audio mix is serialized into a detached XML element so it can be saved
                    // as text and loaded back into the stage later.
                    var config = XmlHelpers.createChild(new XmlDocument(), "AudioMixConfiguration");
                    stage.AudioMix.save(config);
                    AudioMixConfiguration = config;
                    // Every slot id except the excluded ones, so UsedMediaIds covers all media the
                    // mix can draw on.
                    AudioMixMediaIds = mediaManager.Slots.Select(c => c.Id).Except(stage.AudioMix.ExcludedMediaSlots).ToArray();
                }
            }

            public void save(XmlNode node)
            {
                XmlHelpers.setAttribute(node, "stageID", StageID);
                XmlHelpers.setAttribute(node, "mediaId", MediaId);
                XmlHelpers.setAttribute(node, "opacity", Opacity);
                XmlHelpers.setAttribute(node, "speed", Speed);
                XmlHelpers.setChildValue(node, "colorFilter", ColorFilter);
                XmlHelpers.setAttribute(node, "transitionTimeMs", TransitionTimeMs);
                XmlHelpers.setAttribute(node, "mixEffect", MixEffect.ToString());
                XmlHelpers.setAttribute(node, "mixEffectPositionTransform", MixEffectPositionTransform.ToString());
                if (TargetCCT != null)
                {
                    XmlHelpers.setAttribute(node, "targetCCT", TargetCCT.Value);
                }
                XmlHelpers.setAttribute(node, "isAudioMixEnabled", IsAudioMixEnabled);
                // For snapshots built from a stage, a configuration exists exactly when audio mix
                // was enabled. load requires both children whenever isAudioMixEnabled is true.
                if (AudioMixConfiguration != null)
                {
                    XmlHelpers.setChildValue(node, "audioMixMediaIds", string.Join(",", AudioMixMediaIds));
                    // Stored as OuterXml text; load parses it back and expects the
                    // AudioMixConfiguration root element.
                    XmlHelpers.setChildValue(node, "audioMixConfiguration", AudioMixConfiguration.OuterXml);
                }
            }

            public void load(XmlNode node)
            {
                StageID = XmlHelpers.getMandatoryAttributeAsString(node, "stageID");
                MediaId = XmlHelpers.getMandatoryAttributeAsInt(node, "mediaId");
                Opacity = XmlHelpers.getMandatoryAttributeAsDouble(node, "opacity");
                Speed = XmlHelpers.getMandatoryAttributeAsDouble(node, "speed");
                // Keeps the current value when the child element is absent.
                ColorFilter = XmlHelpers.getOptionalChildAsColor(node, "colorFilter", ColorFilter);
                TransitionTimeMs = XmlHelpers.getMandatoryAttributeAsInt(node, "transitionTimeMs");
                MixEffect = XmlHelpers.getMandatoryAttributeAsString(node, "mixEffect");
                MixEffectPositionTransform = XmlHelpers.getMandatoryAttributeAsEnum<PositionTransformer.ETransform>(node, "mixEffectPositionTransform", PositionTransformer.ETransform.sigmoid);
                TargetCCT = XmlHelpers.getOptionalAttributeAsDouble(node, "targetCCT");
                IsAudioMixEnabled = XmlHelpers.getOptionalAttributeAsBool(node, "isAudioMixEnabled", false);
                if (IsAudioMixEnabled)
                {
                    AudioMixMediaIds = Constants.parseComaSeparatedIntegers(XmlHelpers.getMandatoryChildAsString(node, "audioMixMediaIds")).ToArray();
                    var config = XmlHelpers.getMandatoryChildAsString(node, "audioMixConfiguration");
                    AudioMixConfiguration = XmlHelpers.LoadXmlAndGetMandatoryChild(config, "AudioMixConfiguration");
                }
            }

            /// <summary>
            /// Audio mix takes precedence and returns all included ids regardless of opacity.
            /// Otherwise it returns the single media id only when the stage was visible and had
            /// media, and an empty sequence in all other cases.
            /// </summary>
            public IEnumerable<int> UsedMediaIds()
            {
                if (IsAudioMixEnabled)
                {
                    return AudioMixMediaIds;
                }
                else if (Opacity > 0 && MediaId != -1)
                {
                    return [MediaId];
                }
                return [];
            }

            public bool UsesLookMedia(int mediaId)
            {
                return Opacity > 0 && MediaId == mediaId;
            }

            /// <summary>
            /// TargetCCT is applied only if it was captured. In audio mix mode, only the mix
            /// configuration is loaded and the change event fired; mix effect, opacity and media
            /// are left as they are.
            /// </summary>
            public void restore(Stage stage, MediaManager mediaManager, int? transitionTimeMsOverride, PositionTransformer.ETransform? mixEffectPositionTransform, string mixEffect, Color? colorFilterOverride, double? speedOverride, double? opacityOverride)
            {
                if (TargetCCT != null) 
                {
                    stage.TargetCCT = TargetCCT.Value;
                }
                if (IsAudioMixEnabled)
                {
                    stage.IsAudioMixEnabled = true;
                    stage.AudioMix.load(AudioMixConfiguration, out var excluded);
                    stage.fireIsAudioMixEnabledChanged();
                }
                else
                {                   
                    stage.IsAudioMixEnabled = false;    
                    
                    var mixEffectToFind = mixEffect ?? MixEffect;
                    // The mix effect is looked up by id among the stage's available effects and
                    // becomes null when none matches.
                    stage.MixEffect = stage.MixEffects.FirstOrDefault(a => a.Id == mixEffectToFind);
                    stage.MixEffectPositionTransform = mixEffectPositionTransform ?? MixEffectPositionTransform;
                    var mediaSlot = MediaId != -1 ? mediaManager.getSlot(MediaId) : null;
                    var transitionTimeMs = transitionTimeMsOverride ?? TransitionTimeMs;
                    var colorFilter = colorFilterOverride ?? ColorFilter;
                    var speed = speedOverride ?? Speed;
                    // A captured opacity of 0 stays 0 even with an override, so hidden stages are
                    // not shown and no media is played for them.
                    var opacity = Opacity > 0 ? opacityOverride ?? Opacity : 0;
                    // A positive time fades speed and opacity and hands the color filter to
                    // playMedia. Otherwise values are set immediately, and CrossfadeMs takes the
                    // captured time rather than 0, so later changes still use the stage's own
                    // crossfade.
                    if (transitionTimeMs > 0)
                    {
                        stage.CrossfadeMs = transitionTimeMs;
                        stage.setSpeedWithFade(speed);
                        stage.setOpacityWithFade(opacity);
                        if (opacity > 0)
                        {
                            stage.playMedia(mediaSlot, colorFilter);
                        }
                    }
                    else
                    {
                        stage.CrossfadeMs = TransitionTimeMs;
                        stage.Speed = speed;
                        stage.Opacity = opacity;
                        stage.ColorFilter = colorFilter;
                        if (opacity > 0)
                        {
                            stage.playMediaNoTransition(mediaSlot);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Configuration of a media slot's remotely controllable source, wrapped in a
        /// RemotelyControllableConfig element.
        /// </summary>
        private class MediaSnapshot
        {
            public int MediaId { get; set; }
            public XmlNode Configuration { get; set; }
            public MediaSnapshot() { }

            public MediaSnapshot(MediaManager mediaManager, int mediaId)
            {
                MediaId = mediaId;
                var slot = mediaManager.getSlot(mediaId);
                var config = XmlHelpers.createChild(new XmlDocument(), "RemotelyControllableConfig");
                // If the slot has no source, controllable or configuration, the wrapper element
                // stays empty.
                slot.Source?.RemotelyControllable?.Configuration?.save(config);
                Configuration = config;
            }

            public void save(XmlNode node)
            {
                XmlHelpers.setAttribute(node, "mediaId", MediaId);
                // Stored as OuterXml text in an attribute; load parses it and requires the wrapper
                // element.
                XmlHelpers.setAttribute(node, "configuration", Configuration.OuterXml);
            }

            public void load(XmlNode node)
            {
                MediaId = XmlHelpers.getMandatoryAttributeAsInt(node, "mediaId");
                var str = XmlHelpers.getMandatoryAttributeAsString(node, "configuration");
                Configuration = XmlHelpers.LoadXmlAndGetMandatoryChild(str, "RemotelyControllableConfig");
            }

            /// <summary>
            /// Applies nothing unless the slot returned carries the requested id. A playing source
            /// crossfades to the stored configuration, and any other source loads it at once.
            /// </summary>
            public void restore(MediaManager mediaManager, int mixEffectTransitionTimeMs, PositionTransformer.ETransform mixEffectPositionTransform)
            {
                var slot = mediaManager.getSlot(MediaId);
                if (slot.Id != MediaId)
                {
                    return;
                }
                if (slot.Source?.IsPlaying ?? false)
                {
                    slot.Source?.RemotelyControllable?.Configuration?.loadWithCrossfade(Configuration, mixEffectTransitionTimeMs, mixEffectPositionTransform);
                }
                else
                {
                    slot.Source?.RemotelyControllable?.Configuration?.load(Configuration);
                }
            }
        }
    }
}
