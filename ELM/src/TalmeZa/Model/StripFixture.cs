/*
 * Models one LED strip fixture: its geometry plus the DMX patch settings that decide which
 * universe and channel each LED is written to. The patch settings are LED type, protocol, start
 * universe and address, and break point. Every change to a patch setting runs updateDMXAddresses.
 * That method asks DMXPatcher for the address list, refreshes the start and last values, bumps
 * UpdateVersion and raises DMXChanged. Geometry point changes arrive through
 * m_geometry_PointsOnPathChanged; a change in LED count triggers a re-patch. save and load
 * round-trip everything through XML, and clone uses that round trip. A lock keeps the address
 * array and the point array consistent as a pair for readers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;

namespace TalmeZa.Model
{
    public class StripFixture
    {
		/// <summary>
		/// Channel layout of each LED; passed to DMXPatcher, so changing it moves every following
		/// address.
		/// </summary>
		public enum ELEDType
		{
			RGB,
			RBG,
			BGR,
			BRG,
			GRB,
			GBR,
			RGBW,
			GRBW,
			RGBA,
			RGBWA,
			RGBAW,
			White,
			RGB16,
			RGBW16,
			RGBA16,
			White16
		}

        public delegate void GroupChangedHandler(StripFixture fixture);
        public delegate void LEDTypeChangedHandler(StripFixture fixture);
		public delegate void DMXChangedHandler(StripFixture fixture);

		public enum EDMXUniverseType
		{
			ArtNet,
			sACN,
			KiNet
		}

		// Selection
		private bool m_isSelected;

		// Model
        private StripGeometry m_geometry;
        /// <summary>
        /// Both group names raise the same GroupChanged event.
        /// </summary>
        private string m_group = "";
        private string m_group2 = "";

		// Output
		private ELEDType m_ledType;
		/// <summary>
		/// The start universe and address are inputs to the patch, but updateDMXAddresses
		/// overwrites them with the first computed address.
		/// </summary>
		private int m_dmxStartUniverse;
		private int m_dmxStartAddress;
        /// <summary>
        /// The last universe and address are written only as out parameters of computeAddresses.
        /// </summary>
        private int m_dmxLastUniverse;
        private int m_dmxLastAddress;
		private EDMXUniverseType m_dmxUniverseType;
		private int m_dmxBreakUniverseAfter;
        private bool m_isDmxAddressesDirty;

		// Output layout (computed)
		private DMXAddress[] m_dmxAddresses;
        /// <summary>
        /// Cached from the geometry; its length is compared on each geometry change to detect a
        /// change in LED count.
        /// </summary>
        private Point[] m_pointsOnPath = new Point[0];
		/// <summary>
		/// Incremented on every re-patch and every point change, so consumers can compare versions
		/// to detect updates.
		/// </summary>
		private UInt32 m_updateVersion = 0;

        public delegate void UpdateVersionChangedHandler(StripFixture fixture);

        /// <summary>
        /// Held by load, by the point-change handler and by getDMXAddressesAndPoints, so a reader
        /// never gets addresses from one state and points from another.
        /// </summary>
        private object m_loadingLock = new object();

		/// <summary>
		/// Used by createFromNode and clone, where load fills in the real values afterwards. For a
		/// StripFixtureComposite, the Geometry override still returns null here, so
		/// updateDMXAddresses returns early.
		/// </summary>
		protected StripFixture()
        {
            m_geometry = new StripGeometry(0, new List<Point>(), StripGeometry.EStripType.curve);
            m_geometry.PointsOnPathChanged += m_geometry_PointsOnPathChanged;
			m_pointsOnPath = m_geometry.PointsOnPath;
			updateDMXAddresses();
		}
        public StripFixture(DMXPatcher.Config dmxConfig, EDMXUniverseType universeType, List<Point> controlPoints, 
                             StripGeometry.EStripType stripType)
        {
            m_dmxUniverseType = universeType;
        	m_dmxStartAddress = dmxConfig.startAddress;
			m_dmxStartUniverse = dmxConfig.startUniverse;
			m_ledType = dmxConfig.ledType;
			m_dmxBreakUniverseAfter = dmxConfig.breakUniverseAfter;

			m_geometry = new StripGeometry(dmxConfig.nbLeds, controlPoints, stripType);
			m_geometry.PointsOnPathChanged += m_geometry_PointsOnPathChanged;
			m_pointsOnPath = m_geometry.PointsOnPath;
			updateDMXAddresses();
        }

		/// <summary>
		/// Writes the same attribute names that load reads back, with the geometry in a child
		/// element.
		/// </summary>
		public virtual void save(XmlNode node, bool saveControlPoints = true)
		{
			XmlHelpers.setAttribute(node, "group", m_group);
			XmlHelpers.setAttribute(node, "group2", m_group2);

			XmlHelpers.setAttribute(node, "ledType", m_ledType.ToString());
			XmlHelpers.setAttribute(node, "dmxProtocol", m_dmxUniverseType.ToString());
            XmlHelpers.setAttribute(node, "startUniverse", m_dmxStartUniverse);
            XmlHelpers.setAttribute(node, "startAddress", m_dmxStartAddress);
			XmlHelpers.setAttribute(node, "breakUniverseAfter", m_dmxBreakUniverseAfter);

			var geoNode = XmlHelpers.createChild(node, "geometry");
			m_geometry.save(geoNode, saveControlPoints);
		}

		public static StripFixture create(XmlNode node, double scaleX, double scaleY)
		{
			var strip = createFromNode(node);
			strip.load(node, scaleX, scaleY);
			return strip;
		}

		public static StripFixture create(XmlNode node, double scaleX, double scaleY, double offsetX, double offsetY)
		{
			var strip = createFromNode(node);
			strip.load(node, scaleX, scaleY, offsetX, offsetY);
			return strip;
		}

		/// <summary>
		/// The isComposite attribute, which is false when absent, decides which class is
		/// instantiated before load runs.
		/// </summary>
		private static StripFixture createFromNode(XmlNode node)
		{
			StripFixture strip;
			if (XmlHelpers.getOptionalAttributeAsBool(node, "isComposite", false))
			{
				strip = new StripFixtureComposite();
			}
			else
			{
				strip = new StripFixture();
			}
			return strip;
		}

		public virtual void load(XmlNode node, double scaleX, double scaleY)
		{
			load(node, scaleX, scaleY, 0, 0);
		}

        public virtual void load(XmlNode node, double scaleX, double scaleY, double offsetX, double offsetY)
        {
            lock (m_loadingLock)
            {
                m_isDmxAddressesDirty = true;
                m_group = XmlHelpers.getMandatoryAttributeAsString(node, "group");
                m_group2 = XmlHelpers.getOptionalAttributeAsString(node, "group2", "");;
                // Enum.Parse with ignoreCase accepts any casing of a member name and throws for a
                // name that is not a member.
                m_ledType = (ELEDType) Enum.Parse(typeof (ELEDType), XmlHelpers.getMandatoryAttributeAsString(node, "ledType"), true);
                m_dmxUniverseType = (EDMXUniverseType) Enum.Parse(typeof (EDMXUniverseType), XmlHelpers.getMandatoryAttributeAsString(node, "dmxProtocol"), true);
                m_dmxStartUniverse = XmlHelpers.getMandatoryAttributeAsInt(node, "startUniverse");
                m_dmxStartAddress = XmlHelpers.getMandatoryAttributeAsInt(node, "startAddress");
                m_dmxBreakUniverseAfter = XmlHelpers.getMandatoryAttributeAsInt(node, "breakUniverseAfter");

                // Loading the geometry can change the point count; any point-change callback
                // taking the same lock on this thread can re-enter, because Monitor locks are
                // reentrant.
                m_geometry.load(XmlHelpers.getMandatoryChild(node, "geometry"), scaleX, scaleY, offsetX, offsetY);

                // Unlike the property setters, load raises both events even when the values are
                // unchanged.
                if (GroupChanged != null) GroupChanged(this);
                if (LEDTypeChanged != null) LEDTypeChanged(this);
                if (m_isDmxAddressesDirty)
                {
                    updateDMXAddresses();
                }
            }
        }

		/// <summary>
		/// Copies by saving to a temporary XML node and loading it with the new scale and offset,
		/// so the copy always comes back as a plain StripFixture.
		/// </summary>
		public virtual StripFixture clone(double scaleX, double scaleY, double offsetX, double offsetY)
		{
			var doc = new XmlDocument();
			var node = XmlHelpers.createChild(doc, "root");
			save(node, true);

			var newStrip = new StripFixture();
			newStrip.load(node, scaleX, scaleY, offsetX, offsetY);
			return newStrip;
		}

		public virtual string Group
		{
			get { return m_group; }
			set
			{
				// Returning on an equal value keeps GroupChanged from firing when nothing changed.
				if (m_group == value) return;
				m_group = value;
				if (GroupChanged != null) GroupChanged(this);
			}
		}

        public virtual string Group2
        {
            get { return m_group2; }
            set
            {
                if (m_group2 == value) return;
                m_group2 = value;
                if (GroupChanged != null) GroupChanged(this);
            }
        }

        public virtual event GroupChangedHandler GroupChanged;

		public virtual ELEDType LEDType
		{
            get { return m_ledType; }
			set
			{
                if (m_ledType == value) return;
                m_ledType = value;
                if (LEDTypeChanged != null) LEDTypeChanged(this);

				// LED Type will change the addresses on DMX
				updateDMXAddresses();
			}
		}

        public virtual event LEDTypeChangedHandler LEDTypeChanged;

		/// <summary>
		/// Both arrays are returned by reference under the lock, as a consistent pair.
		/// </summary>
		public virtual void getDMXAddressesAndPoints(out DMXAddress[] addresses, out Point[] points)
        {
			lock (m_loadingLock)
			{
				addresses = m_dmxAddresses;
				points = m_pointsOnPath;
			}
        }

		public virtual EDMXUniverseType DMXUniverseType
		{
			get { return m_dmxUniverseType; }
			set
			{
				if (m_dmxUniverseType == value) return;
				m_dmxUniverseType = value;

				updateDMXAddresses();
			}
		}

		public virtual int DMXStartUniverse
        {
			get { return m_dmxStartUniverse; }
            set
            {
				if (m_dmxStartUniverse == value) return;
				m_dmxStartUniverse = value;
				
                updateDMXAddresses();
            }
        }

		public virtual int DMXStartAddress
		{
			get { return m_dmxStartAddress; }
			set
			{
				if (m_dmxStartAddress == value) return;
				m_dmxStartAddress = value;
				
				updateDMXAddresses();
			}
		}

        public virtual int DMXLastUniverse
        {
            get { return m_dmxLastUniverse; }
        }

        public virtual int DMXLastAddress
        {
            get { return m_dmxLastAddress; }
        }

		public virtual int DMXBreakUniverseAfter
		{
			get { return m_dmxBreakUniverseAfter; }
			set
			{
				if (m_dmxBreakUniverseAfter == value) return;
				m_dmxBreakUniverseAfter = value;

				updateDMXAddresses();
			}
		}

		public virtual event DMXChangedHandler DMXChanged;

		public bool IsSelected
		{
			get { return m_isSelected; }
			set { m_isSelected = value; }
		}

		public virtual bool IsComposite
		{
			get
			{
				return false;
			}
		}

		public virtual StripGeometry Geometry
        {
			get { return m_geometry; }
        }

        public virtual UInt32 UpdateVersion
        {
            get { return m_updateVersion; }
        }

        public virtual event UpdateVersionChangedHandler UpdateVersionChanged;

        /// <summary>
        /// A changed LED count needs a re-patch, which bumps the version and raises
        /// UpdateVersionChanged on its own. Together with the bump below, one change then moves the
        /// version from 5 to 7. Same-length changes only bump it once.
        /// </summary>
        private void m_geometry_PointsOnPathChanged(StripGeometry strip) 
        {
			if (m_pointsOnPath.Length != m_geometry.PointsOnPath.Length)
			{
				lock(m_loadingLock)
				{
					m_pointsOnPath = m_geometry.PointsOnPath;
					updateDMXAddresses(); // will update m_updateVersion too
				}
			}
			else
			{
				m_pointsOnPath = m_geometry.PointsOnPath;
			}
            m_updateVersion++;
            if (UpdateVersionChanged != null) UpdateVersionChanged(this);
        }

		private void updateDMXAddresses()
		{
			// Guards the base-constructor call made for a composite, whose Geometry is not built
			// yet.
			if (Geometry == null)
				return;

			var config = new DMXPatcher.Config 
						 { 
						 	startUniverse = DMXStartUniverse, 
							startAddress = DMXStartAddress,
							nbLeds = Geometry.NbLeds,
							ledType = LEDType,
							breakUniverseAfter = DMXBreakUniverseAfter
						 };

			var patcher = new DMXPatcher();
			m_dmxAddresses = patcher.computeAddresses(config, out m_dmxLastUniverse, out m_dmxLastAddress);
			// An empty address list leaves the start values as configured.
			if (m_dmxAddresses.Length > 0)
			{
				m_dmxStartAddress = m_dmxAddresses.First().Address;
				m_dmxStartUniverse = m_dmxAddresses.First().Universe;
			}

		    m_isDmxAddressesDirty = false;

            m_updateVersion++;
			if (DMXChanged != null) DMXChanged(this);
            UpdateVersionChanged?.Invoke(this);
		}
    }
}
