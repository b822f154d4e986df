/*
 * Keeps one output surface: two media deck zones blended by a crossfader, a stack of extra effect
 * layers drawn over them, color, opacity, speed and color-temperature settings, and the fixtures
 * mapped onto DMX strips. Each output frame runs in order: evaluateMediaNeeded advances the
 * crossfade and evaluates the zones and layers, evaluateNeedToEvaluateStrips remaps fixtures when
 * the update version moved and decides whether the stage is active, evaluateStrips samples zone
 * pixels or the testing pattern into the mapped strips, and evaluateMerge hands them to the
 * StageMerger. Momentary overrides stay only while they are set again every tick. save and load
 * round-trip all state through XML, and resize is built on that round trip. Fixture changes go
 * through FixturesLock and bump the update version that triggers remapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using ELM.Model.Media;
using ELM.Model.Diagnostics;
using System.Diagnostics;
using System.Windows;
using ELM.Model.Audio;
using ELM.Model.Output;
using System.Windows.Media;
using ELM.Model.ThreeD;
using ELM.Model.Diagnostics.Analytics;

namespace ELM.Model
{
    public partial class Stage
    {
        /// <summary>
        /// Both media zones start transparent and the testing rect covers the whole stage; each
        /// stage gets a fresh ID.
        /// </summary>
        public Stage(int width, int height)
        {
            m_width = width;
            m_height = height;
            m_mediaZone1 = new MediaZone(width, height);
            m_mediaZone1.Opacity = 0;
            m_mediaZone2 = new MediaZone(width, height);
            m_mediaZone2.Opacity = 0;
            m_mediaCrossfader = new MediaCrossfader(m_mediaZone1, m_mediaZone2);
            m_colorCrossfader = new ColorCrossfader();
            m_opacityCrossfader = new NumericCrossfader();
            m_speedCrossfader = new NumericCrossfader();
            m_testingRect = new Rect(0, 0, width, height);
            m_id = Guid.NewGuid().ToString();
            // initMixEffects must run before the next line because it creates
            // m_crossfadeMixEffect; assigning the crossfader effect first would hand it a null
            // effect.
            initMixEffects();
            m_mediaCrossfader.Effect = m_crossfadeMixEffect;
        }

        /// <summary>
        /// The setter is private; load and adoptPersistentID are the ways the ID is replaced after
        /// construction.
        /// </summary>
        public string ID { get => m_id; private set => m_id = value; }

        /// <summary>
        /// Teardown runs in a fixed order: universe registrations are released first, then fixtures
        /// are deleted (raising FixturesDeleted), then OnDisposing fires while zones and layers
        /// still exist, and only after that are zones and layers disposed and handlers dropped.
        /// </summary>
        public virtual void Dispose(OutputManager output)
        {
            foreach (var s in m_mappedStrips)
            {
                // Passing true zeroes every channel of the strip's universes as well as
                // decrementing their fixture counts, so the LEDs go dark.
                unregisterFromUniverses(s, output, true);
            }
            // Copy via ToList so we are not removing from the list we are iterating
            var list = Fixtures.ToList();
            // deleteFixtures takes FixturesLock and raises FixturesDeleted with this snapshot.
            deleteFixtures(list);

            OnDisposing?.Invoke(this);

            // A fresh empty list replaces the mapped strips; the old list is not cleared in place.
            m_mappedStrips = new List<MappedString>();
            m_mediaZone1.Dispose();
            m_mediaZone2.Dispose();
            foreach (var l in m_extraLayers)
                l.Dispose();
            m_extraLayers = new List<EffectLayer>();
            // Going through the property stops a running audio mix and resets the mix position
            // transform to sigmoid; it is a no-op when the mix was already off.
            IsAudioMixEnabled = false;
            // Clearing the events releases every subscriber, so the disposed stage no longer keeps
            // them alive or calls them.
            this.OnDisposing = null;
            this.NameChanged = null;
            this.AfterEvaluate = null;
        }

        public delegate void OnDisposingHandler(Stage stage);
        public event OnDisposingHandler OnDisposing;

        /// <summary>
        /// Writes the stage as attributes on node plus child elements for mix, testing, grid,
        /// notes, background, fixtures and render. When baseDir is non-empty the background path is
        /// stored relative to it; load reverses that with the same baseDir.
        /// </summary>
        public virtual void save(System.Xml.XmlNode node, string baseDir = "")
        {
            XmlHelpers.setAttribute(node, Tag.STAGE_NAME, m_name);
            XmlHelpers.setAttribute(node, Tag.STAGE_ID, ID);
            XmlHelpers.setAttribute(node, "nbLedsHorizontal", m_width);
            XmlHelpers.setAttribute(node, "nbLedsVertical", m_height);
            // Always written as -1; load reads this attribute without using its value.
            XmlHelpers.setAttribute(node, "ledPitchHint", -1);
            XmlHelpers.setAttribute(node, Tag.STAGE_MERGE_MODE, m_mergeMode.ToString());
            XmlHelpers.setAttribute(node, Tag.STAGE_ISHIDDEN, IsHidden);
            XmlHelpers.setAttribute(node, Tag.STAGE_ISLOCKED, IsLocked);

            // Only save true (default is false)
            if (SendOutputViaNDI == true)
                XmlHelpers.setAttribute(node, "sendOutputViaNDI", SendOutputViaNDI);

            var mixAndOpacity = XmlHelpers.createChild(node, "mix_opacity_speed");
            // The non-momentary values are written, so a momentary override in effect at save time
            // is not persisted.
            XmlHelpers.setChildValue(mixAndOpacity, Tag.STAGE_COLORFILTER, NonMomentaryColorFilter);
            XmlHelpers.setAttribute(mixAndOpacity, Tag.STAGE_OPACITY, NonMomentaryOpacity);
            XmlHelpers.setAttribute(mixAndOpacity, Tag.STAGE_CROSSFADEMS, CrossfadeMs);
            XmlHelpers.setAttribute(mixAndOpacity, Tag.STAGE_FADEPOSITION, FadePosition);
            XmlHelpers.setAttribute(mixAndOpacity, Tag.STAGE_MIXEFFECT, MixEffect.ToString());
            XmlHelpers.setAttribute(mixAndOpacity, Tag.STAGE_MIXEFFECTPOSITIONTRANFORM, MixEffectPositionTransform.ToString());
            XmlHelpers.setAttribute(mixAndOpacity, Tag.STAGE_SPEED, NonMomentarySpeed);
            // A TargetCCT of 0 means no color-temperature correction; it is left out then, and
            // load falls back to 0.
            if (TargetCCT != 0)
                XmlHelpers.setAttribute(mixAndOpacity, "targetCCT", TargetCCT);

            var testingNode = XmlHelpers.createChild(node, "testing");
            // The System.Drawing testing color is copied into a WPF color with only its red, green
            // and blue channels.
            XmlHelpers.setChildValue(testingNode, Tag.STAGE_TESTINGCOLOR, Color.FromRgb(TestingColor.R, TestingColor.G, TestingColor.B));
            XmlHelpers.setAttribute(testingNode, "testingColorIntensity" , TestingColorIntensity);
            XmlHelpers.setAttribute(testingNode, Tag.STAGE_TESTINGCOLORMODE, TestingColorMode.ToString());
            XmlHelpers.setAttribute(testingNode, Tag.STAGE_TESTINGONLYSELECTEDSTRIPS, TestingOnlySelectedStrips);
            XmlHelpers.setChildValue(testingNode, Tag.STAGE_TESTINGRECT, TestingRect);
            XmlHelpers.setAttribute(testingNode, Tag.STAGE_TESTINGRECTMODE, TestingRectMode.ToString());
            XmlHelpers.setAttribute(testingNode, "testingHighlightFirstLEDs", TestingHighlightFirstLEDs);

            if (SnapControlPoints)
                XmlHelpers.setAttribute(node, "snapControlPoints", true);

            var gridNode = XmlHelpers.createChild(node, "gridInfo");
            XmlHelpers.setAttribute(gridNode, "visible", IsGridVisible);
            XmlHelpers.setAttribute(gridNode, "size", GridSquareWidth);
            XmlHelpers.setAttribute(gridNode, "heightRatio", GridSquareHeight);
            XmlHelpers.setAttribute(gridNode, "offsetX", GridSquareOffsetX);
            XmlHelpers.setAttribute(gridNode, "offsetY", GridSquareOffsetY);

            XmlHelpers.setAttribute(node, "previewMediaOpacity", PreviewMediaOpacity);

            // Each deck zone is saved as just its media slot id; load requires both children to be
            // present under this element.
            saveZone(m_mediaZone1, XmlHelpers.createChild(mixAndOpacity, Tag.STAGE_MEDIAZONE1));
            saveZone(m_mediaZone2, XmlHelpers.createChild(mixAndOpacity, Tag.STAGE_MEDIAZONE2));

            // Only the slot id is stored; load resolves it again through the media manager.
            if (m_currentMediaSlotOverride != null)
                XmlHelpers.setAttribute(mixAndOpacity, "currentMediaSlotOverride", m_currentMediaSlotOverride.Id);

            // Layers are stored in list order, which is the bottom-to-top stacking order used when
            // compositing.
            if (m_extraLayers.Count > 0)
            {
                var layersNode = XmlHelpers.createChild(mixAndOpacity, "layers");
                foreach (var l in m_extraLayers)
                    l.save(XmlHelpers.createChild(layersNode, "layer"));
            }

            // The notes element, and with it the notes visibility flag, is written only when at
            // least one note exists; load treats the visible attribute as mandatory inside that
            // element.
            if (m_notes.Count > 0)
            {
                var notesNode = XmlHelpers.createChild(node, "notes");
                foreach (var n in m_notes)
                {
                    XmlNode newNode = XmlHelpers.createChild(notesNode, "note");
                    n.save(newNode);
                }
                XmlHelpers.setAttribute(notesNode, "visible", IsNotesVisible);
            }

            // The audio mix is saved whenever it has been created, whether or not it is enabled;
            // load reads the enabled state back out of this element.
            m_audioMix?.save(XmlHelpers.createChild(mixAndOpacity, "audioMix"));

            //////////
            /// BACKGROUND
            //////////

            if (m_backgroundPath != null && m_backgroundPath != string.Empty)
            {
                // Any exception from building the background element, such as a path that can't be
                // expressed as a URI, is swallowed so the rest of the stage still saves.
                try
                {
                    var path = m_backgroundPath;
                    var bgNode = XmlHelpers.createChild(node, "background");
                    // Example: baseDir "C:/show/" and background "C:/show/img/bg.png" give the
                    // stored path "img/bg.png"; UnescapeDataString turns escapes such as %20 back
                    // into spaces.
                    if (baseDir != "")
                    {
                        var uri = new Uri(m_backgroundPath);
                        path = Uri.UnescapeDataString(new Uri(baseDir).MakeRelativeUri(uri).ToString());
                    }
                    XmlHelpers.setAttribute(bgNode, "path", path);
                    // Offset, scale, flips and rotation are written only when they differ from
                    // their defaults, while opacity is always written.
                    if (BackgroundOffset.X != 0 || BackgroundOffset.Y != 0)
                    {
                        XmlHelpers.setAttribute(bgNode, "offsetX", BackgroundOffset.X);
                        XmlHelpers.setAttribute(bgNode, "offsetY", BackgroundOffset.Y);
                    }
                    if (BackgroundScale.X != 1 || BackgroundScale.Y != 1)
                    {
                        XmlHelpers.setAttribute(bgNode, "scaleX", BackgroundScale.X);
                        XmlHelpers.setAttribute(bgNode, "scaleY", BackgroundScale.Y);
                    }
                    if (BackgroundFlipX)
                        XmlHelpers.setAttribute(bgNode, "flipX", BackgroundFlipX);
                    if (BackgroundFlipY)
                        XmlHelpers.setAttribute(bgNode, "flipY", BackgroundFlipY);
                    if (BackgroundRotation != 0)
                        XmlHelpers.setAttribute(bgNode, "rotation", BackgroundRotation);
                    // Opacity is written whether or not it differs from its default.
                    XmlHelpers.setAttribute(bgNode, "opacity", BackgroundOpacity);
                }
                catch { }
            }

            //////////
            /// FIXTURES
            //////////

            var stripsNode = XmlHelpers.createChild(node, Tag.STAGE_FIXTURES);
            // Fixtures are written through a virtual method so derived stages can change how they
            // are saved.
            saveFixtures(stripsNode);

            // The render element always carries transparencyMode false and an empty settings
            // child.
            var render = XmlHelpers.createChild(node, "render");
            XmlHelpers.setAttribute(render, "transparencyMode", false);
            var renderSetting = XmlHelpers.createChild(render, "settings");
        }

        /// <summary>
        /// Each fixture gets its own child element, in the order of the fixture list.
        /// </summary>
        protected virtual void saveFixtures(System.Xml.XmlNode stripsNode)
        {
            // save fixtures
            foreach (var f in m_fixtures)
            {
                f.save(XmlHelpers.createChild(stripsNode, Tag.STAGE_FIXTURES_STRIP), true);
            }
        }

        /// <summary>
        /// Used by load to rescale saved coordinates: none keeps them, stretch scales each axis by
        /// its own ratio, uniform applies the smaller of the two ratios to both axes.
        /// </summary>
        public enum EScaleMode
        {
            none,
            stretch,
            uniform
        }

        /// <summary>
        /// oneColor shows TestingColor; every other value takes the animated branch of
        /// computeTestingColor, where rainbow and grayGradient build a color and none leaves it
        /// black.
        /// </summary>
        public enum ETestingColorMode
        {
            oneColor,
            rainbow,
            grayGradient,
            none
        }

        /// <summary>
        /// manual keeps TestingRect as set; slideX sweeps the rect horizontally, and any other
        /// value makes computeTestingRect sweep it vertically.
        /// </summary>
        public enum ETestingRectMode
        {
            manual,
            slideX,
            slideY,
            none
        }

        /// <summary>
        /// newWidth of -1 keeps the saved size. Any failure inside loading is rethrown wrapped in
        /// an exception that names the stage.
        /// </summary>
        public static Stage load(System.Xml.XmlNode node, int newWidth, int newHeight, EScaleMode scale, MediaManager
            mediaManager, bool newId, string baseDir = "", WorkProgress progress = null)
        {
            // The name is read outside the try, so a missing name throws unwrapped, but every
            // later failure can report which stage failed.
            var name = XmlHelpers.getMandatoryAttributeAsString(node, Tag.STAGE_NAME);

            try
            {
                return loadInternal(name, node, newWidth, newHeight, scale, mediaManager, newId, baseDir, progress);
            }
            catch (Exception e)
            {
                throw new Exception("Failed to load stage " + name, e);
            }
        }

        /**
         * Seeks the crossfade to the given position. At 0 or 1 the crossfade is
         * immediately completed, so the stage settles on the matching deck.
         */
        private void seekFadePosition(double position)
        {
            if (position == 0 || position == 1)
            {
                m_mediaCrossfader.seek(position);
                m_mediaCrossfader.forceEnd();
                return;
            }

            // Intermediate positions only seek, through the FadePosition setter, without forcing
            // the fade to end.
            FadePosition = position;
        }

        /// <summary>
        /// Reads the header, resolves the background path, computes the scale ratios, builds the
        /// stage, then loads fixtures, mix, testing and notes. MediaManager is set before any step
        /// that resolves a slot id.
        /// </summary>
        private static Stage loadInternal(string name, System.Xml.XmlNode node, int newWidth, int newHeight, EScaleMode scale, MediaManager
            mediaManager, bool newId, string baseDir = "", WorkProgress progress = null)
        {
            progress?.setSubtitle(name + " stage");

            // A file without an ID gets a fresh GUID here; newId below replaces it anyway.
            var id = XmlHelpers.getOptionalAttributeAsString(node, Tag.STAGE_ID, Guid.NewGuid().ToString());
            var oldWidth = XmlHelpers.getMandatoryAttributeAsInt(node, "nbLedsHorizontal");
            var oldHeight = XmlHelpers.getMandatoryAttributeAsInt(node, "nbLedsVertical");
            XmlHelpers.getOptionalAttributeAsInt(node, "ledPitchHint", 0);
            var isHidden = XmlHelpers.getOptionalAttributeAsBool(node, Tag.STAGE_ISHIDDEN, false);
            var isLocked = XmlHelpers.getOptionalAttributeAsBool(node, Tag.STAGE_ISLOCKED, false);
            var mergeMode = XmlHelpers.getOptionalAttributeAsEnum(node, Tag.STAGE_MERGE_MODE, StageMerger.EMergeMode.overwrite);
            var sendOutputViaNDI = XmlHelpers.getOptionalAttributeAsBool(node, "sendOutputViaNDI", false);
            // A stored intensity merge mode is loaded as intensityCrossFade.
            if (mergeMode == StageMerger.EMergeMode.intensity)
                mergeMode = StageMerger.EMergeMode.intensityCrossFade;
            var backgroundNode = XmlHelpers.getOptionalChild(node, "background");
            // The path starts from the stage attribute and is replaced by the background element's
            // path attribute when that element exists.
            var backgroundPath = XmlHelpers.getOptionalAttributeAsString(node, Tag.STAGE_BG, String.Empty);
            if (backgroundNode != null)
            {
                backgroundPath = XmlHelpers.getOptionalAttributeAsString(backgroundNode, Tag.STAGE_BG_PATH, backgroundPath);
            }
            try
            {
                // A relative path is resolved against baseDir; example: "img/bg.png" with baseDir
                // "C:/show/" becomes "C:\show\img\bg.png". If resolving throws, the path is kept
                // as stored.
                if (backgroundPath != string.Empty && baseDir != "")
                {
                    Uri src = new Uri(new Uri(baseDir), backgroundPath);
                    backgroundPath = src.LocalPath;
                }
            }
            catch { }

            // -1 keeps the saved size; the passed newHeight is ignored in that case and the saved
            // height is used.
            if (newWidth == -1)
            {
                newWidth = oldWidth;
                newHeight = oldHeight;
            }

            // A new ID lets the loaded stage sit next to the stage it was copied from without
            // sharing its ID.
            if (newId)
            {
                id = Guid.NewGuid().ToString();
            }

            // The ratios map the LED index ranges end to end, so the first LED stays at 0 and the
            // last at size-1; example: 100 wide to 200 wide gives 199/99 ≈ 2.0101, so old x 99
            // lands on 199.
            double ratioX = (double)(newWidth - 1) / (oldWidth - 1);
            double ratioY = (double)(newHeight - 1) / (oldHeight - 1);

            // Uniform scaling uses the smaller ratio on both axes; example: ratios 2.0 and 1.5
            // both become 1.5, so the layout keeps its proportions.
            if (scale == EScaleMode.uniform)
            {
                ratioY = ratioX = Math.Min(ratioX, ratioY);
            }
            else if (scale == EScaleMode.none)
            {
                // With no scaling, saved coordinates are kept as they are even if the stage size
                // changed.
                ratioY = ratioX = 1;
            }

            Stage s;
            // A non-empty 3D attribute makes the stage a Stage3DProjection, created from the same
            // node.
            if (XmlHelpers.getOptionalAttributeAsString(node, Stage3DProjection.XmlStage3DAttributeName, "") != "")
                s = Stage3DProjection.create(node, newWidth, newHeight);
            else
                s = new Stage(newWidth, newHeight);
            s.Name = name;
            // BackgroundPath is a plain setter with no event, so assigning it during load triggers
            // nothing.
            s.BackgroundPath = backgroundPath;
            s.ID = id;
            s.MergeMode = mergeMode;
            s.IsHidden = isHidden;
            s.IsLocked = isLocked;
            s.SendOutputViaNDI = sendOutputViaNDI;

            if (backgroundNode != null)
            {
                // The offset is read first with the defaults as fallbacks, then scaled by the same
                // ratios as the fixtures; the background scale itself is not rescaled.
                s.BackgroundOffset = new System.Windows.Point(XmlHelpers.getOptionalAttributeAsDouble(backgroundNode, Tag.STAGE_BG_X, s.BackgroundOffset.X), XmlHelpers.getOptionalAttributeAsDouble(backgroundNode, Tag.STAGE_BG_Y, s.BackgroundOffset.Y));
                s.BackgroundOffset = new System.Windows.Point(s.BackgroundOffset.X * ratioX, s.BackgroundOffset.Y * ratioY);
                s.BackgroundScale = new System.Windows.Point(XmlHelpers.getOptionalAttributeAsDouble(backgroundNode, Tag.STAGE_BG_XSCALE, s.BackgroundScale.X), XmlHelpers.getOptionalAttributeAsDouble(backgroundNode, Tag.STAGE_BG_YSCALE, s.BackgroundScale.Y));
                s.BackgroundFlipX = XmlHelpers.getOptionalAttributeAsBool(backgroundNode, Tag.STAGE_BG_FLIPX, false);
                s.BackgroundFlipY = XmlHelpers.getOptionalAttributeAsBool(backgroundNode, Tag.STAGE_BG_FLIPY, false);
                s.BackgroundRotation = XmlHelpers.getOptionalAttributeAsDouble(backgroundNode, Tag.STAGE_BG_ROTATION, 0);
                s.BackgroundOpacity = XmlHelpers.getOptionalAttributeAsDouble(backgroundNode, Tag.STAGE_BG_OPACITY, s.BackgroundOpacity);
            }
            s.SnapControlPoints = XmlHelpers.getOptionalAttributeAsBool(node, "snapControlPoints", false);

            var gridNode = XmlHelpers.getOptionalChild(node, "gridInfo");
            if (gridNode != null)
            {
                s.IsGridVisible = XmlHelpers.getOptionalAttributeAsBool(gridNode, "visible", s.IsGridVisible);
                s.GridSquareWidth = XmlHelpers.getOptionalAttributeAsDouble(gridNode, "size", s.GridSquareWidth);
                s.GridSquareHeight = XmlHelpers.getOptionalAttributeAsDouble(gridNode, "heightRatio", s.GridSquareHeight);
                s.GridSquareOffsetX = XmlHelpers.getOptionalAttributeAsInt(gridNode, "offsetX", s.GridSquareOffsetX);
                s.GridSquareOffsetY = XmlHelpers.getOptionalAttributeAsInt(gridNode, "offsetY", s.GridSquareOffsetY);
            }
            s.PreviewMediaOpacity = XmlHelpers.getOptionalAttributeAsDouble(node, "previewMediaOpacity", s.PreviewMediaOpacity);

            // The fixtures element is mandatory; without it loading throws and load wraps the
            // error with the stage name.
            var strips = XmlHelpers.getMandatoryChild(node, Tag.STAGE_FIXTURES);

            int i = 0;
            List<StripFixture> l = new List<StripFixture>();
            // Every child node, strip or not, counts toward progress, so the percentage reaches
            // 100 over ChildNodes.Count; example: 4 children report 25, 50, 75, 100.
            foreach (System.Xml.XmlNode n in strips)
            {
                if (n.Name == Tag.STAGE_FIXTURES_STRIP)
                {
                    l.Add(StripFixture.create(n, ratioX, ratioY));
                }

                i++;
                progress?.setPercent((int)((i / (double)strips.ChildNodes.Count) * 100));
            }
            // All fixtures are added in one batch under FixturesLock; userInitiated stays false,
            // so no analytics event is tracked.
            s.addFixtures(l);

            // Must be set before loadZone and createAudioMix below, which both use m_mediaManager.
            s.MediaManager = mediaManager;
            
            var mixAndOpacity = XmlHelpers.getOptionalChild(node, "mix_opacity_speed");
            if (mixAndOpacity != null)
            {
                // White is the neutral filter: at full intensity stageColorMultipliers then leaves
                // the strip colors untouched.
                var color = XmlHelpers.getOptionalChildAsColor(mixAndOpacity, Tag.STAGE_COLORFILTER, System.Windows.Media.Colors.White);
                s.ColorFilter = color;

                // Opacity, crossfade time and speed are mandatory whenever the mix element exists.
                s.Opacity = XmlHelpers.getMandatoryAttributeAsDouble(mixAndOpacity, Tag.STAGE_OPACITY);
                s.CrossfadeMs = XmlHelpers.getMandatoryAttributeAsInt(mixAndOpacity, Tag.STAGE_CROSSFADEMS);
                s.Speed = XmlHelpers.getMandatoryAttributeAsDouble(mixAndOpacity, Tag.STAGE_SPEED);
                s.TargetCCT = XmlHelpers.getOptionalAttributeAsDouble(mixAndOpacity, "targetCCT", 0);

                string mixEffect = XmlHelpers.getOptionalAttributeAsString(mixAndOpacity, Tag.STAGE_MIXEFFECT, s.MixEffect.ToString());
                // The effect is matched by its ToString text; with no match FirstOrDefault yields
                // null, which the MixEffect setter ignores, so the constructor's crossfade effect
                // stays.
                s.MixEffect = s.MixEffects.FirstOrDefault(effect => effect.ToString() == mixEffect);
                s.MixEffectPositionTransform = XmlHelpers.getOptionalAttributeAsEnum(mixAndOpacity, Tag.STAGE_MIXEFFECTPOSITIONTRANFORM, s.MixEffectPositionTransform);

                // Both zones are mandatory; an id of -1 leaves the zone's media unset.
                s.loadZone(s.MediaZone1, XmlHelpers.getMandatoryChild(mixAndOpacity, Tag.STAGE_MEDIAZONE1));
                s.loadZone(s.MediaZone2, XmlHelpers.getMandatoryChild(mixAndOpacity, Tag.STAGE_MEDIAZONE2));

                var layersNode = XmlHelpers.getOptionalChild(mixAndOpacity, "layers");
                if (layersNode != null)
                {
                    foreach (System.Xml.XmlNode n in layersNode.ChildNodes)
                    {
                        // Each layer is created at the stage's current size before loading its own
                        // settings and media.
                        var layer = new EffectLayer(s.m_width, s.m_height);
                        layer.load(n, mediaManager);
                        s.m_extraLayers.Add(layer);
                    }
                }

                // -1 means no override; with a null media manager the override stays null.
                var currentMediaSlotOverride = XmlHelpers.getOptionalAttributeAsInt(mixAndOpacity, "currentMediaSlotOverride", -1);
                if (currentMediaSlotOverride >= 0)
                    s.m_currentMediaSlotOverride = mediaManager?.getSlotOrNull(currentMediaSlotOverride);

                // The fade position is applied after the zones have their media, so a saved 0 or 1
                // settles on the matching deck through seekFadePosition.
                s.seekFadePosition(XmlHelpers.getMandatoryAttributeAsDouble(mixAndOpacity, Tag.STAGE_FADEPOSITION));

                var audioMixNode = XmlHelpers.getOptionalChild(mixAndOpacity, "audioMix");
                if (audioMixNode != null)
                {
                    // The mix is created and loaded even when disabled, so its settings survive
                    // the next save.
                    s.createAudioMix();
                    s.AudioMix.load(audioMixNode, out bool isEnabled);
                    if (isEnabled)
                    {
                        // The field is set directly rather than through IsAudioMixEnabled, so no
                        // IsAudioMixEnabledChanged event fires during load and start is called
                        // exactly once here.
                        s.m_isAudioMixEnabled = true;
                        s.AudioMix.start();
                    }
                }
            }

            var testingNode = XmlHelpers.getOptionalChild(node, "testing");
            if (testingNode != null)
            {
                // The color child is optional; when present only its red, green and blue channels
                // are used.
                System.Windows.Media.Color? testingColor = XmlHelpers.getOptionalChildAsColor(testingNode, Tag.STAGE_TESTINGCOLOR);
                if (testingColor != null)
                {
                    s.TestingColor = System.Drawing.Color.FromArgb(testingColor.Value.R, testingColor.Value.G, testingColor.Value.B);
                }
                s.TestingColorIntensity = XmlHelpers.getOptionalAttributeAsDouble(testingNode, "testingColorIntensity", s.TestingColorIntensity);
                s.TestingColorMode = XmlHelpers.getOptionalAttributeAsEnum(testingNode, Tag.STAGE_TESTINGCOLORMODE, s.TestingColorMode);
                s.TestingOnlySelectedStrips = XmlHelpers.getOptionalAttributeAsBool(testingNode, Tag.STAGE_TESTINGONLYSELECTEDSTRIPS, s.TestingOnlySelectedStrips);
                s.TestingHighlightFirstLEDs = XmlHelpers.getOptionalAttributeAsBool(testingNode, "testingHighlightFirstLEDs", s.TestingHighlightFirstLEDs);
                System.Windows.Rect rect = XmlHelpers.getOptionalChildAsRect(testingNode, Tag.STAGE_TESTINGRECT, s.TestingRect);
                // s.TestingRect is still the constructor default covering the whole new stage; a
                // saved rect equal to it is kept, any other is rescaled.
                if (rect != s.TestingRect)
                {
                    // Scale the rect proportionally to the new stage size
                    double scaleX = (double)newWidth / oldWidth;
                    // Plain size ratios are used here, not the size-1 ratios used for fixtures;
                    // example: 100x50 to 50x25 turns (10,0,20,10) into (5,0,10,5).
                    double scaleY = (double)newHeight / oldHeight;
                    s.TestingRect = new System.Windows.Rect(rect.X * scaleX, rect.Y * scaleY, rect.Width * scaleX, rect.Height * scaleY);
                }
                s.TestingRectMode = XmlHelpers.getOptionalAttributeAsEnum(testingNode, Tag.STAGE_TESTINGRECTMODE, s.TestingRectMode);
            }

            var notesNode = XmlHelpers.getOptionalChild(node, "notes");
            if (notesNode != null)
            {
                foreach (System.Xml.XmlNode n in notesNode.ChildNodes)
                {
                    if (n.Name == "note")
                    {
                        var note = new StageNote();
                        // Notes are scaled with the same ratios as the fixtures.
                        note.load(n, ratioX, ratioY);
                        s.addNote(note);
                    }
                }
                // visible is mandatory inside the notes element; save always writes it there.
                s.IsNotesVisible = XmlHelpers.getMandatoryAttributeAsBool(notesNode, "visible");
            }

            progress?.setPercent(100);

            return s;
        }

        #region Speed

        public bool SnapControlPoints { get; set; }

        public bool IsGridVisible { get; set; }

        public double GridSquareWidth { get; set; }

        public double GridSquareHeight { get; set; }

        public int GridSquareOffsetX { get; set; }
        public int GridSquareOffsetY { get; set; }

        public double PreviewMediaOpacity { get; set; }

        /// <summary>
        /// Only the media slot id is stored for a zone.
        /// </summary>
        private void saveZone(MediaZone zone, System.Xml.XmlNode node)
        {
            XmlHelpers.setAttribute(node, Tag.STAGE_MEDIAZONEID, zone.MediaId);
        }
        /// <summary>
        /// Resolves the saved id through m_mediaManager, which must already be set; -1 leaves the
        /// zone's media as it is.
        /// </summary>
        private void loadZone(MediaZone zone, System.Xml.XmlNode node)
        {
            int id = XmlHelpers.getMandatoryAttributeAsInt(node, Tag.STAGE_MEDIAZONEID);
            if (id != -1)
            {
                zone.Media = m_mediaManager.getSlot(id);
            }
        }

        /// <summary>
        /// The element a project saves each stage under; the stage import reads it.
        /// </summary>
        public const string XmlStageNodeName = "stage";

        /// <summary>
        /// Produces a new stage of the given size by saving this one into an in-memory document and
        /// loading it back with new dimensions. No baseDir is passed, so the background path goes
        /// through unchanged.
        /// </summary>
        public static Stage resize(Stage stage, int width, int height, Stage.EScaleMode scaleMode)
        {
            var doc = new XmlDocument();
            var node = XmlHelpers.createChild(doc, "stage");
            stage.save(node);

            // newId is true, so the resized stage gets a fresh ID; the original stage is not
            // modified.
            return load(node, width, height, scaleMode, stage.MediaManager, true);
        }

        #endregion

        #region MediaManagement

        public MediaManager MediaManager { get => m_mediaManager; set => m_mediaManager = value; }

        /// <summary>
        /// The lock object the evaluation holds; the setter ignores null so there is always an
        /// object to lock on.
        /// </summary>
        private object m_evaluateLock = new object();
        public object EvaluateLock
        {
            get
            {
                return m_evaluateLock;
            }
            set
            {
                if (value != null)
                    m_evaluateLock = value;
            }
        }

        /// <summary>
        /// During a crossfade the zone is chosen by where the fade is heading: a target below 0.5
        /// means deck A. Otherwise the zone with the higher opacity wins, and a tie, including both
        /// at 0, returns MediaZone2.
        /// </summary>
        public MediaZone MostActiveZone
        {
            get
            {
                if (m_mediaCrossfader.IsCrossfading)
                    return m_mediaCrossfader.CrossfadeTargetPosition < .5 ? MediaZone1 : MediaZone2;
                return MediaZone1.Opacity > MediaZone2.Opacity ? MediaZone1 : MediaZone2;
            }
        }

        /// <summary>
        /// True only when the crossfader both sits at and is heading to the deck B end (0.999 or
        /// more), so a fade back toward A counts as on air.
        /// </summary>
        public bool IsDeckAOffAir => m_mediaCrossfader.Position >= 0.999
            && m_mediaCrossfader.CrossfadeTargetPosition >= 0.999;

        /// <summary>
        /// Marks the layers blacked out; evaluateMediaNeeded then makes the layer fade follow the
        /// deck zones as the crossfader blacks them out.
        /// </summary>
        public void blackoutMedia(bool executeFade)
        {
            m_layersBlackedOut = true;
            m_mediaCrossfader.blackout(executeFade);
        }
        /// <summary>
        /// Ends a layer blackout: the extra layers are shown again at full strength.
        /// </summary>
        private void clearLayersBlackout()
        {
            m_layersBlackedOut = false;
            m_layerBlackoutFade = 1f;
        }

        public void playMedia(MediaSlot media)
        {
            // Clearing the blackout first makes the extra layers visible again at full strength as
            // soon as new media plays.
            clearLayersBlackout();
            m_mediaCrossfader.play(media);
        }

        /// <summary>
        /// Sets the media without any crossfade.
        /// </summary>
        public void playMediaNoTransition(MediaSlot media)
        {
            clearLayersBlackout();
            // The crossfader's time is set to 0 only for this one play call; the CrossfadeMs value
            // read here includes any momentary override.
            int savedMs = CrossfadeMs;
            m_mediaCrossfader.CrossfadeMs = 0;
            m_mediaCrossfader.play(media);
            // Restores the crossfader directly rather than through the CrossfadeMs property, so no
            // CrossfadeMsChanged event fires.
            m_mediaCrossfader.CrossfadeMs = savedMs;
        }

        public void playMedia(MediaSlot media, System.Windows.Media.Color color)
        {
            clearLayersBlackout();
            // Read before play, because playing media can change the active state.
            bool wasActive = IsActive; // don't use IsActive below
            m_mediaCrossfader.play(media);
            // An active stage fades its color filter over the crossfade; an inactive one jumps to
            // the new color.
            if (wasActive)
                m_colorCrossfader.crossfade(ColorFilter, color);
            else
                ColorFilter = color;
        }

        /// <summary>
        /// Extra layers composited over the two deck zones. Empty by default.
        /// </summary>
        public IReadOnlyList<EffectLayer> ExtraLayers => m_extraLayers;

        /// <summary>
        /// Enumerates every MediaZone for this stage: the two deck zones plus the zones
        /// of the extra layers.
        /// </summary>
        internal IEnumerable<MediaZone> AllZones()
        {
            // Null zones and layers without a zone are skipped rather than yielded.
            if (m_mediaZone1 != null) yield return m_mediaZone1;
            if (m_mediaZone2 != null) yield return m_mediaZone2;
            foreach (var layer in m_extraLayers)
                if (layer?.Zone != null) yield return layer.Zone;
        }

        /// <summary>
        /// True when the stage has any extra layer.
        /// </summary>
        public bool HasExtraLayers => m_extraLayers.Count > 0;

        /// <summary>
        /// Media ids referenced by this stage: the two deck zones plus every layer.
        /// </summary>
        public IEnumerable<int> AllUsedMediaIds()
        {
            // Negative ids mean the zone has no media and are not reported.
            if (m_mediaZone1 != null && m_mediaZone1.MediaId >= 0) yield return m_mediaZone1.MediaId;
            if (m_mediaZone2 != null && m_mediaZone2.MediaId >= 0) yield return m_mediaZone2.MediaId;
            foreach (var layer in m_extraLayers)
            {
                // A layer without media counts as -1 and is skipped.
                var id = layer.Media?.Id ?? -1;
                if (id >= 0) yield return id;
            }
        }

        /// <summary>
        /// Clears the blackout, creates a layer and tracks the "Layer Added" event.
        /// </summary>
        public EffectLayer addLayer()
        {
            clearLayersBlackout();
            const string evAdded = "Layer Added";
            var layer = addLayerCore();

            Analytics.Track(evAdded);
            return layer;
        }

        /// <summary>
        /// Creates and registers a new empty layer without tracking an analytics event.
        /// </summary>
        internal EffectLayer addLayerCore()
        {
            // Layer names count from 2, so the first extra layer is "Layer 2".
            var layer = new EffectLayer(m_width, m_height) { Name = "Layer " + (m_extraLayers.Count + 2) };
            m_extraLayers.Add(layer);
            // Bumping the update version makes the next evaluateNeedToEvaluateStrips call remap
            // the strips.
            incrementUpdateVersion();
            LayersChanged?.Invoke(this);
            return layer;
        }

        /// <summary>
        /// Removes a layer and disposes it.
        /// </summary>
        public void removeLayer(EffectLayer layer)
        {
            // Only a layer that was actually in the list is disposed and reported.
            if (m_extraLayers.Remove(layer))
            {
                layer.Dispose();
                incrementUpdateVersion();
                LayersChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Removes and disposes every extra layer. No-op when there are no layers.
        /// </summary>
        public void clearLayers()
        {
            if (m_extraLayers.Count == 0)
                return;
            foreach (var layer in m_extraLayers)
                layer.Dispose();
            // A new list is assigned instead of clearing in place, so a compositing pass that
            // already took the old list keeps iterating it unchanged.
            m_extraLayers = new List<EffectLayer>();
            incrementUpdateVersion();
            LayersChanged?.Invoke(this);
        }

        /// <summary>
        /// Moves a layer to a new index in <c>ExtraLayers</c>. Out-of-range values are
        /// clamped; no-op when the layer is unknown or already there.
        /// </summary>
        public void moveLayer(EffectLayer layer, int newIndex)
        {
            int from = m_extraLayers.IndexOf(layer);
            if (from < 0)
                return;
            // The target is clamped into the current range; example: with 3 layers, 10 becomes 2
            // and -1 becomes 0.
            newIndex = Math.Max(0, Math.Min(newIndex, m_extraLayers.Count - 1));
            if (newIndex == from)
                return;

            // The index applies to the list after removal; example: moving the first of [a,b,c] to
            // 2 gives [b,c] and then [b,c,a].
            m_extraLayers.RemoveAt(from);
            m_extraLayers.Insert(newIndex, layer);
            incrementUpdateVersion();
            LayersChanged?.Invoke(this);
        }

        /// <summary>
        /// Describes the layer stack bottom to top: the deck A media (flagged as base)
        /// when there is one, then the extra layers in stack order.
        /// </summary>
        public IReadOnlyList<CompositeMediaSource.LayerInfo> describeLayerStack()
        {
            // Capacity leaves room for the optional base entry plus every layer.
            var infos = new List<CompositeMediaSource.LayerInfo>(m_extraLayers.Count + 1);
            var bottomId = m_mediaZone1?.Media?.Id ?? -1;
            if (bottomId >= 0)
                infos.Add(new CompositeMediaSource.LayerInfo(bottomId, StageMerger.EMergeMode.overwrite, 1.0, 0.0, 0.0, 1.0, 1.0, true));
            foreach (var l in m_extraLayers)
                infos.Add(new CompositeMediaSource.LayerInfo(l.Media?.Id ?? -1, l.BlendMode, l.Opacity, l.RegionX, l.RegionY, l.RegionW, l.RegionH, false));
            return infos;
        }

        /// <summary>
        /// The override slot when set, otherwise the deck A media.
        /// </summary>
        public MediaSlot CurrentMediaSlot => m_currentMediaSlotOverride ?? m_mediaZone1?.Media;

        /// <summary>
        /// Set by load or through the property; onMediaZone1Changed clears it.
        /// </summary>
        private MediaSlot m_currentMediaSlotOverride;
        public MediaSlot CurrentMediaSlotOverride
        {
            get => m_currentMediaSlotOverride;
            set => m_currentMediaSlotOverride = value;
        }

        private void onMediaZone1Changed(MediaZone zone)
            => m_currentMediaSlotOverride = null;

        /// <summary>
        /// Rebuilds the layer stack from a <see cref="CompositeMediaSource.LayerInfo"/> list:
        /// the base entry goes to deck A, the others become extra layers in order. Slot ids
        /// are resolved against <paramref name="mediaManager"/>.
        /// </summary>
        public void restoreLayerStack(IReadOnlyList<CompositeMediaSource.LayerInfo> layers, MediaManager mediaManager)
        {
            // With a null media manager every id resolves to null.
            MediaSlot resolve(int id) => mediaManager?.getSlotOrNull(id);

            if (layers == null) return;

            // Clear the current stack.
            for (int i = m_extraLayers.Count - 1; i >= 0; i--)
                removeLayer(m_extraLayers[i]);

            // Only the first base entry is used for deck A; the second loop skips every base
            // entry.
            bool hasBase = false;
            foreach (var l in layers)
            {
                if (l.IsBase)
                {
                    hasBase = true;
                    MediaZone1.Media = resolve(l.SlotId);
                    break;
                }
            }
            // Without a base entry deck A is emptied.
            if (!hasBase)
                MediaZone1.Media = null;
            foreach (var l in layers)
            {
                if (l.IsBase) continue;
                // addLayerCore avoids an analytics event per restored layer; each one still raises
                // LayersChanged.
                var layer = addLayerCore();
                layer.Media = resolve(l.SlotId);
                layer.BlendMode = l.Blend;
                layer.Opacity = l.Opacity;
                layer.RegionX = l.RX; layer.RegionY = l.RY; layer.RegionW = l.RW; layer.RegionH = l.RH;
                // Restored layers are always enabled.
                layer.IsEnabled = true;
            }
        }

        /// <summary>
        /// Bakes the current layer stack into a composite media slot, plays it on the
        /// deck without transition and clears the layers. Returns null when nothing
        /// could be baked.
        /// </summary>
        public MediaSlot flattenLayersToComposite(MediaManager mediaManager, System.Windows.Media.Imaging.BitmapSource thumbnail = null)
        {
            return bakeVisibleStackToComposite(mediaManager, thumbnail, true, true);
        }

        /// <summary>
        /// Bakes the current layer stack into a new composite media slot without
        /// touching the decks or the layers.
        /// </summary>
        public MediaSlot bakeStackToNewMedia(MediaManager mediaManager, System.Windows.Media.Imaging.BitmapSource thumbnail = null)
        {
            return bakeVisibleStackToComposite(mediaManager, thumbnail, false, false);
        }

        /// <summary>
        /// Bakes the visible layer stack into a composite media slot. When
        /// <paramref name="reuseExisting"/> is set, a slot already holding the same
        /// composite is reused; when <paramref name="switchToComposite"/> is set, the
        /// composite is played without transition and the layers are cleared.
        /// Returns null when there are no layers or no empty slot is available.
        /// </summary>
        private MediaSlot bakeVisibleStackToComposite(MediaManager mediaManager, System.Windows.Media.Imaging.BitmapSource thumbnail, bool switchToComposite, bool reuseExisting)
        {
            // Without layers or a media manager nothing is baked and null is returned.
            if (!HasExtraLayers || mediaManager == null)
                return null;

            // The composite's base is the deck that is currently more visible.
            var baseZone = MostActiveZone ?? MediaZone1;
            int baseId = baseZone?.Media?.Id ?? -1;

            bool hasSolo = false;
            // When any layer is soloed, only soloed layers go into the composite, matching what
            // compositeExtraLayers shows.
            foreach (var l in m_extraLayers) if (l.IsSolo) { hasSolo = true; break; }

            var visible = new List<(int, StageMerger.EMergeMode, double, double, double, double, double)>();
            foreach (var l in m_extraLayers)
            {
                // Layers without media, disabled or fully transparent add nothing and are left
                // out.
                if (l.Media == null || !l.IsEnabled || l.Opacity <= 0d) continue;
                if (hasSolo && !l.IsSolo) continue;
                visible.Add((l.Media.Id, l.BlendMode, l.Opacity, l.RegionX, l.RegionY, l.RegionW, l.RegionH));
            }

            // The path is derived from the base id, the visible layers and the stage ID, so the
            // same stack yields the same path; the reuse search below matches on it.
            string compositePath = CompositeMediaSource.pathForLayers(baseId, visible, ID);

            MediaSlot composite = null;
            // Reuse a slot that already holds the same composite.
            if (reuseExisting)
            {
                foreach (var slot in mediaManager.Slots)
                {
                    if (slot?.Source is CompositeMediaSource source && source.FilePath == compositePath)
                    {
                        composite = slot;
                        break;
                    }
                }
            }
            if (composite == null)
            {
                // When no empty slot remains, null is returned and neither the decks nor the
                // layers are touched.
                composite = mediaManager.getNextEmptySlot(0);
                if (composite == null) return null;
                // The slot is given the composite path as its source, with the reason updated.
                composite.setSourceFromPath(compositePath, null, null, MediaSlot.ESourceChangeReason.updated, null);
                if (thumbnail != null)
                    composite.setCustomThumbnail(thumbnail);
            }

            if (switchToComposite)
            {
                // The composite goes on air without a transition before the layers are cleared, so
                // the visible result stays the same.
                playMediaNoTransition(composite);
                clearLayers();
            }

            return composite;
        }

        public delegate void LayersChangedHandler(Stage stage);

        /// <summary>
        /// Fired when the extra-layer list is changed (add/remove/reorder/clear).
        /// </summary>
        public event LayersChangedHandler LayersChanged;

        /// <summary>
        /// All the transition effects available for the crossfade.
        /// </summary>
        public List<MediaCrossfader.TransitionEffect> MixEffects { get => m_mixEffects; }

        public delegate void MixEffectChangedHandler(Stage stage);
        public event MixEffectChangedHandler MixEffectChanged;

        /// <summary>
        /// Reads and writes the crossfader's effect; a change raises MixEffectChanged.
        /// </summary>
        public MediaCrossfader.TransitionEffect MixEffect
        {
            get
            {
                return m_mediaCrossfader.Effect;
            }
            set
            {
                // The same effect or null is ignored, so no event fires.
                if (MixEffect == value)
                    return;

                if (value == null) // Cross fader must not get a null effect
                    return;

                m_mediaCrossfader.Effect = value;
                MixEffectChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Selects the plain cross fade entry created in initMixEffects.
        /// </summary>
        public void setCrossfadeMixEffect()
        {
            MixEffect = m_crossfadeMixEffect;
        }

        /// <summary>
        /// The getter reports the media crossfader's transform; the setter pushes the same value to
        /// all four crossfaders.
        /// </summary>
        public PositionTransformer.ETransform MixEffectPositionTransform
        {
            get
            {
                return m_mediaCrossfader.PositionTransform;
            }
            set
            {
                // The chained assignment sets the opacity, media and color crossfaders, and the
                // next line copies the value to the speed crossfader.
                m_opacityCrossfader.PositionTransform = m_mediaCrossfader.PositionTransform = m_colorCrossfader.PositionTransform = value;
                m_speedCrossfader.PositionTransform = m_mediaCrossfader.PositionTransform;
            }
        }

        #endregion

        #region Crossfade

        /// <summary>
        /// Fired when a crossfade dropped the layer stack because it couldn't be baked.
        /// </summary>
        public event Action<Stage> LayerStackDroppedOnCrossfade;

        /// <summary>
        /// Before a manual crossfade, bakes the layer stack into a composite on the deck.
        /// When it can't be baked, the layers are dropped. No-op when the stage is hidden
        /// or has no layers.
        /// </summary>
        private void bakeLayerStackForCrossfade()
        {
            // Hidden stages and stages without layers are left alone.
            if (IsHidden)
                return;
            if (!HasExtraLayers)
                return;
            bool snapped = false;
            // Hold the evaluate lock so the output thread doesn't evaluate mid-bake.
            lock (m_evaluateLock)
            {
                // Checked again inside the lock because the layers may have been cleared between
                // the first check and taking the lock.
                if (!HasExtraLayers)
                    return;
                // If baking is impossible the layers are removed instead, so the crossfade never
                // runs over a stale layer stack.
                if (m_mediaManager == null || flattenLayersToComposite(m_mediaManager) == null)
                {
                    clearLayers();
                    snapped = true;
                }
            }
            // Logging and the event run after the lock is released, so handlers never run while
            // holding the evaluate lock.
            if (snapped)
            {
                Log.Warn($"Crossfade on '{Name}': layer stack couldn't be baked ([broken]..[broken]) — " + "layers were dropped (one-shot fallback).");
                LayerStackDroppedOnCrossfade?.Invoke(this);
            }
        }

        /// <summary>
        /// Set when a crossfade was started by the user.
        /// </summary>
        public bool CrossfadeWasUserGesture { get; set; }

        public void reverseCrossfade()
        {
            // The flag is set before baking so anything reacting to the bake can see that a user
            // started this crossfade.
            CrossfadeWasUserGesture = true;
            bakeLayerStackForCrossfade();
            m_mediaCrossfader.reverseCrossfade();
        }

        public void crossfade(double targetPosition)
        {
            CrossfadeWasUserGesture = true;
            bakeLayerStackForCrossfade();
            m_mediaCrossfader.crossfade(targetPosition);
        }

        /// <summary>
        /// Advances the crossfade animation by one step.
        /// </summary>
        public void tickCrossfadeAnimation()
            => m_mediaCrossfader.advancePosition();

        /// <summary>
        /// Passes straight through to the crossfader.
        /// </summary>
        public bool ShowsReverseFadeForward
        {
            get => m_mediaCrossfader.ShowsReverseFadeForward;
            set => m_mediaCrossfader.ShowsReverseFadeForward = value;
        }

        /// <summary>
        /// Replaces the stage id with the given one, unless it is null or empty.
        /// </summary>
        public void adoptPersistentID(string id)
        {
            if (!string.IsNullOrEmpty(id))
                ID = id;
        }

        /// <summary>
        /// Clears the momentary overrides that weren't set again since the last call
        /// and advances the running color, opacity and speed fades.
        /// </summary>
        public void tickLiveValues()
        {
            // Momentary handshake: each momentary setter records its value in a last field. An
            // override not set again since the previous tick is cleared here; example: a remote
            // source setting MomentaryOpacity to 0.5 every frame keeps it, and one tick after it
            // stops the override is gone.
            if (!m_lastMomentaryColorFilter.HasValue)
                MomentaryColorFilter = null;
            if (!m_lastMomentarySpeed.HasValue)
                MomentarySpeed = null;
            if (!m_lastMomentaryOpacity.HasValue)
                MomentaryOpacity = null;
            if (!m_lastMomentaryCrossfadeMs.HasValue)
                MomentaryCrossfadeMs = null;

            // The last fields are reset, so the source must set its override again before the next
            // tick to keep it.
            m_lastMomentaryColorFilter = null;
            m_lastMomentarySpeed = null;
            m_lastMomentaryOpacity = null;
            m_lastMomentaryCrossfadeMs = null;

            // Outside scheduler and remote control, deck B's speed is brought back to deck A's
            // whenever they differ.
            if (!IsSchedulerControlled && !IsRemotelyControlled && m_speedA != m_speedB)
                SpeedMediaZone2 = SpeedMediaZone1;

            // m_isInEvaluate keeps the Color, Opacity and Speed setters from stopping the fades
            // whose own values are being written back.
            m_isInEvaluate = true;
            if (m_colorCrossfader.IsFading)
                ColorFilter = m_colorCrossfader.evaluate();
            if (m_opacityCrossfader.IsFading)
                Opacity = m_opacityCrossfader.evaluate();
            if (m_speedCrossfader.IsFading)
                Speed = m_speedCrossfader.evaluate();
            m_isInEvaluate = false;
        }

        /// <summary>
        /// Evaluates the audio mix at the given time, when it is enabled and the stage is
        /// neither in testing mode nor remotely controlled.
        /// </summary>
        public void tickAudioMix(long timeMs)
        {
            // Runs only while the mix is enabled and the stage is neither testing nor remotely
            // controlled; a missing mix is skipped.
            if (IsAudioMixEnabled && !IsInTestingMode && !IsRemotelyControlled)
                m_audioMix?.evaluate(timeMs);
        }

        /// <summary>
        /// Setting seeks the crossfader without ending the fade, even at 0 or 1; seekFadePosition
        /// handles the ends.
        /// </summary>
        public double FadePosition
        {
            get { return m_mediaCrossfader.Position; }
            set { m_mediaCrossfader.seek(value); }
        }

        /// <summary>
        /// Sets the crossfade position directly (e.g. dragging the crossfade slider).
        /// The layer stack is baked first.
        /// </summary>
        public void setFadePositionManually(double position)
        {
            CrossfadeWasUserGesture = true;
            bakeLayerStackForCrossfade();
            seekFadePosition(position);
        }

        private int? m_lastMomentaryCrossfadeMs;
        private int? m_momentaryCrossfadeMs;

        /// <summary>
        /// Non-persisted, momentary crossfade duration override. <see cref="CrossfadeMs"/>
        /// reports it while it is set.
        /// </summary>
        public int? MomentaryCrossfadeMs
        {
            get => m_momentaryCrossfadeMs;
            set
            {
                // The value is recorded even when unchanged, so setting the same override every
                // tick keeps it alive through the momentary handshake.
                m_lastMomentaryCrossfadeMs = value;

                if (m_momentaryCrossfadeMs == value)
                    return;

                m_momentaryCrossfadeMs = value;
                // CrossfadeMs now reports the override, so all four crossfaders are retimed to it.
                updateCrossfaderTime();
                CrossfadeMsChanged?.Invoke(this);
            }
        }

        #endregion

        #region Rendering

        private int m_crossfadeMs;
        public int CrossfadeMs
        {
            // The momentary override, when set, wins over the persisted value.
            get => MomentaryCrossfadeMs ?? m_crossfadeMs;
            set
            {
                // Compares against the persisted value; while an override is set,
                // updateCrossfaderTime still pushes the override, so the new value takes effect
                // only once the override is cleared.
                if (m_crossfadeMs == value)
                    return;

                m_crossfadeMs = value;
                // Every crossfader is retimed to the effective value; example: with an override of
                // 200, setting 1000 keeps the crossfaders at 200.
                updateCrossfaderTime();
                CrossfadeMsChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// The persisted crossfade duration, regardless of any momentary override.
        /// </summary>
        public int NonMomentaryCrossfadeMs => m_crossfadeMs;

        public delegate void CrossfadeMsChangedHandler(Stage stage);
        public event CrossfadeMsChangedHandler CrossfadeMsChanged;

        /// <summary>
        /// Media, color, opacity and speed fades always share one duration.
        /// </summary>
        private void updateCrossfaderTime()
        {
            m_mediaCrossfader.CrossfadeMs = CrossfadeMs;
            m_colorCrossfader.CrossfadeMs = CrossfadeMs;
            m_opacityCrossfader.CrossfadeMs = CrossfadeMs;
            m_speedCrossfader.CrossfadeMs = CrossfadeMs;
        }

        /// <summary>
        /// The merge mode used by evaluateMerge and by stageColorMultipliers.
        /// </summary>
        private StageMerger.EMergeMode m_mergeMode;
        public event EventHandler<StageMerger.EMergeMode> MergeModeChanged;
        public StageMerger.EMergeMode MergeMode
        {
            get => m_mergeMode;
            set
            {
                if (m_mergeMode == value)
                    return;

                m_mergeMode = value;
                MergeModeChanged?.Invoke(this, m_mergeMode);
            }
        }

        private string m_name, m_id, m_backgroundPath;
        public string Name
        {
            get => m_name;
            set
            {
                if (m_name == value)
                    return;

                m_name = value;
                NameChanged?.Invoke(this);
            }
        }

        public delegate void NameChangedHandler(Stage stage);

        public event NameChangedHandler NameChanged;

        public string BackgroundPath
        {
            get => m_backgroundPath;
            set => m_backgroundPath = value; // don't emit events as it's not a change that warrants a re-render
        }

        public System.Windows.Point BackgroundOffset { get; set; }

        public System.Windows.Point BackgroundScale { get; set; }

        public bool BackgroundFlipX { get; set; }

        public bool BackgroundFlipY { get; set; }

        public double BackgroundRotation { get; set; }

        public double BackgroundOpacity { get; set; }

        /// <summary>
        /// Size is fixed for the stage's life; resize builds a new stage instead.
        /// </summary>
        private readonly int m_width, m_height;
        public int Width
        {
            get { return m_width; }
        }
        public int Height

        {
            get { return m_height; }
        }

        private double m_overallOpacity;
        private Color m_colorFilter;

        private double? m_lastMomentarySpeed;
        private double? m_momentarySpeed;

        /// <summary>
        /// Overrides the speed of both decks while it is set; see the handshake in tickLiveValues.
        /// </summary>
        public double? MomentarySpeed
        {
            get => m_momentarySpeed;
            set
            {
                m_lastMomentarySpeed = value;

                if (m_momentarySpeed == value)
                    return;

                m_momentarySpeed = value;
                SpeedChanged?.Invoke(this);
            }
        }
        /// <summary>
        /// Reads the momentary override or deck A's speed. Setting writes both decks' speeds; a
        /// direct set during a running speed fade stops that fade at the new value.
        /// </summary>
        public double Speed
        {
            get => MomentarySpeed ?? m_speedA;
            set
            {
                // Returns only when both decks already have the value, so a set also brings the
                // decks back together.
                if (m_speedA == value && m_speedB == value)
                    return;
                // Outside evaluation, a caller's set wins over a running fade.
                if (!m_isInEvaluate && m_speedCrossfader.IsFading)
                    m_speedCrossfader.stop(value);
                m_speedA = m_speedB = value;
                SpeedChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Starts a speed fade from the current persisted speed toward <paramref name="speed"/>.
        /// </summary>
        public void setSpeedWithFade(double speed)
        {
            // The fade starts from the persisted speed, not from a momentary override.
            if (NonMomentarySpeed == speed)
                return;

            m_speedCrossfader.crossfade(NonMomentarySpeed, speed, false);
        }

        public double NonMomentarySpeed => m_speedA;

        /// <summary>
        /// Each zone runs at its deck speed times the master speed; example: deck speed 0.5 and
        /// master 2 give a zone speed of 1.
        /// </summary>
        private void updateZonesSpeed(double masterSpeed)
        {
            m_mediaZone1.Speed = SpeedMediaZone1 * masterSpeed;
            m_mediaZone2.Speed = SpeedMediaZone2 * masterSpeed;
        }

        /// <summary>
        /// Both deck getters return the momentary speed first, so one override drives both decks.
        /// </summary>
        public double SpeedMediaZone1
        {
            get => MomentarySpeed ?? m_speedA;
            set
            {
                if (m_speedA == value)
                    return;

                m_speedA = value;
                SpeedChanged?.Invoke(this);
            }
        }
        /// <summary>
        /// Set alone this changes only deck B; tickLiveValues and evaluateMediaNeeded copy deck A's
        /// speed back unless the scheduler or a remote controls the stage.
        /// </summary>
        public double SpeedMediaZone2
        {
            get => MomentarySpeed ?? m_speedB;
            set
            {
                if (m_speedB == value)
                    return;

                m_speedB = value;
                SpeedChanged?.Invoke(this);
            }
        }

        public delegate void SpeedChangedHandler(Stage stage);

        public event SpeedChangedHandler SpeedChanged;

        private double m_speedA;
        private double m_speedB;

        #endregion

        public MediaZone MediaZone1 { get => m_mediaZone1; }
        public MediaZone MediaZone2 { get => m_mediaZone2; }

        /// <summary>
        /// Starts an opacity fade from the current persisted opacity toward
        /// <paramref name="opacity"/>. Fading to a visible opacity ends a layer blackout.
        /// </summary>
        public void setOpacityWithFade(double opacity)
        {
            if (NonMomentaryOpacity == opacity)
                return;

            // Fading to any visible opacity ends the layer blackout; fading to 0 keeps it.
            if (opacity > 0)
                clearLayersBlackout();

            m_opacityCrossfader.crossfade(NonMomentaryOpacity, opacity, false);
        }

        private double? m_lastMomentaryOpacity;
        private double? m_momentaryOpacity;

        public double? MomentaryOpacity
        {
            get => m_momentaryOpacity;
            set
            {
                m_lastMomentaryOpacity = value;

                if (m_momentaryOpacity == value)
                    return;

                m_momentaryOpacity = value;
                OpacityChanged?.Invoke(this);
            }
        }
        /// <summary>
        /// Stage-wide opacity, momentary override first. As with Speed, a direct set outside
        /// evaluation stops a running opacity fade at the new value.
        /// </summary>
        public double Opacity
        {
            get => MomentaryOpacity ?? m_overallOpacity;
            set
            {
                if (m_overallOpacity == value)
                    return;
                if (!m_isInEvaluate && m_opacityCrossfader.IsFading)
                    m_opacityCrossfader.stop(value);
                m_overallOpacity = value;
                OpacityChanged?.Invoke(this);
            }
        }
        public double NonMomentaryOpacity => m_overallOpacity;

        public delegate void OpacityChangedHandler(Stage stage);
        public event OpacityChangedHandler OpacityChanged;

        #region Color Temperature

        /// <summary>
        /// The allowed range of TargetCCT in kelvin; 0 means off.
        /// </summary>
        public const double MinTargetCCT = 1800.0;
        public const double MaxTargetCCT = 10000.0;

        private double m_targetCCT;
        public double TargetCCT
        {
            get => m_targetCCT;
            set
            {
                // 0 is passed through unclamped as off; example: 1000 becomes 1800 and 12000
                // becomes 10000.
                double newValue = value;
                if (newValue != 0 && (newValue < MinTargetCCT || newValue > MaxTargetCCT))
                {
                    // Like with speed and mix, let's clamp the value.
                    if (newValue < MinTargetCCT) newValue = MinTargetCCT;
                    else if (newValue > MaxTargetCCT) newValue = MaxTargetCCT;
                }

                // Compared after clamping, so values that clamp to the current one raise no event.
                if (m_targetCCT == newValue)
                    return;

                m_targetCCT = newValue;
                TargetCCTChanged?.Invoke(this);
            }
        }

        public delegate void TargetCCTChangedHandler(Stage stage);
        public event TargetCCTChangedHandler TargetCCTChanged;

        #endregion

        private Color? m_lastMomentaryColorFilter;
        private Color? m_momentaryColorFilter;

        public Color? MomentaryColorFilter
        {
            get => m_momentaryColorFilter;
            set
            {
                m_lastMomentaryColorFilter = value;

                if (m_momentaryColorFilter == value)
                    return;

                m_momentaryColorFilter = value;
                ColorFilterChanged?.Invoke(this);
            }
        }
        /// <summary>
        /// Color tint multiplied into the strip colors, momentary override first; a direct set
        /// outside evaluation stops a running color fade at the new value.
        /// </summary>
        public Color ColorFilter
        {
            get => MomentaryColorFilter ?? m_colorFilter;
            set
            {
                if (m_colorFilter == value)
                    return;
                if (!m_isInEvaluate && m_colorCrossfader.IsFading)
                    m_colorCrossfader.stop(value);
                m_colorFilter = value;
                ColorFilterChanged?.Invoke(this);
            }
        }
        public Color NonMomentaryColorFilter => m_colorFilter;

        public delegate void ColorFilterChangedHandler(Stage stage);

        public event ColorFilterChangedHandler ColorFilterChanged;

        private bool m_isActive;
        /// <summary>
        /// Set only by evaluateNeedToEvaluateStrips each frame.
        /// </summary>
        public bool IsActive
        {
            get => m_isActive;
            private set
            {
                if (m_isActive == value)
                    return;

                m_isActive = value;
                IsActiveChanged?.Invoke(this);
            }
        }

        public delegate void IsActiveChangedHandler(Stage stage);
        public event IsActiveChangedHandler IsActiveChanged;

        private bool m_isRemotelyControlled;
        public bool IsRemotelyControlled
        {
            get => m_isRemotelyControlled;
            private set
            {
                if (m_isRemotelyControlled == value)
                    return;

                m_isRemotelyControlled = value;
                IsRemotelyControlledChanged?.Invoke(this);
            }
        }

        private bool m_isHidden;
        public event EventHandler<bool> IsHiddenChanged;
        /// <summary>
        /// A hidden stage skips layer baking when a crossfade starts.
        /// </summary>
        public bool IsHidden
        {
            get => m_isHidden;
            set
            {
                if (m_isHidden == value)
                    return;

                m_isHidden = value;
                IsHiddenChanged?.Invoke(this, value);
            }
        }

        public bool IsManaged { get; set; }
        private int m_volumeSliceIndex;
        /// <summary>
        /// The slice index is pushed into both decks and every layer present when it is set.
        /// </summary>
        public int VolumeSliceIndex { get => m_volumeSliceIndex; set { m_volumeSliceIndex = value; MediaZone1.SliceIndex = value; MediaZone2.SliceIndex = value; foreach(var layer in m_extraLayers) layer.Zone.SliceIndex = value; } }

        private bool m_isLocked;
        public event EventHandler<bool> IsLockedChanged;
        public bool IsLocked
        {
            get => m_isLocked;
            set
            {
                if (m_isLocked == value)
                    return;

                m_isLocked = value;
                IsLockedChanged?.Invoke(this, value);
            }
        }

        private bool m_isAudioMixEnabled;
        private AudioMix m_audioMix;

        public AudioMix AudioMix => m_audioMix;

        public event EventHandler<bool> IsAudioMixEnabledChanged;
        /// <summary>
        /// Enabling creates the mix when needed and starts it; disabling stops it and resets the
        /// mix position transform to sigmoid. The change is made under FixturesLock, and the event
        /// fires after the lock is released.
        /// </summary>
        public bool IsAudioMixEnabled
        {
            get
            {
                return m_isAudioMixEnabled;
            }
            set
            {
                if (m_isAudioMixEnabled == value)
                    return;

                // Taken on FixturesLock so the state change happens under the same lock as fixture
                // changes.
                lock (m_fixturesLock)
                {
                    // Only a real on-to-off change stops the mix.
                    if (!value && m_isAudioMixEnabled)
                    {
                        m_audioMix?.stop();
                        MixEffectPositionTransform = PositionTransformer.ETransform.sigmoid;
                    }
                    // createAudioMix needs m_mediaManager to be set before the first enable.
                    if (value)
                    {
                        if (m_audioMix == null)
                            createAudioMix();
                        m_audioMix.start();
                    }
                    m_isAudioMixEnabled = value;
                }

                // Raised outside the lock, so handlers can take FixturesLock themselves.
                IsAudioMixEnabledChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Re-raises the event with the current state without changing it.
        /// </summary>
        public void fireIsAudioMixEnabledChanged()
        {
            IsAudioMixEnabledChanged?.Invoke(this, IsAudioMixEnabled);
        }

        private void createAudioMix()
        {
            m_audioMix = new AudioMix(this, m_mediaManager);
        }

        /// <summary>
        /// Higher numbers mean stronger remote sources; OSC and HTTP share the same level.
        /// </summary>
        public const int REMOTE_PRIORITY_DMX = 10;
        public const int REMOTE_PRIORITY_OSC = 5;
        public const int REMOTE_PRIORITY_HTTP = 5;
        public const int REMOTE_PRIORITY_NONE = 0;
        public int RemotelyControlledPriority
        {
            get; set;
        }
        /// <summary>
        /// Taking control always stores the caller's priority, whatever was stored before.
        /// Releasing works only with the stored priority or REMOTE_PRIORITY_NONE; example: after
        /// DMX takes control at 10, an OSC release at 5 is ignored while a release at 0 frees the
        /// stage.
        /// </summary>
        public void setIsRemotelyControlled(bool remotelyControlled, int priority)
        {
            if (remotelyControlled)
            {
                // update priority;
                RemotelyControlledPriority = priority;
                IsRemotelyControlled = true;
            }
            else
            {
                // only free if the priority matches
                if (RemotelyControlledPriority == priority
                    || priority == REMOTE_PRIORITY_NONE)
                {
                    // The priority goes back to none together with the controlled flag.
                    RemotelyControlledPriority = REMOTE_PRIORITY_NONE;
                    IsRemotelyControlled = false;
                }
            }
        }

        public delegate void IsRemotelyControlledChangedHandler(Stage stage);

        public event IsRemotelyControlledChangedHandler IsRemotelyControlledChanged;

        private bool m_isSchedulerControlled;
        public bool IsSchedulerControlled
        {
            get => m_isSchedulerControlled;
            set
            {
                if (m_isSchedulerControlled == value)
                    return;

                m_isSchedulerControlled = value;
                IsSchedulerControlledChanged?.Invoke(this);
            }
        }

        public delegate void IsSchedulerControlledChangedHandler(Stage stage);

        public event IsSchedulerControlledChangedHandler IsSchedulerControlledChanged;

        /// <summary>
        /// Returns the live list, not a copy; changes go through addFixtures and deleteFixtures
        /// under FixturesLock.
        /// </summary>
        public IEnumerable<StripFixture> Fixtures { get => m_fixtures; }
        public object FixturesLock { get => m_fixturesLock; }

        /// <summary>
        /// Register fixtures for output (locks FixturesLock while adding)
        /// </summary>
        public void addFixtures(IEnumerable<StripFixture> fixtures, bool userInitiated = false)
        {
            // d is the number of fixtures actually appended, measured from the list count around
            // AddRange.
            int d;
            lock (FixturesLock)
            {
                int prevCount = m_fixtures.Count;
                m_fixtures.AddRange(fixtures);
                d = m_fixtures.Count - prevCount;
                foreach (var f in fixtures)
                {
                    // Each fixture's own changes bump the stage update version, which triggers a
                    // remap on the next evaluation.
                    f.UpdateVersionChanged += fixture_UpdateVersionChanged;
                }
                incrementUpdateVersion();
            }
            // Raised after the lock is released.
            FixturesAdded?.Invoke(fixtures);
            if (userInitiated)
            {
                var p = new Dictionary<string, object>() { ["count"] = d };
                // Only user-initiated adds are tracked, with the count and, when known, the LED
                // type family.
                var family = LedTypeTelemetry.FamilyFor(fixtures);
                if (family != null) p["ledTypeFamily"] = family;
                Analytics.Track("Fixtures Added", p);
            }
        }

        /// <summary>
        /// Invoked after fixtures have been added
        /// </summary>
        public delegate void FixturesAddedHandler(IEnumerable<StripFixture> fixtures);
        /// <summary>
        /// Invoked after fixtures have been added
        /// </summary>
        public event FixturesAddedHandler FixturesAdded;
        /// <summary>
        /// Removes the fixtures and unsubscribes from their changes; their mapped strips are
        /// removed, and their channels zeroed, at the next remap.
        /// </summary>
        public void deleteFixtures(IEnumerable<StripFixture> fixtures)
        {
            lock (FixturesLock)
            {
                foreach (var f in fixtures)
                {
                    m_fixtures.Remove(f);
                    // Unsubscribing keeps a deleted fixture's later edits from bumping this
                    // stage's version.
                    f.UpdateVersionChanged -= fixture_UpdateVersionChanged;
                }
                incrementUpdateVersion();
            }
            FixturesDeleted?.Invoke(fixtures);
        }

        /// <summary>
        /// The children leave the list before the composite is added; these are two separate locked
        /// steps, each raising its own event.
        /// </summary>
        public StripFixtureComposite groupFixtures(List<StripFixture> fixtures)
        {
            StripFixtureComposite composite = new StripFixtureComposite(fixtures);
            deleteFixtures(fixtures); // Remove children
            addFixtures(new List<StripFixture>() { composite }); // Add composite
            return composite;
        }

        /// <summary>
        /// The children are copied into a new list and added before the composite is removed.
        /// </summary>
        public List<StripFixture> ungroupFixtures(StripFixtureComposite composite)
        {

            List<StripFixture> children = new List<StripFixture>(composite.InnerFixtures);
            addFixtures(children); // Add children
            deleteFixtures(new List<StripFixture> { composite }); // Remove composite
            return children;
        }

        private bool m_isNotesVisible;
        public event EventHandler IsNotesVisibleChanged;
        /// <summary>
        /// Raises the event on every set, even when the value is unchanged.
        /// </summary>
        public bool IsNotesVisible
        {
            get => m_isNotesVisible;
            set
            {
                m_isNotesVisible = value;
                IsNotesVisibleChanged?.Invoke(this, new EventArgs());
            }
        }


        public event EventHandler<StageNote> NoteAdded;
        public event EventHandler<StageNote> NoteDeleted;

        private List<StageNote> m_notes = new List<StageNote>();

        public List<StageNote> Notes
        {
            get => m_notes;
        }

        public void addNote(StageNote note)
        {
            m_notes.Add(note);
            NoteAdded?.Invoke(this, note);
        }

        /// <summary>
        /// NoteDeleted is raised even when the note was not in the list.
        /// </summary>
        public void deleteNote(StageNote note)
        {
            m_notes.Remove(note);
            NoteDeleted?.Invoke(this, note);
        }

        public event FixturesDeletedHandler FixturesDeleted;
        public delegate void FixturesDeletedHandler(IEnumerable<StripFixture> fixtures);

        /// <summary>
        /// The media values are the deck opacities from the crossfader; the final values also
        /// include the stage opacity and drive the activity checks.
        /// </summary>
        private double m_media1Opacity, m_finalMedia1Opacity;
        private double m_media2Opacity, m_finalMedia2Opacity;
        private bool m_isInEvaluate = false;
        /// <summary>
        /// Set once holdSample has run; holdPreviousSample and restoreHeldPixels depend on it.
        /// </summary>
        private bool m_heldPixels = false; // Has a sample been held for the freeze detect?
        /// <summary>
        /// Incremented each time a strip's zone positions are recomputed.
        /// </summary>
        private long m_positionsVersion;
        /// <summary>
        /// First step of a frame: applies the momentary handshake, pushes zone speeds, runs the
        /// audio mix or keeps the deck speeds in step, then outside testing advances the crossfade
        /// and evaluates both zones and every layer.
        /// </summary>
        public void evaluateMediaNeeded(long timeMs, double masterSpeed)
        {
            if (!m_lastMomentaryColorFilter.HasValue)
                MomentaryColorFilter = null;
            if (!m_lastMomentarySpeed.HasValue)
                MomentarySpeed = null;
            if (!m_lastMomentaryOpacity.HasValue)
                MomentaryOpacity = null;
            if (!m_lastMomentaryCrossfadeMs.HasValue)
                MomentaryCrossfadeMs = null;

            // Zone speeds are pushed after stale overrides are cleared and before the last fields
            // are reset.
            updateZonesSpeed(masterSpeed);

            m_lastMomentaryColorFilter = null;
            m_lastMomentarySpeed = null;
            m_lastMomentaryOpacity = null;
            m_lastMomentaryCrossfadeMs = null;

            // Outside testing and remote control an enabled audio mix drives the stage; the deck
            // speed sync runs only when it doesn't.
            if (IsAudioMixEnabled && !IsInTestingMode && !IsRemotelyControlled)
            {
                m_audioMix.evaluate(timeMs);
            }
            else
            {
                // Same deck speed sync as in tickLiveValues.
                if (!IsSchedulerControlled && !IsRemotelyControlled && m_speedA != m_speedB)
                    SpeedMediaZone2 = SpeedMediaZone1;
            }

            if (!IsInTestingMode)
            {
                // The crossfader sets the zone opacities read just below.
                m_mediaCrossfader.evaluate();
                var m1 = m_mediaZone1.Opacity;
                var m2 = m_mediaZone2.Opacity;
                // Final opacity is the stage opacity times the zone opacity; example: stage 0.5
                // and zone 1.0 give 0.5.
                var o1 = Opacity * m_mediaZone1.Opacity;
                var o2 = Opacity * m_mediaZone2.Opacity;
                if (o1 > 0)
                {
                    // Only a zone that will be seen is evaluated; one whose evaluate returns false
                    // counts as invisible for this frame.
                    if (!m_mediaZone1.evaluate())
                        m1 = o1 = 0;
                }
                else
                {
                    m_mediaZone1.evaluateAsDeactivated();
                }
                if (o2 > 0)
                {
                    if (!m_mediaZone2.evaluate())
                        m2 = o2 = 0;
                }
                else
                {
                    m_mediaZone2.evaluateAsDeactivated();
                }
                // Both deck and final opacities are kept for evaluateNeedToEvaluateStrips and
                // evaluateStrips later in the frame.
                m_media1Opacity = m1;
                m_finalMedia1Opacity = o1;

                m_media2Opacity = m2;
                m_finalMedia2Opacity = o2;

                // During a blackout the layers follow the fade of the deck zones.
                if (m_layersBlackedOut)
                    m_layerBlackoutFade = (float)Math.Max(m1, m2);

                // Recomputed each frame: a layer counts only if its evaluation succeeded, it has
                // opacity, and the blackout fade is above 0.
                m_hasActiveExtraLayers = false;
                if (m_extraLayers.Count > 0)
                {
                    // Every layer runs at deck A's speed times the master speed.
                    double effectiveSpeed = SpeedMediaZone1 * masterSpeed;
                    foreach (var layer in m_extraLayers)
                    {
                        // Every layer is evaluated, even a disabled or invisible one.
                        if (layer.evaluate(effectiveSpeed))
                        {
                            // While blacked out, the layer fade is the larger deck opacity;
                            // example: decks at 0.4 and 0 give a fade of 0.4, and once both reach
                            // 0 the layers are hidden.
                            if (layer.Opacity > 0 && m_layerBlackoutFade > 0)
                                m_hasActiveExtraLayers = true;
                        }
                    }
                }
            }
        }

        protected void incrementUpdateVersion()
        {
            Interlocked.Increment(ref m_updateVersion);
        }
        public long UpdateVersion { get => m_updateVersion; }

        /// <summary>
        /// Second step of a frame: remaps fixtures when the version moved, holds the strips back
        /// while a visible deck waits for its first image, advances the color, opacity and speed
        /// fades, and returns whether evaluateStrips should run.
        /// </summary>
        public bool evaluateNeedToEvaluateStrips(StageMerger stageMerger, OutputManager output)
        {
            if (m_updateVersion != m_evaluateVersion)
            {
                lock (FixturesLock)
                {
                    // The version is captured before remapping, so a bump during the remap leaves
                    // the versions unequal and the next frame remaps again.
                    var version = m_updateVersion;
                    updateMappedStrips(output);
                    // Clearing m_wasInactive makes the stage report active at least once after a
                    // remap.
                    m_wasInactive = false;
                    m_evaluateVersion = version;
                }
            }

            // A deck visible above 0.0001 but still waiting for its first image would output blank
            // pixels.
            if ((m_finalMedia1Opacity > 0.0001 && m_mediaZone1.WaitingForFirstImage) || (m_finalMedia2Opacity > 0.0001 && m_mediaZone2.WaitingForFirstImage))
            {
                if (!m_isInTestingMode)
                {
                    // Outside testing the strips are kept out of the merge and the stage skips
                    // this frame.
                    stageMerger.exclude(m_mappedStrips);
                    return false;
                }
            }

            m_isInEvaluate = true; // keeps the setters below from stopping the running fades

            if (m_colorCrossfader.IsFading)
                ColorFilter = m_colorCrossfader.evaluate();
            if (m_opacityCrossfader.IsFading)
                Opacity = m_opacityCrossfader.evaluate();
            if (m_speedCrossfader.IsFading)
                Speed = m_speedCrossfader.evaluate();

            m_isInEvaluate = false;

            // m_wasInactive gives one extra active frame after everything turns dark, so black is
            // sent once; example: frame N visible, frame N+1 all zero still returns true and sets
            // m_wasInactive, frame N+2 returns false.
            if (m_finalMedia1Opacity > 0 || m_finalMedia2Opacity > 0 || m_hasActiveExtraLayers
                || !m_wasInactive || m_isInTestingMode)
            {
                // Recorded for the next frame: true only when nothing was visible and testing is
                // off.
                m_wasInactive = m_finalMedia1Opacity == 0 && m_finalMedia2Opacity == 0
                    && !m_hasActiveExtraLayers && !m_isInTestingMode;
                IsActive = true;
                return true;
            }
            else
            {
                IsActive = false;
                return false;
            }
        }
        /// <summary>
        /// Third step of a frame: fills every mapped strip with the testing pattern, or with deck
        /// pixels plus extra layers and stage color multipliers.
        /// </summary>
        public void evaluateStrips(OutputManager output)
        {
            if (m_isInTestingMode)
            {
                refreshMappedStripsTestingMode(output);
                // A testing sample is held as well, so the freeze-detect path has output to fall
                // back on.
                holdSample();
                return;
            }

            // Freeze detect: while a sampled zone has stale pixels, hold the previous
            // output instead of sampling them.
            if (sampledZoneIsStale())
            {
                // The previous output is kept instead of sampling stale pixels.
                holdPreviousSample();
                return;
            }

            // Decks are sampled with their crossfader opacities; stage opacity comes later through
            // applyStageColorMultipliers.
            refreshMappedStripsFromMedia((float)m_media1Opacity, (float)m_media2Opacity);
            // Extra layers are composited over the decks, before the stage opacity and
            // color filter are applied to the result.
            if (m_extraLayers.Count > 0 && m_layerBlackoutFade > 0)
                compositeExtraLayers();
            // Always the last step, so the filter and opacity apply to the decks and layers
            // together.
            applyStageColorMultipliers();
        }

        /// <summary>
        /// Multiplies the stage color filter, intensity and opacity into every
        /// mapped strip's color multipliers, then holds the sample.
        /// </summary>
        internal void applyStageColorMultipliers()
        {
            // Strips are left untouched when the multipliers are neutral.
            if (stageColorMultipliers(m_mergeMode, Opacity,
                                      out float colorMultRed, out float colorMultGreen, out float colorMultBlue))
                foreach (var s in m_mappedStrips)
                    s.multiplyColorMult(colorMultRed, colorMultGreen, colorMultBlue);
            holdSample(); // Freeze detect: remember this good output for a later hold.
        }

        /// <summary>
        /// Combines the stage color filter, intensity and opacity into one
        /// per-channel multiplication factor.
        /// Returns false when all the factors are neutral.
        /// </summary>
        private bool stageColorMultipliers(StageMerger.EMergeMode mergeMode, double opacity,
            out float red, out float green, out float blue)
        {
            // intensityWhiteFade doubles the opacity and clamps it to 1; example: opacity 0.3
            // gives 0.6 and anything from 0.5 up gives 1. Other modes use the opacity directly.
            var intensity = (float)(mergeMode == StageMerger.EMergeMode.intensityWhiteFade ?
                      Constants.restrainValue(opacity * 2, 0, 1) : opacity);
            var filter = ColorFilter;
            // Example: filter (255,128,0) at intensity 0.5 gives red 0.5, green about 0.251, blue
            // 0.
            red = (filter.R / 255.0f) * intensity;
            green = (filter.G / 255.0f) * intensity;
            blue = (filter.B / 255.0f) * intensity;
            // False only for a white filter at intensity 1 or more, so strips aren't multiplied by
            // 1.
            return (filter != Colors.White) || intensity < 1;
        }

        /// <summary>
        /// Freeze detect: restores the held pixels in every strip. No-op unless a
        /// sample has been held.
        /// </summary>
        internal void restoreHeldPixels()
        {
            // Without a held sample there is nothing to restore.
            if (!m_heldPixels)
                return;
            for (int i = 0; i < m_mappedStrips.Count; i++)
                m_mappedStrips[i].restoreHeldPixels();
        }

        private void holdSample()
        {
            // true is passed for every strip.
            for (int i = 0; i < m_mappedStrips.Count; i++)
                m_mappedStrips[i].holdSample(true);
            m_heldPixels = true;
        }


        /// <summary>
        /// m_heldPixels tells each strip whether a held sample exists to restore.
        /// </summary>
        internal void holdPreviousSample()
        {
            for (int i = 0; i < m_mappedStrips.Count; i++)
                m_mappedStrips[i].restoreHeldSample(m_heldPixels);
        }

        /// <summary>
        /// Whether <see cref="evaluateStrips"/> would take the freeze-detect hold path.
        /// Testing mode never holds.
        /// </summary>
        internal bool CpuSampleWouldHold => !m_isInTestingMode && sampledZoneIsStale();

        /// <summary>
        /// True when a zone sampled this frame has stale pixels: the deck zone(s) used
        /// by the current refresh mode, and the visible extra layers (unless the audio
        /// mix is enabled or the layers are blacked out).
        /// </summary>
        private bool sampledZoneIsStale()
        {
            // Waiting for the first image is not checked here; evaluateNeedToEvaluateStrips
            // already keeps a waiting visible deck out of the merge.
            if (sampledDeckIsNotReady(refreshModeFor((float)m_media1Opacity, (float)m_media2Opacity), false))
                return true;

            var layers = m_extraLayers;
            int lc = layers.Count;
            // Layers are not checked in the cases where compositeExtraLayers skips them: no
            // layers, full blackout or audio mix enabled.
            if (lc == 0 || m_layerBlackoutFade <= 0 || IsAudioMixEnabled)
                return false;

            // Uses the same solo rule as compositeExtraLayers, so only layers that would be drawn
            // are checked.
            bool anySolo = false;
            for (int i = 0; i < lc; i++)
                if (layers[i].IsSolo) { anySolo = true; break; }

            for (int i = 0; i < lc; i++)
            {
                var layer = layers[i];
                if (!layer.IsEnabled || layer.Opacity <= 0) continue;
                if (anySolo && !layer.IsSolo) continue;
                // A layer without media is never sampled, so it can't be stale.
                if (layer.Zone.Media != null && layer.Zone.PixelsStale)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A zone is not ready when its pixels are stale, or, when asked, when it is
        /// still waiting for its first image.
        /// </summary>
        private static bool zoneIsNotReady(MediaZone zone, bool includeWaitingForFirstImage)
        {
            // Without the flag only stale pixels count as not ready.
            if (!includeWaitingForFirstImage)
                return zone.PixelsStale;
            return zone.WaitingForFirstImage || zone.PixelsStale;
        }

        /// <summary>
        /// True when one of the zones sampled in the given refresh mode is not ready.
        /// </summary>
        private bool sampledDeckIsNotReady(ERefreshMappedStripMode mode, bool includeWaitingForFirstImage)
        {
            // Only the zones the refresh mode would sample are checked.
            switch (mode)
            {
                case ERefreshMappedStripMode.onlyZone1IsActive: return zoneIsNotReady(m_mediaZone1, includeWaitingForFirstImage);
                case ERefreshMappedStripMode.onlyZone2IsActive: return zoneIsNotReady(m_mediaZone2, includeWaitingForFirstImage);
                case ERefreshMappedStripMode.bothZonesAreActive: return zoneIsNotReady(m_mediaZone1, includeWaitingForFirstImage) || zoneIsNotReady(m_mediaZone2, includeWaitingForFirstImage);
                // With no zone active nothing is sampled, so nothing can be stale.
                default: return false; // noZonesAreActive — nothing sampled this frame.
            }
        }

        private void compositeExtraLayers()
        {
            // Layers are not composited while the audio mix is enabled.
            if (IsAudioMixEnabled) return;
            // A fully blacked-out layer stack draws nothing.
            if (m_layerBlackoutFade <= 0)
                return;

            // Take the layer list once, so a concurrent change of the list can't affect
            // this pass.
            var layers = m_extraLayers;
            // The count is taken from the snapshot too, so it matches the list iterated below.
            int layerCount = layers.Count;

            bool anySolo = false;
            for (int i = 0; i < layerCount; i++)
                if (layers[i].IsSolo) { anySolo = true; break; }

            foreach (var strip in m_mappedStrips)
            {
                // Makes sure each strip has per-layer storage for every layer before any index is
                // used.
                strip.ensureExtraLayers(layerCount);

                for (int i = 0; i < layerCount; i++)
                {
                    var layer = layers[i];
                    // Disabled and fully transparent layers are skipped, and so are non-soloed
                    // layers while any layer is soloed.
                    if (!layer.IsEnabled || layer.Opacity <= 0) continue;
                    if (anySolo && !layer.IsSolo) continue;

                    var zone = layer.Zone;
                    // A layer without media adds nothing, so the pixels below show unchanged.
                    if (zone.Media == null) continue; // no media: leave the base showing through

                    refreshLayerPositions(strip, i, zone);
                    // The layer's pixels for this strip go into the scratch buffer, leaving the
                    // strip pixels intact for blending.
                    zone.getPixelsAt(strip.ExtraLayerBitmapPositions[i], strip.LayerScratch);

                    // Layer opacity, faded with the blackout.
                    var f = (float)Constants.restrainValue(layer.Opacity, 0, 1) * m_layerBlackoutFade;
                    var mode = layer.BlendMode;

                    var pixels = strip.Pixels;
                    var scratch = strip.LayerScratch;
                    IntPoint[] docPoints = strip.Points;

                    // A layer with a region only covers the LEDs inside it.
                    bool hasRegion = layer.HasRegion;
                    // Regions are stored as stage fractions; example: width 100, RegionX 0.25 and
                    // RegionW 0.5 give left 25 and right 75.
                    double left = layer.RegionX * m_width;
                    double top = layer.RegionY * m_height;
                    double right = left + layer.RegionW * m_width;
                    double bottom = top + layer.RegionH * m_height;

                    for (int j = 0; j < pixels.Length; j++)
                    {
                        if (hasRegion)
                        {
                            var p = docPoints[j];
                            // 65535 marks an LED that isn't on the stage; the bounds are
                            // half-open, so an LED at x 75 in the example above is outside.
                            if (p.X == 65535 || p.X < left || p.X >= right || p.Y < top || p.Y >= bottom)
                                continue;
                        }
                        ref var a = ref pixels[j];
                        ref var b = ref scratch[j];

                        // a = a*(1−f) + blend(a,b)*f
                        Constants.RGB blended = applyLayerBlend(mode, a, b);
                        blended.mult(f);
                        // Per the formula above; example in normal mode: base 200, layer 100, f
                        // 0.4 give 200×0.6 + 100×0.4 = 160.
                        a.blend(1 - f, blended);
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes a strip's transformed points and bitmap positions for a layer, only
        /// when the layer zone's transform changed.
        /// </summary>
        private bool refreshLayerPositions(MappedString strip, int i, MediaZone zone)
        {
            // Each strip keeps one transform counter per layer, so positions are recomputed only
            // when that layer's zone transform changed.
            if (zone.TransformUpdateCount == strip.ExtraLayerTransformUpdateCount[i]) return false;
            strip.ExtraLayerTransformUpdateCount[i] = zone.TransformUpdateCount;
            // Writes both the transformed points and the bitmap positions for this strip and
            // layer.
            zone.updateTransformedStageBitmapPosAndPointsForMedia(
                strip.Points, strip.ExtraLayerTransformedPoints[i], strip.ExtraLayerBitmapPositions[i]);
            m_positionsVersion++;
            return true;
        }

        // Blends the layer pixel b over the base pixel a with the given mode.
        internal static Constants.RGB applyLayerBlend(StageMerger.EMergeMode mode, Constants.RGB a, Constants.RGB b)
        {
            // Starts from a copy of the base pixel; the blend operations modify that copy, not the
            // caller's pixel.
            Constants.RGB blended = a;
            switch (mode)
            {
                case StageMerger.EMergeMode.add: blended.add(b); break;
                case StageMerger.EMergeMode.subtract: blended.substract(b); break;
                case StageMerger.EMergeMode.multiply: blended.mult(b); break;
                case StageMerger.EMergeMode.screen: blended.screen(b); break;
                case StageMerger.EMergeMode.overlay: blended.overlay(b); break;
                case StageMerger.EMergeMode.darken: blended.min(b); break;
                case StageMerger.EMergeMode.lighten: blended.max(b); break;
                case StageMerger.EMergeMode.difference: blended.difference(b); break;
                // Overwrite and any other mode not listed let the layer pixel replace the base.
                default: blended = b; break; // normal
            }
            return blended;
        }

        public void evaluateMerge(StageMerger stageMerger)
        {
            // The default path merges immediately, not deferred.
            evaluateMerge(stageMerger, collectAfterEvaluate: false);
        }

        /// <summary>
        /// True when something is registered for <see cref="AfterEvaluate"/>.
        /// </summary>
        internal bool HasAfterEvaluateHandlers => AfterEvaluate != null;

        internal void evaluateMerge(StageMerger stageMerger, bool collectAfterEvaluate)
        {
            // Read once, so the whole merge uses one mode.
            var mergeMode = m_mergeMode;
            // Testing output is merged at full opacity whatever the stage opacity.
            float opacity = IsInTestingMode ? 1 : (float)Opacity;

            // Pass the stage's target color temperature to every mapped strip before the merge.
            float targetCCT = (float)TargetCCT;
            // Every strip carries the stage's target color temperature; 0 is passed as is.
            for (int i = 0; i < m_mappedStrips.Count; i++)
                m_mappedStrips[i].TargetCCT = targetCCT;

            // The deferred and immediate merge differ only in the merger call; AfterEvaluate fires
            // right after in both cases.
            if (collectAfterEvaluate)
            {
                stageMerger.mergeDeferred(m_mappedStrips, mergeMode, opacity);
            }
            else
            {
                stageMerger.merge(m_mappedStrips, mergeMode, opacity);
            }

            // Handlers get the live mapped strip list, after the merge.
            AfterEvaluate?.Invoke(m_mappedStrips);
        }

        #region Testing Mode

        /// <summary>
        /// Builds the testing color for this frame under m_testingLock: a fixed color for oneColor,
        /// otherwise an animation of the elapsed time, then scaled by TestingColorIntensity.
        /// </summary>
        private Constants.RGB computeTestingColor()
        {
            lock (m_testingLock)
            {
                Constants.RGB c = default(Constants.RGB);

                // Only oneColor leaves TestingColor as set.
                if (TestingColorMode == ETestingColorMode.oneColor)
                {
                    c.R = m_testingColor.R;
                    c.G = m_testingColor.G;
                    c.B = m_testingColor.B;
                }
                else
                {
                    // The stopwatch starts on first use, so an animation begins at t = 0.
                    if (!m_testingAnimationWatch.IsRunning)
                        m_testingAnimationWatch.Restart();
                    // Animate the color over time
                    double period = (TestingRectMode == ETestingRectMode.manual) ? 6000 : 12000; // ms
                    // t is the phase in [0,1); example: 9000 ms with the 6000 ms period gives 0.5.
                    double t = (TestingElapsedMs % period) / period;
                    if (TestingColorMode == ETestingColorMode.rainbow)
                    {
                        // Smooth animated rainbow gradient
                        Constants.HSL hsl = default(Constants.HSL);
                        hsl.Hue = (float)(t * 360);
                        hsl.Saturation = 1f;
                        // Luminance holds at 0.5 until t 0.8, rises to 1 at 0.9 and returns to 0.5
                        // at the end of the period.
                        if (t < 0.8)
                            hsl.Luminance = 0.5f;
                        else if (t < 0.9)
                            hsl.Luminance = (float)(0.5 + (t - 0.8) * 5);
                        else
                            hsl.Luminance = (float)(1 - (t - 0.9) * 5);
                        ColorHelpers.HSL2RGB(hsl, ref c);
                    }
                    else if (TestingColorMode == ETestingColorMode.grayGradient)
                    {
                        // Gray gradient from black to white and back
                        if (t < 0.5)
                        {
                            // Triangle from black to white and back; example: t 0.25 gives 128, t
                            // 0.5 gives 255, t 0.75 gives 128.
                            c.R = c.G = c.B = (byte)(t * 2 * 255 + 0.5);
                        }
                        else
                        {
                            c.R = c.G = c.B = (byte)((1 - t) * 2 * 255 + 0.5);
                        }
                    }
                    // The animated color is written back into TestingColor, so it is what oneColor
                    // shows and what save writes afterwards.
                    m_testingColor = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
                }
                // Intensity scales every mode; example: 0.5 halves each channel.
                c.mult((float)TestingColorIntensity);

                return c;
            }
        }

        /// <summary>
        /// When non-null, the testing animations use this elapsed time instead of the
        /// <see cref="Stopwatch"/>.
        /// </summary>
        internal long? TestingElapsedMsForTests { get; set; }

        /// <summary>
        /// The test override, when set, wins over the stopwatch.
        /// </summary>
        private long TestingElapsedMs => TestingElapsedMsForTests ?? m_testingAnimationWatch.ElapsedMilliseconds;

        /// <summary>
        /// Returns the testing rect, moving it in the sliding modes; the moved rect is stored back
        /// into TestingRect.
        /// </summary>
        private Rect computeTestingRect()
        {
            lock (m_testingLock)
            {
                if (TestingRectMode != ETestingRectMode.manual)
                {
                    // Animate the rect sweeping the whole stage area over time
                    double period = 3000.0; // ms
                    double t = (TestingElapsedMs % period) / period;
                    double x = 0, y = 0;
                    double w, h;
                    if (TestingRectMode == ETestingRectMode.slideX)
                    {
                        // In slideX the rect is as large as the stage, at least 1 wide, and starts
                        // fully off the left edge.
                        w = Math.Max(1, Width);
                        h = Height;
                        // Example: width 10 gives x = round(20t) − 10, so at t 0.25 x is −5 and
                        // the visible part after clipping is x 0 to 5.
                        x = Math.Round((Width + w) * t) - w;
                    }
                    else
                    {
                        h = Math.Max(1, Height);
                        w = Width;
                        // Vertical sweep with the same formula on the height.
                        y = Math.Round((Height + h) * t) - h;
                    }

                    Rect rect = new Rect(x, y, w, h);
                    // Clipping to the stage keeps the rect inside 0..Width and 0..Height.
                    rect.Intersect(new Rect(0, 0, Width, Height));
                    // Stored so TestingRect follows the sweep.
                    m_testingRect = rect;
                }

                return m_testingRect;
            }
        }

        private void refreshMappedStripsTestingMode(OutputManager output)
        {
            // Color and rect are computed once per frame and shared by every strip.
            var on = computeTestingColor();
            var tr = computeTestingRect();
            var provider = TestingColorProvider;

            foreach (var strip in m_mappedStrips)
            {
                // Multipliers from earlier media frames must not affect the testing output.
                strip.resetMultColor();
                // With TestingOnlySelectedStrips only selected fixtures light up; the others are
                // cleared to black below.
                if (!TestingOnlySelectedStrips || strip.Source.IsSelected) // Highlight selected strips
                {
                    var pixels = strip.Pixels;
                    // Testing color for every mapped LED, unless a provider gives the color per LED.
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        IntPoint point = strip.Points[i];
                        Constants.RGB led;
                        // A provider colors each mapped LED itself; unmapped LEDs get black.
                        if (provider != null)
                            led = point.X != 65535 ? provider(strip, i) : default(Constants.RGB);
                        else if (point.X >= tr.X && point.X < tr.Right && point.Y >= tr.Y && point.Y < tr.Bottom)
                            led = on;
                        else
                            led = new Constants.RGB { R = 0, G = 0, B = 0 };
                        // Highlight the first LED of the strip.
                        if (provider == null && TestingHighlightFirstLEDs && i == 0)
                            led.highlight();
                        pixels[i] = led;

                        // Highlight the LED at the probed DMX address.
                        var ov = TestingHighlightedLED;
                        // The probed DMX address is highlighted even when a provider sets the
                        // colors.
                        if (ov.HasValue
                            && strip.DMXUniverseType == ov.Value.universeType
                            && strip.DMXAddresses[i].Equals(ov.Value.address))
                        {
                            pixels[i].highlight();
                        }
                    }
                }
                else
                {
                    // Non-selected strips are sent black.
                    Array.Clear(strip.Pixels, 0, strip.Pixels.Length);
                }
            }

            // The buffers are marked dirty every frame so the testing output is sent even when
            // nothing changed.
            forceTestingDmxDirty(output);
        }

        /// <summary>
        /// Forces the universe buffers of every mapped strip dirty, so the testing
        /// output is always sent.
        /// </summary>
        internal void forceTestingDmxDirty(OutputManager output)
        {
            // For each strip, the LED writer is created if needed and every universe it uses is
            // marked dirty.
            foreach (var strip in m_mappedStrips)
            {
                output.LEDWriterFor(strip.LEDType, strip.BitDepth); // ensure the writer exists
                var ub = output.universeBuffersFor(strip.DMXUniverseType);
                // Each universe is forced dirty once per strip, not once per address.
                forceDMXBuffersToBeDirty(ub, strip.DMXAddresses);
            }
        }
        #endregion

        /// <summary>
        /// Which deck zones are sampled, depending on their opacities.
        /// </summary>
        private enum ERefreshMappedStripMode
        {
            onlyZone1IsActive,
            onlyZone2IsActive,
            bothZonesAreActive,
            noZonesAreActive,
        }

        /// <summary>
        /// Chooses which decks to sample using a threshold of 0.0001; example: 0.5 and 0 give only
        /// zone 1, while 0.00006 and 0.00006 give both, because only their sum passes the
        /// threshold.
        /// </summary>
        private static ERefreshMappedStripMode refreshModeFor(float a, float b)
        {
            if (a > 0.0001 && b < 0.0001)
                return ERefreshMappedStripMode.onlyZone1IsActive;
            if (a < 0.0001 && b > 0.0001)
                return ERefreshMappedStripMode.onlyZone2IsActive;

            // Two tiny values whose sum stays at or below 0.0001 count as no active zone.
            return a + b > 0.0001 ? ERefreshMappedStripMode.bothZonesAreActive : ERefreshMappedStripMode.noZonesAreActive;
        }

        /// <summary>
        /// Recomputes a strip's cached points and bitmap positions for one deck only when that
        /// deck's transform counter changed; returns whether it did.
        /// </summary>
        private bool refreshPositions(MappedString strip, MediaZone zone)
        {
            // Any zone other than zone 1 is handled as zone 2.
            if (zone == m_mediaZone1)
            {
                if (m_mediaZone1.TransformUpdateCount != strip.MediaZone1TransformUpdateCount)
                {
                    strip.MediaZone1TransformUpdateCount = m_mediaZone1.TransformUpdateCount;
                    m_mediaZone1.updateTransformedStageBitmapPosAndPointsForMedia(strip.Points, strip.MediaZone1TransformedPoints, strip.MediaZone1BitmapPositions);
                    m_positionsVersion++;
                    return true;
                }
            }
            else
            {
                if (m_mediaZone2.TransformUpdateCount != strip.MediaZone2TransformUpdateCount)
                {
                    strip.MediaZone2TransformUpdateCount = m_mediaZone2.TransformUpdateCount;
                    m_mediaZone2.updateTransformedStageBitmapPosAndPointsForMedia(strip.Points, strip.MediaZone2TransformedPoints, strip.MediaZone2BitmapPositions);
                    m_positionsVersion++;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The current opacity of this stage's zone 1 (deck A) or zone 2 (deck B).
        /// </summary>
        internal float deckOpacityOf(MediaZone zone)
        {
            // Returns the crossfader opacity recorded by evaluateMediaNeeded, without the stage
            // opacity.
            if (zone == m_mediaZone1) return (float)m_media1Opacity;
            if (zone == m_mediaZone2) return (float)m_media2Opacity;
            // Extra layer zones belong to the stage but are not decks, so they are rejected too.
            throw new ArgumentException("Stage.deckOpacityOf: zone does not belong to this stage", nameof(zone));
        }

        private void refreshMappedStripsFromMedia(float a, float b)
        {
            // The mode is chosen once for all strips.
            var mode = refreshModeFor(a, b);

            foreach (var s in m_mappedStrips)
            {
                // Both decks are refreshed every frame regardless of mode; the update counters
                // make this cheap when nothing moved.
                refreshPositions(s, m_mediaZone1);
                refreshPositions(s, m_mediaZone2);
                s.resetMultColor();

                // A positive blur samples around the transformed points instead of reading exact
                // bitmap positions.
                var blur = s.Source.ComputedBlur;
                switch (mode)
                {
                    case ERefreshMappedStripMode.onlyZone1IsActive:
                        if (blur > 0)
                            m_mediaZone1.getPixelsAtBlur(s.MediaZone1TransformedPoints, s.Pixels, blur);
                        else
                            m_mediaZone1.getPixelsAt(s.MediaZone1BitmapPositions, s.Pixels);

                        // With one deck active, its opacity goes into the color multipliers rather
                        // than into the pixels.
                        s.multiplyColorMult(a, a, a);
                        break;
                    case ERefreshMappedStripMode.onlyZone2IsActive:
                        if (blur > 0)
                            m_mediaZone2.getPixelsAtBlur(s.MediaZone2TransformedPoints, s.Pixels, blur);
                        else
                            m_mediaZone2.getPixelsAt(s.MediaZone2BitmapPositions, s.Pixels);

                        s.multiplyColorMult(b, b, b);
                        break;
                    case ERefreshMappedStripMode.bothZonesAreActive:
                        // With both decks active, zone 1 is written first and zone 2 is blended
                        // over it with the two opacities as weights, so no multiplier is applied.
                        if (blur > 0)
                        {
                            m_mediaZone1.getPixelsAtBlur(s.MediaZone1TransformedPoints,  s.Pixels, blur);
                            m_mediaZone2.getPixelsAtBlendBlur(s.MediaZone2TransformedPoints, s.Pixels, a, b, blur);
                        }
                        else
                        {
                            m_mediaZone1.getPixelsAt(s.MediaZone1BitmapPositions, s.Pixels);
                            m_mediaZone2.getPixelsAtBlend(s.MediaZone2BitmapPositions, s.Pixels, a, b);
                        }
                        break;
                    case ERefreshMappedStripMode.noZonesAreActive:
                        // Nothing active: the strip is cleared to black.
                        Array.Clear(s.Pixels, 0, s.Pixels.Length);
                        break;
                }
            }
        }

        /// <summary>
        /// The live list, replaced as a whole by updateMappedStrips.
        /// </summary>
        public List<MappedString> MappedStrips { get => m_mappedStrips; }

        /// <summary>
        /// Buffers are indexed by universe number, and each distinct universe is marked once.
        /// </summary>
        private void forceDMXBuffersToBeDirty(UniverseBuffer[] a, DMXAddress[] addresses)
        {
            foreach (var u in addresses.Select(d => d.Universe).Distinct())
                a[u].forceDirty();
        }

        /// <summary>
        /// Called at the end of evaluateMerge, after the strips have been merged
        /// </summary>
        public delegate void AfterEvaluateHandler(List<MappedString> strips);
        public event AfterEvaluateHandler AfterEvaluate;

        #region Testing Fields

        /// <summary>
        /// Guards the testing modes, rect and stopwatch shared by the setters and the per-frame
        /// computations.
        /// </summary>
        private object m_testingLock = new object();

        private ETestingRectMode m_testingRectMode = ETestingRectMode.manual;
        /// <summary>
        /// Switching to any animated mode restarts the stopwatch.
        /// </summary>
        public ETestingRectMode TestingRectMode
        {
            get => m_testingRectMode;
            set
            {
                lock (m_testingLock)
                {
                    m_testingRectMode = value;
                    // The sweep starts from its beginning after a mode change.
                    if (value != ETestingRectMode.manual) m_testingAnimationWatch.Restart();
                }
            }
        }

        private Rect m_testingRect = new Rect();
        /// <summary>
        /// Also written by computeTestingRect in the sliding modes; load rescales a saved rect to
        /// the stage size.
        /// </summary>
        public Rect TestingRect
        {
            get => m_testingRect;
            set
            {
                m_testingRect = value;
            }
        }

        /// <summary>
        /// LED to highlight in testing mode, identified by its DMX address and universe type.
        /// </summary>
        public struct HighlightedLED
        {
            public DMXAddress address;
            public StripFixture.EDMXUniverseType universeType;
        }
        /// <summary>
        /// When set, the matching LED is highlighted in the testing output.
        /// </summary>
        public HighlightedLED? TestingHighlightedLED { get; set; }

        /// <summary>
        /// Per-LED color source for the testing output: when set, it replaces the
        /// testing pattern for every mapped LED.
        /// </summary>
        public Func<MappedString, int, Constants.RGB> TestingColorProvider { get; set; }

        private ETestingColorMode m_testingColorMode = ETestingColorMode.oneColor;
        /// <summary>
        /// Switching to any mode other than oneColor restarts the animation.
        /// </summary>
        public ETestingColorMode TestingColorMode
        {
            get => m_testingColorMode;
            set
            {
                lock (m_testingLock)
                {
                    m_testingColorMode = value;
                    // The animation restarts from t = 0 when the mode changes.
                    if (value != ETestingColorMode.oneColor) m_testingAnimationWatch.Restart();
                }
            }
        }

        private Stopwatch m_testingAnimationWatch = new Stopwatch();
        private bool m_isInTestingMode;
        /// <summary>
        /// A plain flag read by every per-frame step; setting it raises no event.
        /// </summary>
        public bool IsInTestingMode { get => m_isInTestingMode; set => m_isInTestingMode = value; }

        public event EventHandler<bool> SendOutputViaNDIChanged;
        /// <summary>
        /// Raises SendOutputViaNDIChanged only on a real change.
        /// </summary>
        public bool SendOutputViaNDI
        {
            get => m_sendOutputViaNDI;
            set
            {
                if (m_sendOutputViaNDI == value)
                    return;

                m_sendOutputViaNDI = value;
                SendOutputViaNDIChanged?.Invoke(this, m_sendOutputViaNDI);
            }
        }
        private bool m_sendOutputViaNDI;

        /// <summary>
        /// Gray until set or until an animated mode writes its last color here.
        /// </summary>
        private System.Drawing.Color m_testingColor = System.Drawing.Color.Gray;
        public System.Drawing.Color TestingColor
        {
            get => m_testingColor;
            set
            {
                m_testingColor = value;
            }
        }

        /// <summary>
        /// Scales every testing color; example: 0.5 halves each channel.
        /// </summary>
        public double TestingColorIntensity { get; set; }

        public bool TestingOnlySelectedStrips { get; set; }

        public bool TestingHighlightFirstLEDs { get; set; }

        #endregion

        #region Fixture Mapping

        /// <summary>
        /// Top-level fixtures; composites are exploded into their inner fixtures only when mapping.
        /// </summary>
        protected List<StripFixture> m_fixtures = new List<StripFixture>();
        /// <summary>
        /// Mapped LEDs counted at the last remap.
        /// </summary>
        protected int m_nbLeds;
        protected int m_nbUnmappedLeds;
        /// <summary>
        /// Swapped for a new list on every remap; iterating code keeps a consistent list.
        /// </summary>
        protected List<MappedString> m_mappedStrips = new List<MappedString>();
        /// <summary>
        /// Bottom-to-top stacking order; replaced as a whole by clearLayers.
        /// </summary>
        private List<EffectLayer> m_extraLayers = new List<EffectLayer>();
        /// <summary>
        /// Set after a frame with nothing visible; gives one extra active frame when the stage
        /// turns dark.
        /// </summary>
        private bool m_wasInactive;

        // True when any extra layer is active and visible.
        private bool m_hasActiveExtraLayers = false;

        // Set by blackoutMedia; while set, the layer fade follows the deck zones.
        private volatile bool m_layersBlackedOut;

        /// <summary>
        /// The layer fade factor, 0 to 1, used when compositing.
        /// </summary>
        internal float LayerBlackoutFade => m_layerBlackoutFade;
        /// <summary>
        /// volatile because it is written by the blackout calls and by evaluateMediaNeeded and read
        /// during compositing.
        /// </summary>
        private volatile float m_layerBlackoutFade = 1f;
        /// <summary>
        /// Deck A and deck B, driven by the media crossfader.
        /// </summary>
        private MediaZone m_mediaZone1, m_mediaZone2;

        // Strip update tracking and locking
        private long m_updateVersion = 0;
        /// <summary>
        /// Starts at -1, unequal to the update version, so the first evaluation always maps the
        /// strips.
        /// </summary>
        private long m_evaluateVersion = -1;

        /// <summary>
        /// Guards the fixture list, remapping and audio mix enable changes.
        /// </summary>
        private object m_fixturesLock = new object();
        private MediaManager m_mediaManager;

        /// <summary>
        /// Number of mapped LEDs, 0 while the mapping is out of date.
        /// </summary>
        public int NbLeds
        {
            // 0 while the versions differ, meaning a remap is pending and the count is out of
            // date.
            get
            {
                if (m_updateVersion == m_evaluateVersion)
                    return m_nbLeds;
                return 0;
            }
        }

        public int NbUnmappedLeds { get => m_nbUnmappedLeds; }

        /// <summary>
        /// Any registered fixture's change bumps the stage version atomically.
        /// </summary>
        private void fixture_UpdateVersionChanged(StripFixture fixture)
        {
            Interlocked.Increment(ref m_updateVersion);
        }

        /// <summary>
        /// Raised only when a remap actually added, replaced or removed a strip.
        /// </summary>
        public event EventHandler MappedStripsUpdated;

        /// <summary>
        /// Called under FixturesLock. Builds the new strip list on a copy: remaps new or changed
        /// fixtures, drops strips whose fixture is gone, keeps the universe fixture counts
        /// balanced, and swaps the list in at the end.
        /// </summary>
        private void updateMappedStrips(OutputManager output)
        {
            var mapper = new StripMapper();
            // Working on a copy keeps m_mappedStrips intact for findMappedStripFor and other
            // readers until the swap.
            var mappedStrips = new List<MappedString>(m_mappedStrips);
            int totalLeds = 0;
            bool changed = false;
            // Composites are flattened so each inner fixture maps to its own strip.
            var explodedFixtures = enumerateAndExplodeComposites(m_fixtures).ToList();

            // Map new and modified fixtures
            foreach (var fixture in explodedFixtures)
            {
                totalLeds += fixture.Geometry.NbLeds;
                var existing = findMappedStripFor(fixture);
                // A fixture is remapped only when it has no strip yet or its update version
                // differs from the one its strip was built from.
                if (existing == null || existing.UpdateVersion != fixture.UpdateVersion)
                {
                    // The mapper is given the largest LED index on each axis.
                    var mapped = mapper.map(fixture, m_width - 1, m_height - 1);
                    if (existing != null)
                    {
                        // Only blank the channels when the addressing changed
                        bool addressingChanged = !(existing.DMXAddresses.First().Equals(mapped.DMXAddresses.First())
                            && existing.DMXAddresses.Last().Equals(mapped.DMXAddresses.Last())
                            && existing.DMXAddresses.Length == mapped.DMXAddresses.Length
                            && mapped.LEDType == existing.LEDType
                            && mapped.DMXUniverseType == existing.DMXUniverseType);
                        // Channels are zeroed only when the first or last address, address count,
                        // LED type or universe type changed; otherwise the old strip's values stay
                        // until the new one writes over them.
                        unregisterFromUniverses(existing, output, addressingChanged);
                        mappedStrips.Remove(existing);
                    }
                    // Registering after unregistering keeps each universe's fixture count
                    // balanced.
                    registerFromUniverses(mapped, output);
                    mappedStrips.Add(mapped);
                    changed = true;
                }
            }

            // Remove the strips whose fixture is gone
            foreach (var strip in mappedStrips.FindAll(s => !explodedFixtures.Contains(s.Source)))
            {
                // Strips of removed fixtures release their universes and zero the channels, so
                // those LEDs go dark.
                unregisterFromUniverses(strip, output, true);
                mappedStrips.Remove(strip);
                changed = true;
            }

            // LEDs at 65535 are off the stage; example: 100 LEDs with 10 off the stage give 90
            // mapped and 10 unmapped.
            m_nbLeds = mappedStrips.Sum(s => s.Points.Count(p => p.X != 65535));
            m_nbUnmappedLeds = totalLeds - m_nbLeds;
            // The new list is published only after it is complete.
            m_mappedStrips = mappedStrips;

            // No event when every fixture was still up to date.
            if (changed)
                MappedStripsUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Enumerates the fixtures, replacing every composite by its inner fixtures (recursively)
        /// </summary>
        public static IEnumerable<StripFixture> enumerateAndExplodeComposites(IEnumerable<StripFixture> fixtures)
        {
            // Lazy and depth-first: nested composites are flattened in list order.
            foreach (var fixture in fixtures)
            {
                if (fixture.IsComposite)
                {
                    foreach (var inner in enumerateAndExplodeComposites(fixture.InnerFixtures))
                        yield return inner;
                }
                else
                {
                    yield return fixture;
                }
            }
        }

        /// <summary>
        /// Returns the strip whose source is this fixture, or null when it has none yet.
        /// </summary>
        protected MappedString findMappedStripFor(StripFixture fixture)
        {
            return m_mappedStrips.FirstOrDefault(s => s.Source == fixture);
        }

        /// <summary>
        /// Each distinct universe of the strip loses one fixture count; with clearChannels all its
        /// channels are zeroed too.
        /// </summary>
        private void unregisterFromUniverses(MappedString strip, OutputManager output, bool clearChannels)
        {
            var buffers = output.universeBuffersFor(strip.DMXUniverseType);
            foreach (var u in strip.DMXAddresses.Select(d => d.Universe).Distinct())
            {
                // Distinct above ensures one decrement per universe even when a strip uses many
                // addresses in it.
                buffers[u].decrementFixtures();
                if (clearChannels)
                    buffers[u].setAllChannelsToZero();
            }
        }

        private void registerFromUniverses(MappedString strip, OutputManager output)
        {
            var buffers = output.universeBuffersFor(strip.DMXUniverseType);
            // One increment per distinct universe, mirroring unregisterFromUniverses.
            foreach (var u in strip.DMXAddresses.Select(d => d.Universe).Distinct())
                buffers[u].incrementFixtures();
        }

        #endregion

        #region Mixing Effects

        /// <summary>
        /// The media crossfader drives the deck opacities; the other three fade color filter,
        /// opacity and speed with the same duration and position transform.
        /// </summary>
        private MediaCrossfader m_mediaCrossfader;
        private ColorCrossfader m_colorCrossfader;
        private NumericCrossfader m_opacityCrossfader;
        private NumericCrossfader m_speedCrossfader;

        /// <summary>
        /// The choices for MixEffect, in the order built by initMixEffects; load finds an entry by
        /// its ToString text.
        /// </summary>
        private List<MediaCrossfader.TransitionEffect> m_mixEffects = new List<MediaCrossfader.TransitionEffect>();
        private MediaCrossfader.TransitionEffect m_crossfadeMixEffect;

        /// <summary>
        /// Builds the fixed list of transition effects, called once from the constructor. The list
        /// order is the order in which the effects are offered.
        /// </summary>
        private void initMixEffects()
        {
            m_mixEffects.Add(new MediaCrossfader.NoEffect());
            // The plain cross fade is kept in m_crossfadeMixEffect as the default effect and for
            // setCrossfadeMixEffect.
            m_mixEffects.Add(m_crossfadeMixEffect = new MediaCrossfader.CrossfadeEffect { FadeMode = MediaCrossfader.CrossfadeEffect.EFadeMode.cross });
            m_mixEffects.Add(new MediaCrossfader.CrossfadeEffect { FadeMode = MediaCrossfader.CrossfadeEffect.EFadeMode.black });
            m_mixEffects.Add(new MediaCrossfader.CrossfadeEffect { FadeMode = MediaCrossfader.CrossfadeEffect.EFadeMode.white });
            
            #region Slide
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.right, Fade = false, Rotate = false, StaticReveal = false });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.left,  Fade = false, Rotate = false, StaticReveal = false });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.up,    Fade = false, Rotate = false, StaticReveal = false });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.down,  Fade = false, Rotate = false, StaticReveal = false });
            
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.right, Fade = true, Rotate = false, StaticReveal = false });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.left,  Fade = true, Rotate = false, StaticReveal = false });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.up,    Fade = true, Rotate = false, StaticReveal = false });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.down,  Fade = true, Rotate = false, StaticReveal = false });
            
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.right, Fade = false, Rotate = true, StaticReveal = false });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.left,  Fade = false, Rotate = true, StaticReveal = false });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.up,    Fade = false, Rotate = true, StaticReveal = false });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.down,  Fade = false, Rotate = true, StaticReveal = false });
            
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.right, Fade = false, Rotate = false, StaticReveal = true });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.left,  Fade = false, Rotate = false, StaticReveal = true });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.up,    Fade = false, Rotate = false, StaticReveal = true });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.down,  Fade = false, Rotate = false, StaticReveal = true });
            
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.right, Fade = false, Rotate = true, StaticReveal = true });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.left,  Fade = false, Rotate = true, StaticReveal = true });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.up,    Fade = false, Rotate = true, StaticReveal = true });
            m_mixEffects.Add(new MediaCrossfader.SlideEffect { Direction = MediaCrossfader.SlideEffect.EDirection.down,  Fade = false, Rotate = true, StaticReveal = true });
            #endregion Slide

            #region Rotate
            m_mixEffects.Add(new MediaCrossfader.RotateEffect { Direction = MediaCrossfader.RotateEffect.EDirection.CW });
            m_mixEffects.Add(new MediaCrossfader.RotateEffect { Direction = MediaCrossfader.RotateEffect.EDirection.CCW });

            m_mixEffects.Add(new MediaCrossfader.RotateShortEffect { Direction = MediaCrossfader.RotateShortEffect.EDirection.CW });
            m_mixEffects.Add(new MediaCrossfader.RotateShortEffect { Direction = MediaCrossfader.RotateShortEffect.EDirection.CCW });            
            #endregion Rotate
            
            #region Flip
            m_mixEffects.Add(new MediaCrossfader.FlipEffect { Direction = MediaCrossfader.FlipEffect.EDirection.horizontal, Rotate = false });
            m_mixEffects.Add(new MediaCrossfader.FlipEffect { Direction = MediaCrossfader.FlipEffect.EDirection.vertical,   Rotate = false });
            m_mixEffects.Add(new MediaCrossfader.FlipEffect { Direction = MediaCrossfader.FlipEffect.EDirection.horizontal, Rotate = true });
            m_mixEffects.Add(new MediaCrossfader.FlipEffect { Direction = MediaCrossfader.FlipEffect.EDirection.vertical,   Rotate = true });
            #endregion Flip
            
            #region ZoomIn
            m_mixEffects.Add(new MediaCrossfader.ZoomInEffect { Rotate = false });
            m_mixEffects.Add(new MediaCrossfader.ZoomInEffect { Rotate = true });

            m_mixEffects.Add(new MediaCrossfader.ZoomInFadeEffect { Rotate = false });
            m_mixEffects.Add(new MediaCrossfader.ZoomInFadeEffect { Rotate = true });

            m_mixEffects.Add(new MediaCrossfader.ZoomInFadeShortEffect { Rotate = false });
            m_mixEffects.Add(new MediaCrossfader.ZoomInFadeShortEffect { Rotate = true });
            #endregion ZoomIn
            
            #region ZoomOut
            m_mixEffects.Add(new MediaCrossfader.ZoomOutEffect { Rotate = false, Fade = false });
            m_mixEffects.Add(new MediaCrossfader.ZoomOutEffect { Rotate = true,  Fade = false });
            m_mixEffects.Add(new MediaCrossfader.ZoomOutEffect { Rotate = false, Fade = true });
            m_mixEffects.Add(new MediaCrossfader.ZoomOutEffect { Rotate = true,  Fade = true });
            
            m_mixEffects.Add(new MediaCrossfader.ZoomOutFadeShortEffect { Rotate = false });
            m_mixEffects.Add(new MediaCrossfader.ZoomOutFadeShortEffect { Rotate = true });
            #endregion ZoomOut
        }

        #endregion
    }
}
