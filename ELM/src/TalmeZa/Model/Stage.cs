/*
 * Drives one lighting stage. Two media zones are blended by a MediaCrossfader, and the result is
 * sampled at the LED positions of strip fixtures that are mapped onto DMX universe buffers. Each
 * frame, evaluateMediaNeeded runs first: it picks scheduler or manual control, advances the
 * crossfader, evaluates both zones and caches their opacities. evaluateOutput then uses those
 * cached opacities to rebuild the mapped strips when needed, fill their pixels from the media or
 * from a test pattern, apply the colour filter and hand each strip to a StageMerger. Adding,
 * deleting or editing a fixture bumps m_updateVersion, and the next evaluateOutput rebuilds the
 * strip mapping when that counter differs from m_evaluateVersion. save and load round-trip the
 * stage through XML, and resize is built on that round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows;
using System.Xml;
using TalmeZa.Model.Media;
using TalmeZa.Model.Scheduler;
using TalmeZa.Model.Output;
using System.Diagnostics;
using ColorHelpers = TalmeZa.Model.Output.ColorHelpers;

namespace TalmeZa.Model
{
	public class Stage
	{
		#region Private Members

		/// <summary>
		/// Starts true and is rewritten on every evaluateOutput pass, depending on whether that
		/// pass produced output.
		/// </summary>
		private bool       m_isActive  = true;
		private bool       m_isRemotelyControlled;
		private bool       m_isSchedulerControlled;
		/// <summary>
		/// Zone opacities from the last evaluateMediaNeeded; the "final" ones are multiplied by
		/// m_overallOpacity, and both are zeroed when a zone fails to evaluate.
		/// </summary>
		private double     m_media1Opacity;
		private double     m_finalMedia1Opacity;
		private double     m_media2Opacity;
		private double     m_finalMedia2Opacity;
		/// <summary>
		/// Guards the testing modes, the testing rectangle and the animation stopwatch, which are
		/// shared between the property setters and computeTestingColor/computeTestingRect.
		/// </summary>
		private object     m_testingLock = new object();
		private ETestingRectMode m_testingRectMode;
		private ETestingColorMode m_testingColorMode;
		private bool	   m_isInTestingMode = false;
		private bool	   m_testingOnlySelectedStrips;
		private Rect	   m_testingRect;
		/// <summary>
		/// Time base for the animated test patterns; it is restarted whenever an animated rect or
		/// colour mode is selected.
		/// </summary>
		private Stopwatch  m_testingAnimationWatch = new Stopwatch();
		private System.Drawing.Color m_testingColor = System.Drawing.Color.Red;
		/// <summary>
		/// The cross-mode CrossfadeEffect created in initMixEffects; the constructor installs it as
		/// the default effect, and setCrossfadeMixEffect restores it.
		/// </summary>
		private MediaCrossfader.TransitionEffect m_crossfadeMixEffect;
		private List<MediaCrossfader.TransitionEffect> m_mixEffects = new List<MediaCrossfader.TransitionEffect>();

		private string m_id;
		private string     m_name = "Stage";
		private string     m_backgroundPath = "";
		private int        m_width = 1920;
		private int        m_height = 1080;
		/// <summary>
		/// -1 means no default media; any other value is a slot id passed to MediaManager.getSlot.
		/// </summary>
		private int        m_defaultMediaId = -1;
		/// <summary>
		/// True after an output pass in which both final opacities were zero outside testing mode;
		/// it lets exactly one extra pass run after the media fades out, and is cleared when strips
		/// are rebuilt.
		/// </summary>
		private bool       m_wasInactive;

		private double     m_overallOpacity = 1;
		private Color      m_colorFilter = Colors.White;

		private int                         m_nbLeds;
		private int                         m_nbUnmappedLeds;
		private MediaZone                  m_mediaZone1;
		private MediaZone                  m_mediaZone2;
		/// <summary>
		/// Compared against m_updateVersion; because that counter starts at 1 and this one at 0,
		/// the first evaluateOutput always builds the mapped strips.
		/// </summary>
		private long                       m_evaluateVersion;
		private MediaManager               m_mediaManager;
		private MediaCrossfader            m_mediaCrossfader;
		private StagePlaylists             m_playlists;
		private List<StripFixture>         m_fixtures = new List<StripFixture>();
		private List<MappedString>         m_mappedStrips = new List<MappedString>();
		private StageMerger.EMergeMode     m_mergeMode;
		private long                       m_updateVersion = 1;
		/// <summary>
		/// Held while m_fixtures is modified and while mapped strips are rebuilt from it.
		/// </summary>
		private object                     m_fixturesLock = new object();
		private ColorCrossfader			   m_colorCrossfader = new ColorCrossfader();

		public delegate void NameChangedHandler(Stage stage);
		public delegate void CrossfadeMsChangedHandler(Stage stage);
		public delegate void MixEffectChangedHandler(Stage stage);
		public delegate void SpeedChangedHandler(Stage stage);
		public delegate void OpacityChangedHandler(Stage stage);
		public delegate void ColorFilterChangedHandler(Stage stage);
		public delegate void IsActiveChangedHandler(Stage stage);
		public delegate void IsRemotelyControlledChangedHandler(Stage stage);
		public delegate void IsSchedulerControlledChangedHandler(Stage stage);
		public delegate void FixtureAddedHandler(StripFixture fixture);
		public delegate void FixtureDeletedHandler(StripFixture fixture);
		public delegate void OnDisposingHandler(Stage stage);
		public delegate void AfterEvaluateHandler(List<MappedString> strips);

		/// <summary>
		/// Chooses how computeTestingColor colours the test rectangle: a fixed colour or a
		/// time-based sweep.
		/// </summary>
		public enum ETestingColorMode
		{
			oneColor = 0,
			rainbow = 1,
			grayGradient = 2
		}

		/// <summary>
		/// Chooses whether computeTestingRect uses the stored rectangle or a band that slides
		/// across the stage.
		/// </summary>
		public enum ETestingRectMode
		{
			manual = 0,
			slideX = 1,
			slideY = 2
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Both zones start fully transparent. initMixEffects must run before the crossfader's
		/// Effect is assigned, because it is what creates m_crossfadeMixEffect.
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
			m_playlists = new StagePlaylists(this);
			m_testingRect = new Rect(0,0,width,height);
			m_id = Guid.NewGuid().ToString();
			initMixEffects();
			m_mediaCrossfader.Effect = m_crossfadeMixEffect;
		}

		public string ID
		{
			get { return m_id; }
			private set { m_id = value; }
		}

		/// <summary>
		/// Releases the universe registrations (zeroing their channels), deletes every fixture so
		/// that FixtureDeleted fires for each one, raises OnDisposing, and then disposes the
		/// playlists and both zones.
		/// </summary>
		public void Dispose(OutputManager output)
		{
			// remove strips from universes
			foreach (var strip in m_mappedStrips)
			{
				unregisterFromUniverses(strip, output, true);
			}

			// dispose fixtures
			foreach (var f in new List<StripFixture>(Fixtures))
			{
				deleteFixture(f);
			}
            if (OnDisposing != null)
            {
                OnDisposing(this);
            }
			m_playlists.Dispose();
			m_mappedStrips = new List<MappedString>();
			m_mediaZone1.Dispose();
			m_mediaZone2.Dispose();
		}

		public event OnDisposingHandler OnDisposing;
	
		/// <summary>
		/// The live section records the current playback state: filter colour with alpha forced to
		/// 255, intensity, crossfade settings and the media id in each zone. Fixtures and the
		/// schedule follow as child nodes.
		/// </summary>
		public void save(XmlNode node, string baseDir = "")
		{
			XmlHelpers.setAttribute(node, "name", m_name);
			XmlHelpers.setAttribute(node, "id", m_id);
			XmlHelpers.setAttribute(node, "width", m_width);
			XmlHelpers.setAttribute(node, "height", m_height);
			XmlHelpers.setAttribute(node, "media", m_defaultMediaId);
			XmlHelpers.setAttribute(node, "merge", m_mergeMode.ToString());
			var nodeLive = XmlHelpers.createChild(node, "live");
			XmlHelpers.setChildValue(nodeLive, "color", System.Drawing.Color.FromArgb(255, m_colorFilter.R, m_colorFilter.G, m_colorFilter.B));
			XmlHelpers.setAttribute(nodeLive, "intensity", m_overallOpacity);
			XmlHelpers.setAttribute(nodeLive, "crossfadeMs", CrossfadeMs);
			XmlHelpers.setAttribute(nodeLive, "fadePosition", FadePosition);
			XmlHelpers.setAttribute(nodeLive, "mixEffect", MixEffect.ToString());
			XmlHelpers.setAttribute(nodeLive, "mixEffectPositionTransform", MixEffectPositionTransform.ToString());
			XmlHelpers.setAttribute(nodeLive, "speed", Speed);
			saveZone(m_mediaZone1, XmlHelpers.createChild(nodeLive, "zone1"));
			saveZone(m_mediaZone2, XmlHelpers.createChild(nodeLive, "zone2"));

			try
			{
				// When baseDir is given, the background path is stored relative to it via
				// Uri.MakeRelativeUri and unescaped. Any exception here skips writing the
				// attribute, and load then reads it as empty.
				var backgroundPath = m_backgroundPath;

				if (baseDir != "" && backgroundPath != string.Empty)
				{
					var imageUri = new Uri(m_backgroundPath);
					backgroundPath = Uri.UnescapeDataString(new Uri(baseDir).MakeRelativeUri(imageUri).ToString());
				}

				XmlHelpers.setAttribute(node, "backgroundPath", backgroundPath);
			}
			catch
			{}

			var nodeFixtures = XmlHelpers.createChild(node, "fixtures");
			foreach (StripFixture f in m_fixtures)
			{
				f.save(XmlHelpers.createChild(nodeFixtures, "fixture"), true);
			}
			m_playlists.save(XmlHelpers.createChild(node, "schedule"));
		}

		/// <summary>
		/// Wraps any failure in an exception carrying the stage name. The name itself is read
		/// outside the try block, so a missing name surfaces unwrapped.
		/// </summary>
		public static Stage load(XmlNode node, int newWidth, int newHeight, MediaManager mediaManager, bool newId, string baseDir = "")
		{
			var name = XmlHelpers.getMandatoryAttributeAsString(node, "name");

			try
			{
				return loadInternal(name, node, newWidth, newHeight, mediaManager, newId, baseDir);
			}
			catch (Exception ex)
			{
				throw new Exception("Error loading stage " + name, ex);
			}
		}

		private static Stage loadInternal(string name, XmlNode node, int newWidth, int newHeight, MediaManager mediaManager, bool newId, string baseDir = "")
		{
			var id = XmlHelpers.getOptionalAttributeAsString(node, "id", Guid.NewGuid().ToString());
			var width = XmlHelpers.getMandatoryAttributeAsInt(node, "width");
			var height = XmlHelpers.getMandatoryAttributeAsInt(node, "height");
			var media = XmlHelpers.getMandatoryAttributeAsInt(node, "media");
			var mergeMode = StageMerger.EMergeMode.overwrite;
			// On a parse failure, Enum.TryParse sets mergeMode to the enum's default value.
			Enum.TryParse<StageMerger.EMergeMode>(XmlHelpers.getOptionalAttributeAsString(node, "merge", ""), true, out mergeMode);
			var backgroundPath = XmlHelpers.getOptionalAttributeAsString(node, "backgroundPath", string.Empty);

			try
			{
				if (backgroundPath != string.Empty && baseDir != "")
				{
					// A relative stored path is resolved against baseDir; if resolution throws,
					// the raw string is kept.
					var uri = new Uri(new Uri(baseDir), backgroundPath);
					backgroundPath = uri.LocalPath;
				}
			}
			catch
			{}
		
			// Passing -1 as newWidth keeps the saved dimensions; newHeight is then ignored.
			if (newWidth == -1)
			{
				newWidth = width;
				newHeight = height;
			}

			if (newId)
			{
				id = Guid.NewGuid().ToString();
			}
		
			// Scales pixel index ranges rather than sizes: for example, 1920 wide resized to 960
			// gives 959/1919 ≈ 0.4997. The smaller of the two axis factors is applied to both
			// axes, which preserves the fixtures' aspect ratio.
			var scaleX = (double)(newWidth - 1) / (double)(width - 1);
			var scaleY = (double)(newHeight - 1) / (double)(height - 1);
			var scale = Math.Min(scaleX, scaleY);
			var stage = new Stage(newWidth, newHeight);

			stage.Name = name;
			stage.BackgroundPath = backgroundPath;
			stage.ID = id;
			stage.MergeMode = mergeMode;
			foreach (XmlNode n in XmlHelpers.getMandatoryChild(node, "fixtures"))
			{
				if (n.Name == "fixture")
				{
					var f = StripFixture.create(n, scale, scale);
					stage.addFixture(f);
				}
			}

			// Assigned to the field instead of the DefaultMediaId property, because that property
			// would call getSlot before a MediaManager exists. The MediaManager setter two lines
			// below starts this media instead.
			stage.m_defaultMediaId = media;
			stage.m_playlists.load(XmlHelpers.getMandatoryChild(node, "schedule"), mediaManager);
			stage.MediaManager = mediaManager;

			// The live section is optional, so older files load with the constructor defaults.
			// loadZone needs m_mediaManager, which is why this block comes after MediaManager is
			// assigned.
			var nodeLive = XmlHelpers.getOptionalChild(node, "live");

			if (nodeLive != null)
			{
				var color = XmlHelpers.getOptionalChildAsColor(nodeLive, "color", System.Drawing.Color.White);

				stage.ColorFilter = System.Windows.Media.Color.FromRgb(color.R, color.G, color.B);
				stage.Opacity = XmlHelpers.getMandatoryAttributeAsDouble(nodeLive, "intensity");
				stage.CrossfadeMs = XmlHelpers.getMandatoryAttributeAsInt(nodeLive, "crossfadeMs");
				stage.Speed = XmlHelpers.getMandatoryAttributeAsDouble(nodeLive, "speed");
				var mixEffect = XmlHelpers.getOptionalAttributeAsString(nodeLive, "mixEffect", stage.MixEffect.ToString());
				// Effects are matched by their ToString text. With no match, FirstOrDefault yields
				// null, which the MixEffect setter ignores, so the default crossfade stays.
				stage.MixEffect = stage.MixEffects.FirstOrDefault(e => e.ToString() == mixEffect);
				var positionTransform = stage.MixEffectPositionTransform;
				Enum.TryParse<PositionTransformer.ETransform>(XmlHelpers.getOptionalAttributeAsString(nodeLive, "mixEffectPositionTransform", positionTransform.ToString()), true, out positionTransform);
				stage.MixEffectPositionTransform = positionTransform;
				stage.loadZone(stage.MediaZone1, XmlHelpers.getMandatoryChild(nodeLive, "zone1"));
				stage.loadZone(stage.MediaZone2, XmlHelpers.getMandatoryChild(nodeLive, "zone2"));
				// Applied last, once both zones hold their media.
				stage.setFadePositionManually(XmlHelpers.getMandatoryAttributeAsDouble(nodeLive, "fadePosition"));
			}

			return stage;
		}

		private void saveZone(MediaZone zone, XmlNode node)
		{
			XmlHelpers.setAttribute(node, "media", zone.MediaId);
		}

		private void loadZone(MediaZone zone, XmlNode node)
		{
			// -1 leaves the zone with no media assigned.
			var media = XmlHelpers.getMandatoryAttributeAsInt(node, "media");
			
			if (media != -1)
			{			
				zone.Media = m_mediaManager.getSlot(media);
			}
		}

		/// <summary>
		/// Produces a new Stage (with a new id) by saving to an in-memory XML node and loading at
		/// the new size. The original stage is left untouched, and no baseDir is passed, so the
		/// background path is copied as is.
		/// </summary>
		public static Stage resize(Stage stage, int width, int height)
		{
			var node = XmlHelpers.createChild(new XmlDocument(), "root");

			stage.save(node);

			var result = Stage.load(node, width, height, stage.MediaManager, true);

			return result;
		}

		public MediaManager MediaManager
		{
			get { return m_mediaManager; }
			// Assigning a manager also starts the default media when one is set.
			set 
			{ 
				m_mediaManager = value;
				if (m_defaultMediaId != -1)
				{
					playMedia(m_mediaManager.getSlot(m_defaultMediaId));
				}
			}		
		}

		public void playMedia(MediaSlot media)
		{
			m_mediaCrossfader.play(media);
		}

		/// <summary>
		/// When the stage was active, the colour change is faded by m_colorCrossfader and applied
		/// later by evaluateOutput; otherwise the filter jumps straight to the new colour.
		/// </summary>
		public void playMedia(MediaSlot media, Color color)
		{
			bool wasActive = IsActive;

			m_mediaCrossfader.play(media);
			if (wasActive)
			{
				m_colorCrossfader.crossfade(ColorFilter, color);
			}
			else
			{
				ColorFilter = color;
			}
		}

		public List<MediaCrossfader.TransitionEffect> MixEffects
		{
			get { return m_mixEffects; }
		}

		public event MixEffectChangedHandler MixEffectChanged;

		/// <summary>
		/// Null and unchanged values are ignored, so MixEffectChanged only fires on a real change.
		/// </summary>
		public MediaCrossfader.TransitionEffect MixEffect
		{
			get { return m_mediaCrossfader.Effect; }
			set
			{
				if (MixEffect == value || value == null)
				{
					return;
				}

				m_mediaCrossfader.Effect = value;
				if (MixEffectChanged != null)
				{
					MixEffectChanged(this);
				}
			}
		}

		public void setCrossfadeMixEffect()
		{
			MixEffect = m_crossfadeMixEffect;
		}

		/// <summary>
		/// Keeps the media and colour crossfaders on the same position curve.
		/// </summary>
		public PositionTransformer.ETransform MixEffectPositionTransform
		{
			get { return m_mediaCrossfader.PositionTransform; }
			set
			{
				m_mediaCrossfader.PositionTransform = value;
				m_colorCrossfader.PositionTransform = value;
			}
		}

		public void crossfade(MediaZone zoneBeingActivated, MediaZone zoneBeingFaded)
		{
			m_mediaCrossfader.crossfade(zoneBeingActivated, zoneBeingFaded);
		}

		/// <summary>
		/// Reported on one axis where 0 means zone1 and 1 means zone2. If the crossfader is
		/// activating zone1 at position 0.3, the getter returns 0.7. The setter always seeks with
		/// zone2 being activated over zone1.
		/// </summary>
		public double FadePosition
		{
			get
			{
				var position = m_mediaCrossfader.Position;

				if (m_mediaCrossfader.ZoneBeingActivated == m_mediaZone1)
				{
					position = 1 - position;
				}

				return position;
			}
			set
			{
				m_mediaCrossfader.seek(m_mediaZone2, m_mediaZone1, value);
			}
		}

		/// <summary>
		/// At exactly 0 or 1, the crossfader seeks to the end with the matching zone activated and
		/// ends the transition at once. For example, 0 fully shows zone1.
		/// </summary>
		public void setFadePositionManually(double position)
		{
			if (position == 0.0)
			{
				m_mediaCrossfader.seek(m_mediaZone1, m_mediaZone2, 1.0);
				m_mediaCrossfader.forceEnd();
			}
			else if (position == 1.0)
			{
				m_mediaCrossfader.seek(m_mediaZone2, m_mediaZone1, 1.0);
				m_mediaCrossfader.forceEnd();
			}
			else
			{	// slow way, involves potentially a lot of evaluation to reach the position
				FadePosition = position;
			}
		}

		/// <summary>
		/// Kept equal on the media and colour crossfaders so that colour fades take as long as
		/// media fades.
		/// </summary>
		public int CrossfadeMs
		{
			get { return m_mediaCrossfader.CrossfadeMs; }
			set
			{
				if (m_mediaCrossfader.CrossfadeMs == value)
				{
					return;
				}
				m_mediaCrossfader.CrossfadeMs = value;
				m_colorCrossfader.CrossfadeMs = value;
				if (CrossfadeMsChanged != null)
				{
					CrossfadeMsChanged(this);
				}
			}		
		}

		public event CrossfadeMsChangedHandler CrossfadeMsChanged;

		/// <summary>
		/// Unlike most setters here, no change event is raised.
		/// </summary>
		public StageMerger.EMergeMode MergeMode
		{
			get { return m_mergeMode; }
			set
			{
				if (m_mergeMode == value)
				{
					return;
				}
				m_mergeMode = value;
			}		
		}

		public string Name
		{
			get { return m_name; }
			set
			{
				if (m_name == value)
				{
					return;
				}
				m_name = value;
				if (NameChanged != null)
				{
					NameChanged(this);
				}
			}
		}

		public event NameChangedHandler NameChanged;

		public string BackgroundPath
		{
			get { return m_backgroundPath; }
			set { m_backgroundPath = value; }
		}

		public int Width
		{
			get { return m_width; }
		}
	
		public int Height
		{
			get { return m_height; }
		}

		/// <summary>
		/// Requires MediaManager to be set before a non-negative id is assigned. -1 stops playback
		/// by playing null.
		/// </summary>
		public int DefaultMediaId
		{
			get { return m_defaultMediaId; }
			set 
			{ 
				m_defaultMediaId = value; 
				if (value != -1)
				{
					playMedia(m_mediaManager.getSlot(value));
				}
				else
				{
					playMedia(null);
				}
			}
		}

		/// <summary>
		/// The getter reads only zone1. The setter writes both zones and fires SpeedChanged if
		/// either zone differed.
		/// </summary>
		public double Speed
		{
			get { return m_mediaZone1.Speed; }
			set
			{
				if (m_mediaZone1.Speed == value && m_mediaZone2.Speed == value)
				{
					return;
				}
				m_mediaZone1.Speed = value;
				m_mediaZone2.Speed = value;
				if (SpeedChanged != null)
				{
					SpeedChanged(this);
				}
			}
		}

		/// <summary>
		/// Changes only one zone's speed. evaluateMediaNeeded copies zone1's speed back onto zone2
		/// whenever neither the scheduler nor remote control is driving the stage.
		/// </summary>
		public double SpeedMediaZone1
		{
			get { return m_mediaZone1.Speed; }
			set
			{
				if (m_mediaZone1.Speed == value)
				{
					return;
				}
				m_mediaZone1.Speed = value;
				if (SpeedChanged != null)
				{
					SpeedChanged(this);
				}
			}
		}

		public double SpeedMediaZone2
		{
			get { return m_mediaZone2.Speed; }
			set
			{
				if (m_mediaZone2.Speed == value)
				{
					return;
				}
				m_mediaZone2.Speed = value;
				if (SpeedChanged != null)
				{
					SpeedChanged(this);
				}
			}
		}

		public event SpeedChangedHandler SpeedChanged;

		public MediaZone MediaZone1
		{
			get { return m_mediaZone1; }
		}

		public MediaZone MediaZone2
		{
			get { return m_mediaZone2; }
		}

		public double Opacity
		{
			get { return m_overallOpacity; }
			set 
			{ 
				if (m_overallOpacity == value)
				{
					return;
				}
				m_overallOpacity = value;
				if (OpacityChanged != null)
				{
					OpacityChanged(this);
				}
			}
		}

		public event OpacityChangedHandler OpacityChanged;

		public Color ColorFilter
		{
			get { return m_colorFilter; }
			set
			{
				if (m_colorFilter == value)
				{
					return;
				}
				m_colorFilter = value;
				if (ColorFilterChanged != null)
				{
					ColorFilterChanged(this);
				}
			}
		}

		public event ColorFilterChangedHandler ColorFilterChanged;

		public bool IsActive
		{
			get { return m_isActive; }
			// Set only by evaluateOutput: true when a pass produced output, false when it was
			// skipped.
			private set
			{
				if (m_isActive == value)
				{
					return;
				}
				m_isActive = value;
				if (IsActiveChanged != null)
				{
					IsActiveChanged(this);
				}
			}
		}

		public event IsActiveChangedHandler IsActiveChanged;

		public bool IsRemotelyControlled
		{
			get { return m_isRemotelyControlled; }
			set
			{
				if (m_isRemotelyControlled == value)
				{
					return;
				}
				m_isRemotelyControlled = value;
				if (IsRemotelyControlledChanged != null)
				{
					IsRemotelyControlledChanged(this);
				}
			}
		}

		public event IsRemotelyControlledChangedHandler IsRemotelyControlledChanged;

		public bool IsSchedulerControlled
		{
			get { return m_isSchedulerControlled; }
			// Follows the result of m_playlists.evaluate on each evaluateMediaNeeded call.
			private set
			{
				if (m_isSchedulerControlled == value)
				{
					return;
				}
				m_isSchedulerControlled = value;
				if (IsSchedulerControlledChanged != null)
				{
					IsSchedulerControlledChanged(this);
				}
			}
		}

		public event IsSchedulerControlledChangedHandler IsSchedulerControlledChanged;

		/// <summary>
		/// Exposes the live list, not a copy.
		/// </summary>
		public IEnumerable<StripFixture> Fixtures
		{
			get { return m_fixtures; }
		}

		/// <summary>
		/// Subscribing to the fixture's UpdateVersionChanged means later edits to the fixture also
		/// trigger a strip rebuild. The event is raised after the lock is released.
		/// </summary>
		public void addFixture(StripFixture fixture)
		{
			lock (m_fixturesLock)
			{
				m_fixtures.Add(fixture);
				fixture.UpdateVersionChanged += new StripFixture.UpdateVersionChangedHandler(fixture_UpdateVersionChanged);
				Interlocked.Increment(ref m_updateVersion);
			}
			if (FixtureAdded != null)
			{
				FixtureAdded(fixture);
			}
		}

		/// <summary>
		/// Does nothing for a fixture that is not on the stage, so FixtureDeleted only fires for a
		/// real removal.
		/// </summary>
		public void deleteFixture(StripFixture fixture)
		{
			lock (m_fixturesLock)
			{
				if (!m_fixtures.Contains(fixture))
				{
					return;
				}
				m_fixtures.Remove(fixture);
				fixture.UpdateVersionChanged -= new StripFixture.UpdateVersionChangedHandler(fixture_UpdateVersionChanged);
				Interlocked.Increment(ref m_updateVersion);
			}
			if (FixtureDeleted != null)
			{
				FixtureDeleted(fixture);
			}
		}

		/// <summary>
		/// The composite is built from the list before its members are removed, so listeners see
		/// one FixtureDeleted per member and then one FixtureAdded.
		/// </summary>
		public StripFixtureComposite groupFixtures(List<StripFixture> fixtures)
		{
			var composite = new StripFixtureComposite(fixtures);
		
			foreach (var f in fixtures)
			{
				deleteFixture(f);
			}
			addFixture(composite);
			return composite;
		}

		/// <summary>
		/// The members are re-added before the composite is deleted, and returned in the
		/// composite's order.
		/// </summary>
		public List<StripFixture> ungroupFixtures(StripFixtureComposite composite)
		{
			var list = new List<StripFixture>();

			foreach (var f in composite.Fixtures)
			{
				addFixture(f);
				list.Add(f);
			}
			deleteFixture(composite);
			return list;
		}

		public StagePlaylists Scheduler
		{
			get { return m_playlists; }
		}

		public event FixtureAddedHandler FixtureAdded;
		public event FixtureDeletedHandler FixtureDeleted;

		/// <summary>
		/// The playlist is reselected for the new time only while a playlist is current.
		/// </summary>
		public void onDateTimeManuallyChanged(DateTime now)
		{
			if (m_playlists.CurPlaylist != null)
			{
				m_playlists.selectPlaylistThatShouldBePlaying(now);
			}
		}

		/// <summary>
		/// Remote control takes priority over the scheduler. When the scheduler is bypassed,
		/// playlists still get evaluateInactive. In testing mode, the media is not evaluated at
		/// all, and the cached opacities keep their previous values.
		/// </summary>
		public void evaluateMediaNeeded(bool isSchedulerActive, DateTime now, long timeMs, bool isDuringDaylight, List<MediaZone> zonesNeedingTransforms)
		{
			if (isSchedulerActive && !IsRemotelyControlled)
			{
				IsSchedulerControlled = m_playlists.evaluate(now, timeMs, isDuringDaylight);
			}
			else
			{
				IsSchedulerControlled = false;
				m_playlists.evaluateInactive();
			}
			// Under manual control, the scheduler-set transform is reset to linear.
			if (!IsSchedulerControlled && !IsRemotelyControlled)
			{
				MixEffectPositionTransform = PositionTransformer.ETransform.linear;

				if (SpeedMediaZone1 != SpeedMediaZone2)
				{	// reinstate equal speeds on both zones
					SpeedMediaZone2 = SpeedMediaZone1;
				}
			}
			if (!m_isInTestingMode)
			{
				m_mediaCrossfader.evaluate();
				var opacity1 = m_mediaZone1.Opacity;
				var opacity2 = m_mediaZone2.Opacity;
				// The final opacity decides whether a zone is worth evaluating. For example, an
				// overall opacity of 0.5 and a zone opacity of 0.8 give 0.4, while a final of 0
				// marks the zone deactivated.
				var finalOpacity1 = m_overallOpacity * m_mediaZone1.Opacity;
				var finalOpacity2 = m_overallOpacity * m_mediaZone2.Opacity;

				if (finalOpacity1 > 0)
				{
					// If evaluate returns false, the zone counts as invisible for this frame, and
					// both of its cached opacities become 0.
					if (m_mediaZone1.evaluate())
					{
						if (m_mediaZone1.EvaluateTransformNeeded)
						{
							// Zones are appended to the caller's list; nothing here applies the
							// transforms.
							zonesNeedingTransforms.Add(m_mediaZone1);
						}
					}
					else
					{
						opacity1 = 0;
						finalOpacity1 = 0;
					}
				}
				else
				{
					m_mediaZone1.evaluateAsDeactivated();
				}
				if (finalOpacity2 > 0)
				{
					if (m_mediaZone2.evaluate())
					{
						if (m_mediaZone2.EvaluateTransformNeeded)
						{
							zonesNeedingTransforms.Add(m_mediaZone2);
						}
					}
					else
					{
						opacity2 = 0;
						finalOpacity2 = 0;
					}
				}
				else
				{
					m_mediaZone2.evaluateAsDeactivated();
				}
				m_media1Opacity = opacity1;
				m_finalMedia1Opacity = finalOpacity1;
				m_media2Opacity = opacity2;
				m_finalMedia2Opacity = finalOpacity2;
			}
		}

		/// <summary>
		/// Rebuilds the strips when the fixture version has moved, then either excludes all strips
		/// while a visible zone waits for its first image, or renders and merges them. If nothing
		/// is visible, the stage is only marked inactive.
		/// </summary>
		public void evaluateOutput(StageMerger stageMerger, OutputManager output)
		{
			if (m_updateVersion != m_evaluateVersion)
			{
				lock (m_fixturesLock)
				{
					// The version is captured before the rebuild. fixture_UpdateVersionChanged
					// increments without taking this lock, so an edit during the rebuild leaves
					// the counters unequal and forces another rebuild next pass.
					var version = m_updateVersion;

					updateMappedStrips(output);
					m_wasInactive = false;
					m_evaluateVersion = version;
				}
			}
			// 0.0001 is the visibility threshold used throughout. Excluding the strips keeps them
			// out of the merge until the media has an image.
			if (((m_finalMedia1Opacity > 0.0001 && m_mediaZone1.WaitingForFirstImage)
			  || (m_finalMedia2Opacity > 0.0001 && m_mediaZone2.WaitingForFirstImage))
			 && !m_isInTestingMode)
			{	// media is computing first transition - let's wait before using this stage
				foreach (var strip in m_mappedStrips)
				{
					stageMerger.exclude(strip);
				}
				return;
			}
			if (m_colorCrossfader.IsFading)
			{
				// The colour fade advances only as output passes run.
				ColorFilter = m_colorCrossfader.evaluate();
			}
			// Output runs while any zone is visible or in testing mode. It also runs for one extra
			// pass after the media goes invisible (or after a strip rebuild), so the strips
			// receive a frame rendered at zero opacity.
			if (m_finalMedia1Opacity > 0.0 || m_finalMedia2Opacity > 0.0 || !m_wasInactive || m_isInTestingMode)
			{
				// Per-channel gain from the filter and intensity: a filter of (255,128,0) at
				// opacity 0.5 gives 0.5, about 0.251 and 0.
				var rScale = m_colorFilter.R / 255.0 * m_overallOpacity;
				var gScale = m_colorFilter.G / 255.0 * m_overallOpacity;
				var bScale = m_colorFilter.B / 255.0 * m_overallOpacity;
				// The multiply is skipped for a white filter at full intensity, and always in
				// testing mode, so that test colours are sent unchanged.
				var isFading = ((m_colorFilter != Colors.White) || (m_overallOpacity < 1)) && !m_isInTestingMode;
				var mode = m_mergeMode;

				if (m_isInTestingMode)
				{
					refreshMappedStripsTestingMode(output);
				}
				else
				{
					refreshMappedStripsFromMedia(m_media1Opacity, m_media2Opacity);
				}
				var mergeOpacity = m_isInTestingMode ? 1.0 : m_overallOpacity;
				foreach (var strip in m_mappedStrips)
				{
					if (isFading)
					{
						strip.multiplyColorMult(rScale, gScale, bScale);
					}
					stageMerger.merge(mode, mergeOpacity, strip);
				}
				if (AfterEvaluate != null)
				{
					AfterEvaluate(m_mappedStrips);
				}
				// Set only when both final opacities are zero outside testing; this makes the next
				// such pass take the IsActive = false branch.
				m_wasInactive = m_finalMedia1Opacity == 0.0 && m_finalMedia2Opacity == 0.0 && !m_isInTestingMode;
				IsActive = true;
			}
			else
			{
				IsActive = false;
			}
		}

		/// <summary>
		/// For an animated colour mode, the colour is derived from the stopwatch and also stored in
		/// m_testingColor, so the TestingColor getter reports the colour currently shown.
		/// </summary>
		private Constants.RGB computeTestingColor()
		{
			lock (m_testingLock)
			{
				var rgb = new Constants.RGB();

				if (m_testingColorMode == ETestingColorMode.oneColor)
				{
					rgb.R = m_testingColor.R;
					rgb.G = m_testingColor.G;
					rgb.B = m_testingColor.B;
				}
				else
				{
					// compute color based on time
					var cycle = m_testingRectMode == ETestingRectMode.manual ? 6000 : 12000;
					// pos is the phase in [0,1): the cycle is 6 s with a fixed rectangle and 12 s
					// while the rectangle slides.
					var pos = (double)((m_testingAnimationWatch.ElapsedMilliseconds % cycle) / (double)cycle);

					if (m_testingColorMode == ETestingColorMode.rainbow)
					{
						var hsl = new Constants.HSL();

						// The hue sweeps the full circle. Luminance stays at 0.5 up to pos 0.8,
						// climbs linearly to 1.0 (white) at 0.9, and returns to 0.5 at the end of
						// the cycle; for example, pos 0.85 gives 0.75.
						hsl.Hue = (float)(pos * 360.0);
						hsl.Saturation = 1.0f;
						if (pos < 0.8)
						{
							hsl.Luminance = 0.5f;
						}
						else if (pos < 0.9)
						{
							hsl.Luminance = (float)(0.5 + (pos - 0.8) * 5.0);
						}
						else
						{
							hsl.Luminance = (float)(1.0 - (pos - 0.9) * 5.0);
						}
						ColorHelpers.HSL2RGB(hsl, ref rgb);
					}
					else if (m_testingColorMode == ETestingColorMode.grayGradient)
					{
						byte val;

						// Triangle wave from black to full white and back: pos 0.25 gives 0.5 ×
						// 255 + 0.5, truncated to 128, and pos 0.5 gives 255.
						if (pos < 0.5)
						{
							rgb.B = rgb.G = rgb.R = val = (byte)((pos * 2.0) * 255.0 + 0.5);
						}
						else
						{
							rgb.B = rgb.G = rgb.R = val = (byte)(((1.0 - pos) * 2.0) * 255.0 + 0.5);
						}
					}
					m_testingColor = System.Drawing.Color.FromArgb(rgb.R, rgb.G, rgb.B);
				}
				return rgb;
			}
		}

		/// <summary>
		/// In manual mode, the stored rectangle is returned unchanged.
		/// </summary>
		private Rect computeTestingRect()
		{
			lock (m_testingLock)
			{
				if (m_testingRectMode != ETestingRectMode.manual)
				{	// compute rect based on time
					// A 3 s period for one pass of the band.
					var pos = (double)((m_testingAnimationWatch.ElapsedMilliseconds % 3000) / (double)3000);
					var x = 0.0;
					var y = 0.0;
					double width;
					double height;

					if (m_testingRectMode == ETestingRectMode.slideX)
					{
						width = Math.Max(1, Width);
						height = Height;
						// The band is as wide as the stage and travels from fully left to fully
						// right. With Width 1920 and pos 0.25, x = round(3840 × 0.25) − 1920 =
						// −960, which clips to the left half of the stage.
						x = Math.Round((Width + width) * pos) - width;
					}
					else
					{
						height = Math.Max(1, Height);
						width = Width;
						y = Math.Round((Height + height) * pos) - height;
					}
					m_testingRect = new Rect(x, y, width, height);
					// Clipped to the stage. When the band lies completely outside, Intersect
					// yields Rect.Empty and no point tests inside.
					m_testingRect.Intersect(new Rect(0, 0, Width, Height));
				}
				return m_testingRect;
			}
		}

		/// <summary>
		/// Overwrites every strip's pixels with the test pattern, and marks each universe the strip
		/// touches dirty on every testing frame.
		/// </summary>
		private void refreshMappedStripsTestingMode(OutputManager output)
		{
			var color = computeTestingColor();
			var rect = computeTestingRect();

			foreach (var strip in m_mappedStrips)
			{
				strip.resetMultColor();

				// With TestingOnlySelectedStrips on, unselected strips are blacked out instead of
				// showing the pattern.
				if (!m_testingOnlySelectedStrips || strip.Source.IsSelected)
				{
					for (int i = 0; i < strip.Pixels.Length; i++)
					{
						var c = new Constants.RGB();
						var t = strip.Points[i];

						// Half-open test: a point on Right or Bottom falls outside, so adjacent
						// rectangles never light the same LED twice.
						if (t.X >= rect.X && t.X < rect.Right && t.Y >= rect.Y && t.Y < rect.Bottom)
						{
							c = color;
						}
						else
						{
							c.R = 0;
							c.G = 0;
							c.B = 0;
						}
						strip.Pixels[i] = c;
					}
				}
				else
				{
					Array.Clear(strip.Pixels, 0, strip.Pixels.Length);
				}
				output.LEDWriterFor(strip.LEDType); // to ensure that led writer gets constructed
				var buffers = output.universeBuffersFor(strip.DMXUniverseType);
				forceDMXBuffersToBeDirty(buffers, strip.DMXAddresses);
			}
		}

		/// <summary>
		/// Chooses per strip how to combine the zones: sample the single visible zone and scale it
		/// through the colour multiplier, blend both zones by their opacities, or clear the pixels
		/// to black when neither is visible.
		/// </summary>
		private void refreshMappedStripsFromMedia(double opacity1, double opacity2)
		{
			foreach (var strip in m_mappedStrips)
			{
				strip.resetMultColor();
				if (opacity1 > 0.0001 && opacity2 < 0.0001)
				{
					m_mediaZone1.getPixelsAt(strip.Points, strip.Pixels);
					strip.multiplyColorMult(opacity1, opacity1, opacity1);
				}
				else if (opacity1 < 0.0001 && opacity2 > 0.0001)
				{
					m_mediaZone2.getPixelsAt(strip.Points, strip.Pixels);
					strip.multiplyColorMult(opacity2, opacity2, opacity2);
				}
				else if (opacity1 + opacity2 > 0.0001)
				{
					m_mediaZone1.getPixelsAt(strip.Points, strip.Pixels);
					// The blend pass reads zone1's samples already in Pixels and mixes zone2 into
					// them, so the order of these two calls matters.
					m_mediaZone2.getPixelsAtBlend(strip.Points, strip.Pixels, opacity1, opacity2);
				}
				else
				{
					Array.Clear(strip.Pixels, 0, strip.Pixels.Length);
				}
			}
		}

		public List<MappedString> MappedStrips
		{
			get { return m_mappedStrips; }
		}

		private void forceDMXBuffersToBeDirty(UniverseBuffer[] buffers, DMXAddress[] addresses)
		{
			// Distinct marks each universe once, even when a strip has many addresses in it. The
			// universe number is used directly as an index into buffers.
			var uniqueSet = addresses.Select((DMXAddress a) => { return a.Universe; }).Distinct();

			foreach (var index in uniqueSet)
			{
				buffers[index].forceDirty();
			}
		}

		public event AfterEvaluateHandler AfterEvaluate;

		/// <summary>
		/// Enables or disables testing mode that needs to be toggle on or off manually
		/// </summary>
		public bool IsInTestingMode
		{
			get { return m_isInTestingMode; }
			set { m_isInTestingMode = value; }
		}

		/// <summary>
		/// Testing rectangle display mode, either manual, or animated across X or Y direction
		/// </summary>
		public ETestingRectMode TestingRectMode
		{
			get { return m_testingRectMode; }
			set 
			{
				lock (m_testingLock)
				{
					m_testingRectMode = value;
					if (m_testingRectMode != ETestingRectMode.manual)
					{
						m_testingAnimationWatch.Restart();
					}
				}
			}
		}

		/// <summary>
		/// Coordinates of manually-defined testing rectangle
		/// </summary>
		public Rect TestingRect
		{
			get { return m_testingRect; }
			set
			{
				m_testingRect = value;
			}
		}

		/// <summary>
		/// testing Color display mode, either uniform color, or animated rainbow or gray sweep
		/// </summary>
		public ETestingColorMode TestingColorMode
		{
			get { return m_testingColorMode; }
			set 
			{ 
				lock (m_testingLock)
				{
					m_testingColorMode = value;
					if (m_testingColorMode != ETestingColorMode.oneColor)
					{
						m_testingAnimationWatch.Restart();
					}
				}
			}
		}

		/// <summary>
		/// Color of testing rectangle
		/// </summary>
		public System.Drawing.Color TestingColor
		{
			get { return m_testingColor; }
			set
			{
				m_testingColor = value;
			}
		}

		/// <summary>
		/// Whether to show testing rectangle only on selected strips or not
		/// </summary>
		public bool TestingOnlySelectedStrips
		{
			get { return m_testingOnlySelectedStrips; }
			set { m_testingOnlySelectedStrips = value; }
		}

		#endregion Public Methods
		#region Private Methods

		/// <summary>
		/// Returns 0 while the mapping is out of date with the fixtures, rather than a stale count.
		/// </summary>
		public int NbLeds
		{
			get { return m_updateVersion == m_evaluateVersion ? m_nbLeds : 0; }
		}

		public int NbUnmappedLeds
		{
			get { return m_nbUnmappedLeds; } 
		}

		/// <summary>
		/// Only bumps the version; the rebuild itself happens in the next evaluateOutput.
		/// </summary>
		private void fixture_UpdateVersionChanged(StripFixture fixture)
		{
			Interlocked.Increment(ref m_updateVersion);
		}

		/// <summary>
		/// Rebuilds only strips whose fixture changed, swaps the old registration for the new one,
		/// drops strips whose fixture is gone, and assigns the finished list to m_mappedStrips in a
		/// single step.
		/// </summary>
		private void updateMappedStrips(OutputManager output)
		{
			var stripMapper = new StripMapper();
			var oldList = new List<MappedString>(m_mappedStrips);
			var nbAvailableLeds = 0;

			foreach (var fixture in m_fixtures)
			{
				// Totals every fixture's LED count, including unchanged fixtures, for the unmapped
				// count below.
				nbAvailableLeds += fixture.Geometry.NbLeds;

				var mappedStrip = findMappedStripFor(fixture);

				// if mapped strip exists and hasn't been modified, it can be kept unchanged
				if (mappedStrip != null && mappedStrip.UpdateVersion == fixture.UpdateVersion)
				{
					continue;
				}

				// map xy coords to universe addresses
				var newMappedStrip = stripMapper.map(fixture, m_width - 1, m_height - 1);

				// is there a previously mapped strip?
				if (mappedStrip != null)
				{
					// setAllChannelsToZero is not needed if first and last dmx address haven't changed
					var setAllChannelsToZero = !(mappedStrip.DMXAddresses.First().Equals(newMappedStrip.DMXAddresses.First()) &&
												 mappedStrip.DMXAddresses.Last().Equals(newMappedStrip.DMXAddresses.Last()) &&
												 mappedStrip.DMXAddresses.Length == newMappedStrip.DMXAddresses.Length);
					unregisterFromUniverses(mappedStrip, output, setAllChannelsToZero);
					oldList.Remove(mappedStrip);
				}
				registerFromUniverses(newMappedStrip, output);
				oldList.Add(newMappedStrip);
			}

			// remove unused strips
			foreach (var subStrip in oldList.FindAll(s => { return !m_fixtures.Contains(s.Source); }))
			{
				unregisterFromUniverses(subStrip, output, true);
				oldList.Remove(subStrip);
			}

			// build final strip list
			m_nbLeds = oldList.Sum(s => s.Points.Sum(p => { return p.X == 0x0ffff ? 0 : 1; }));
			// For example, fixtures with 100 + 50 LEDs, of which 20 points have X equal to
			// 0x0ffff, give m_nbLeds 130 and m_nbUnmappedLeds 20.
			m_nbUnmappedLeds = nbAvailableLeds - m_nbLeds;
			m_mappedStrips = oldList;
		}

		private MappedString findMappedStripFor(StripFixture fixture)
		{
			return m_mappedStrips.FirstOrDefault(m => { return m.Source == fixture; });
		}

		/// <summary>
		/// Must mirror registerFromUniverses exactly: each distinct universe of the strip is
		/// decremented once, so the fixture counts stay balanced.
		/// </summary>
		private void unregisterFromUniverses(MappedString strip, OutputManager output, bool setAllChannelsToZero)
		{
			var addresses = strip.DMXAddresses;
			var buffers = output.universeBuffersFor(strip.DMXUniverseType);
			var set = addresses.Select((a) => { return a.Universe; }).Distinct();

			foreach (var universe in set)
			{
				buffers[universe].decrementFixtures();
				if (setAllChannelsToZero)
				{
					buffers[universe].setAllChannelsToZero();
				}
			}
		}

		/// <summary>
		/// One increment per distinct universe, matched by unregisterFromUniverses when the strip
		/// is replaced or removed.
		/// </summary>
		private void registerFromUniverses(MappedString strip, OutputManager output)
		{
			var addresses = strip.DMXAddresses;
			var buffers = output.universeBuffersFor(strip.DMXUniverseType);
			var set = addresses.Select((a) => { return a.Universe; }).Distinct();

			foreach (var universe in set)
			{
				buffers[universe].incrementFixtures();
			}
		}

		/// <summary>
		/// Fills the list exposed by MixEffects; the order here is the order callers see. Effects
		/// are looked up by ToString on load, so entries need distinct string forms to be restored
		/// correctly.
		/// </summary>
		private void initMixEffects()
		{
			m_mixEffects.Add(new MediaCrossfader.NoEffect());
			// The second entry is kept in m_crossfadeMixEffect as the stage's default and reset
			// effect.
			m_mixEffects.Add(m_crossfadeMixEffect = new MediaCrossfader.CrossfadeEffect()
			{
				FadeMode = MediaCrossfader.CrossfadeEffect.EFadeMode.cross
			});
			m_mixEffects.Add(new MediaCrossfader.CrossfadeEffect()
			{
				FadeMode = MediaCrossfader.CrossfadeEffect.EFadeMode.black
			});
			m_mixEffects.Add(new MediaCrossfader.CrossfadeEffect()
			{
				FadeMode = MediaCrossfader.CrossfadeEffect.EFadeMode.white
			});
			// The slide entries cover all four directions for each combination of fade, rotate and
			// static reveal used below.
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.right,
				Fade = false,
				Rotate = false,
				StaticReveal = false
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.left,
				Fade = false,
				Rotate = false,
				StaticReveal = false
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.up,
				Fade = false,
				Rotate = false,
				StaticReveal = false
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.down,
				Fade = false,
				Rotate = false,
				StaticReveal = false
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.right,
				Fade = true,
				Rotate = false,
				StaticReveal = false
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.left,
				Fade = true,
				Rotate = false,
				StaticReveal = false
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.up,
				Fade = true,
				Rotate = false,
				StaticReveal = false
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.down,
				Fade = true,
				Rotate = false,
				StaticReveal = false
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.right,
				Fade = false,
				Rotate = true,
				StaticReveal = false
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.left,
				Fade = false,
				Rotate = true,
				StaticReveal = false
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.up,
				Fade = false,
				Rotate = true,
				StaticReveal = false
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.down,
				Fade = false,
				Rotate = true,
				StaticReveal = false
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.right,
				Fade = false,
				Rotate = false,
				StaticReveal = true
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.left,
				Fade = false,
				Rotate = false,
				StaticReveal = true
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.up,
				Fade = false,
				Rotate = false,
				StaticReveal = true
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.down,
				Fade = false,
				Rotate = false,
				StaticReveal = true
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.right,
				Fade = false,
				Rotate = true,
				StaticReveal = true
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.left,
				Fade = false,
				Rotate = true,
				StaticReveal = true
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.up,
				Fade = false,
				Rotate = true,
				StaticReveal = true
			});
			m_mixEffects.Add(new MediaCrossfader.SlideEffect()
			{
				Direction = MediaCrossfader.SlideEffect.EDirection.down,
				Fade = false,
				Rotate = true,
				StaticReveal = true
			});
			// Rotate and short-rotate effects, each in both turning directions.
			m_mixEffects.Add(new MediaCrossfader.RotateEffect()
			{
				Direction = MediaCrossfader.RotateEffect.EDirection.CW
			});
			m_mixEffects.Add(new MediaCrossfader.RotateEffect()
			{
				Direction = MediaCrossfader.RotateEffect.EDirection.CCW
			});
			m_mixEffects.Add(new MediaCrossfader.RotateShortEffect()
			{
				Direction = MediaCrossfader.RotateShortEffect.EDirection.CW
			});
			m_mixEffects.Add(new MediaCrossfader.RotateShortEffect()
			{
				Direction = MediaCrossfader.RotateShortEffect.EDirection.CCW
			});

			// Flips on each axis, without and then with rotation.
			m_mixEffects.Add(new MediaCrossfader.FlipEffect()
			{
				Direction = MediaCrossfader.FlipEffect.EDirection.horizontal,
				Rotate = false
			});
			m_mixEffects.Add(new MediaCrossfader.FlipEffect()
			{
				Direction = MediaCrossfader.FlipEffect.EDirection.vertical,
				Rotate = false
			});
			m_mixEffects.Add(new MediaCrossfader.FlipEffect()
			{
				Direction = MediaCrossfader.FlipEffect.EDirection.horizontal,
				Rotate = true
			});
			m_mixEffects.Add(new MediaCrossfader.FlipEffect()
			{
				Direction = MediaCrossfader.FlipEffect.EDirection.vertical,
				Rotate = true
			});
			// Zoom-in variants, each listed without and then with rotation.
			m_mixEffects.Add(new MediaCrossfader.ZoomInEffect()
			{
				Rotate = false
			});
			m_mixEffects.Add(new MediaCrossfader.ZoomInEffect()
			{
				Rotate = true
			});
			m_mixEffects.Add(new MediaCrossfader.ZoomInFadeEffect()
			{
				Rotate = false
			});
			m_mixEffects.Add(new MediaCrossfader.ZoomInFadeEffect()
			{
				Rotate = true
			});
			m_mixEffects.Add(new MediaCrossfader.ZoomInFadeShortEffect()
			{
				Rotate = false
			});
			m_mixEffects.Add(new MediaCrossfader.ZoomInFadeShortEffect()
			{
				Rotate = true
			});
			// Zoom-out covers all four fade and rotate combinations, followed by the short fading
			// variant.
			m_mixEffects.Add(new MediaCrossfader.ZoomOutEffect()
			{
				Rotate = false,
				Fade = false
			});
			m_mixEffects.Add(new MediaCrossfader.ZoomOutEffect()
			{
				Rotate = true,
				Fade = false
			});
			m_mixEffects.Add(new MediaCrossfader.ZoomOutEffect()
			{
				Rotate = false,
				Fade = true
			});
			m_mixEffects.Add(new MediaCrossfader.ZoomOutEffect()
			{
				Rotate = true,
				Fade = true
			});
			m_mixEffects.Add(new MediaCrossfader.ZoomOutFadeShortEffect()
			{
				Rotate = false
			});
			m_mixEffects.Add(new MediaCrossfader.ZoomOutFadeShortEffect()
			{
				Rotate = true
			});
		}


		#endregion Private Methods
	}
}
