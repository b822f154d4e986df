/*
 * Groups two or more StripFixtures into one fixture that is moved, saved and patched as a unit. A
 * StripGeometryComposite is built from the children's geometries. Start universe and address
 * changes are pushed to every child. updateDMXAddresses then recomputes the composite's start and
 * last values from the earliest-patched child. The DMX start of each child at creation is recorded
 * in two parallel lists. When the start address moves, every child keeps its original offset from
 * the first-patched one. load either reloads existing children in place or, on first load, creates
 * them and calls setFixtures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;

namespace TalmeZa.Model
{
	public class StripFixtureComposite : StripFixture
	{
		// Model
		private StripGeometryComposite m_geometry;
		private List<StripFixture> m_fixtures = new List<StripFixture>();

		// Use to reload strips to revert to their same start address/universe when creating the composite ("initial")
		private List<int> m_initialDMXStartAddresses = new List<int>();
		private List<int> m_initialDMXStartUniverses = new List<int>();

		// Output layout (computed)
		private int m_dmxStartUniverse;
		private int m_dmxStartAddress;
		private int m_dmxLastUniverse;
		private int m_dmxLastAddress;
        private Point[] m_pointsOnPath = new Point[0];
        private UInt32 m_updateVersion = 0;

        private object m_loadingLock = new object();

        /// <summary>
        /// Used by createFromNode and clone; the children are supplied by load.
        /// </summary>
        public StripFixtureComposite()
        {
        }

		public StripFixtureComposite(List<StripFixture> fixtures)
        {
            if (fixtures.Count < 2)
                throw new Exception("At least two fixtures are needed to create a composite");

            setFixtures(fixtures);

            // Both group names are copied from the first child.
            Group = m_fixtures.First().Group;
        	Group2 = m_fixtures.First().Group2;
        }

		public List<StripFixture> Fixtures { get { return m_fixtures; } }

		private void setFixtures(List<StripFixture> fixtures)
		{
			m_fixtures = fixtures;

			if (m_geometry == null)
			{
				m_geometry = new StripGeometryComposite(fixtures.Select(f => f.Geometry).ToList());
				m_geometry.PointsOnPathChanged += m_geometry_PointsOnPathChanged;
			}

			m_pointsOnPath = m_geometry.PointsOnPath;
			updateDMXAddresses();

			// The recorded starts are kept once set, so later calls do not replace the reference
			// offsets.
			if( m_initialDMXStartUniverses.Count == 0 )
			{
				m_initialDMXStartAddresses = m_fixtures.Select(f => f.DMXStartAddress).ToList();
				m_initialDMXStartUniverses = m_fixtures.Select(f => f.DMXStartUniverse).ToList();
			}

			// Called by hand to sync the cached points and bump the version once the children are
			// in place.
			m_geometry_PointsOnPathChanged(m_geometry);
		}

		/// <summary>
		/// Each child is written under its own fixture element together with its recorded initial
		/// start, which load reads back.
		/// </summary>
		public override void save(XmlNode node, bool saveControlPoints = true)
		{
			XmlHelpers.setAttribute(node, "isComposite", true);
			XmlHelpers.setAttribute(node, "group", Group);
			XmlHelpers.setAttribute(node, "group2", Group2);
			XmlHelpers.setAttribute(node, "rotation", m_geometry.RotationDegrees);

			int i = 0;
			foreach (var fixture in m_fixtures)
			{
				var fixNode = XmlHelpers.createChild(node, "fixture");
				XmlHelpers.setAttribute(fixNode, "initialStartUniverse", m_initialDMXStartUniverses[i]);
				XmlHelpers.setAttribute(fixNode, "initialStartAddress", m_initialDMXStartAddresses[i]);

				fixture.save(fixNode, saveControlPoints);
				++i;
			}
		}

		public override void load(XmlNode node, double scaleX, double scaleY)
		{
			load(node, scaleX, scaleY, 0, 0);
		}

		public override void load(XmlNode node, double scaleX, double scaleY, double offsetX, double offsetY)
        {
			lock (m_loadingLock)
			{
				var previousFixtures = new List<StripFixture>(m_fixtures);
				// A composite that already has children is reloaded in place by index; an empty
				// one creates its children from the XML.
				bool wasInit = m_fixtures.Count > 0;

				Group = XmlHelpers.getOptionalAttributeAsString(node, "group", Group);
				Group2 = XmlHelpers.getOptionalAttributeAsString(node, "group2", Group2);

				// load all children of type fixture
				int childIdx = 0;
				foreach (XmlNode subNode in node.ChildNodes)
				{
					if (subNode.Name != "fixture") continue;

					if (previousFixtures.Count > childIdx)
					{
						previousFixtures[childIdx].load(subNode, scaleX, scaleY, offsetX, offsetY);
					}
					else
					{
						var fixture = StripFixture.create(subNode, scaleX, scaleY, offsetX, offsetY);
						// The initial start falls back to the child's loaded start when the
						// attribute is missing.
						m_initialDMXStartUniverses.Add(XmlHelpers.getOptionalAttributeAsInt(subNode, "initialStartUniverse", fixture.DMXStartUniverse));
						m_initialDMXStartAddresses.Add(XmlHelpers.getOptionalAttributeAsInt(subNode, "initialStartAddress", fixture.DMXStartAddress));
						previousFixtures.Add(fixture);
					}
					childIdx++;
				}

				if (wasInit)
				{
					// Only grows past the existing count when the XML has more fixture elements
					// than there are children, and that case throws.
					if( m_fixtures.Count != previousFixtures.Count )
						throw new Exception("Cannot reload a composite with a different number of strips");

					m_geometry.computePathGeometry(); // update control points and length
					updateDMXAddresses();
				}
				else
				{
					setFixtures(previousFixtures);
				}
				double rotation = XmlHelpers.getOptionalAttributeAsDouble(node, "rotation", m_geometry.RotationDegrees);
				// Rotation is applied after the children are loaded; an absent attribute keeps the
				// current rotation.
				m_geometry.setRotationAfterLoad(rotation); // will be no-op if same rotation as now
			}
        }

		public override StripFixture clone(double scaleX, double scaleY, double offsetX, double offsetY)
		{
			var doc = new XmlDocument();
			var node = XmlHelpers.createChild(doc, "root");
			save(node, true);

			var newStrip = new StripFixtureComposite();
			newStrip.load(node, scaleX, scaleY, offsetX, offsetY);
			return newStrip;
		}

		public override bool IsComposite
		{
			get { return true; }
		}

		public override ELEDType LEDType
		{
			// LED type is read from the first child; the setter ignores the value.
			get { return m_fixtures.First().LEDType; }
			set { }
		}

        /// <summary>
        /// Concatenates the children's arrays in list order, so composite index k maps to the child
        /// that owns that position.
        /// </summary>
        public override void getDMXAddressesAndPoints(out DMXAddress[] addresses, out Point[] points)
        {
			lock (m_loadingLock)
			{
				var outAddresses = new List<DMXAddress>();
				var outPoints = new List<Point>();

				foreach (var fixture in m_fixtures)
				{
					fixture.getDMXAddressesAndPoints(out addresses, out points);
					outAddresses.AddRange(addresses);
					outPoints.AddRange(points);
				}

				addresses = outAddresses.ToArray();
				points = outPoints.ToArray();
			}
        }

		public override EDMXUniverseType DMXUniverseType
		{
			get { return m_fixtures.First().DMXUniverseType; }
			set 
			{
				if (DMXUniverseType == value) return;
				foreach (var fix in m_fixtures)
				{
					fix.DMXUniverseType = value;
				}

				updateDMXAddresses();
			}
		}

		/// <summary>
		/// Shifts every child by the same number of universes. Example: start 2, last 5, new value
		/// 4 gives a delta of 2, which is accepted because the last universe becomes 7, below 512.
		/// </summary>
		public override int DMXStartUniverse
		{
			get { return m_dmxStartUniverse; }
			set
			{
				if (m_dmxStartUniverse == value) return;
				var delta = value - m_dmxStartUniverse;

				// don't move if any strip goes under 0
				// don't move if last fixture's last universe goes beyond 512
				if (m_dmxStartUniverse + delta < 0) throw new Exception("Cannot move strips under universe 0");
                if (m_dmxLastUniverse + delta >= 512) throw new DMXPatcher.DMXFullException(Geometry.NbLeds - 1);

				foreach (var fixture in m_fixtures )
				{
					fixture.DMXStartUniverse += delta;
				}
				updateDMXAddresses();
			}
		}

		/// <summary>
		/// Moves the first-patched child by delta, then places every other child at its recorded
		/// initial start plus the first child's shift. Example: initial starts (0,10) and (0,200);
		/// moving the first to address 30 gives a shift of 20, so the other child goes to address
		/// 220. universeDelta only feeds the two range checks.
		/// </summary>
		public override int DMXStartAddress
		{
			get { return m_dmxStartAddress; }
			set
			{
				if (m_dmxStartAddress == value) return;
				var delta = value - m_dmxStartAddress;

				// don't move if first address goes under
				// don't move if last fixture's last address goes beyond 512
				int universeDelta = 0;
				if (m_dmxStartAddress + delta < 0) universeDelta = -1;
				if (m_dmxLastAddress + delta > 511) universeDelta = +1;
                if (m_dmxStartUniverse + universeDelta < 0) throw new Exception("Cannot move strips under universe 0");
                if (m_dmxLastUniverse + universeDelta >= 512) throw new DMXPatcher.DMXFullException(Geometry.NbLeds - 1);

				StripFixture first, last;
				getFirstAndLastPatchedFixtures(out first, out last);

				first.DMXStartAddress += delta;

				int firstId = m_fixtures.IndexOf(first);
				var dmxAddDelta = first.DMXStartAddress - m_initialDMXStartAddresses[firstId];
				var dmxUniDelta = first.DMXStartUniverse - m_initialDMXStartUniverses[firstId];

				int i = 0;
				foreach (var fixture in m_fixtures)
				{
					if (fixture != first)
					{
						var newAdd = dmxAddDelta + m_initialDMXStartAddresses[i];
						var newUni = dmxUniDelta + m_initialDMXStartUniverses[i];
						fixture.DMXStartUniverse = newUni;
						fixture.DMXStartAddress = newAdd;
					}
					i++;
				}
				updateDMXAddresses();
			}
		}

		public override int DMXLastUniverse
		{
			get { return m_dmxLastUniverse; }
		}

		public override int DMXLastAddress
		{
			get { return m_dmxLastAddress; }
		}

		public override int DMXBreakUniverseAfter
		{
			get { return m_fixtures.First().DMXBreakUniverseAfter; }
			set {  }
		}

		public override event DMXChangedHandler DMXChanged;

		public override StripGeometry Geometry
        {
			get { return m_geometry; }
        }

        public override UInt32 UpdateVersion
        {
            get { return m_updateVersion; }
        }

        public override event UpdateVersionChangedHandler UpdateVersionChanged;

        private void m_geometry_PointsOnPathChanged(StripGeometry strip) 
        {
			m_pointsOnPath = m_geometry.PointsOnPath;
            m_updateVersion++;
            if (UpdateVersionChanged != null) UpdateVersionChanged(this);
        }

        private void getFirstAndLastPatchedFixtures(out StripFixture first, out StripFixture last)
        {
            // Orders by universe, then address, assuming addresses stay below 512. Example: (1,5)
            // gives 517 and sorts before (2,0), which gives 1024.
            var ordered = m_fixtures.OrderBy(f => f.DMXStartUniverse*512 + f.DMXStartAddress);
            first = ordered.First();
            last = ordered.Last();

        }

		private void updateDMXAddresses()
		{
			StripFixture first, last;
			getFirstAndLastPatchedFixtures(out first, out last);

			m_dmxStartAddress = first.DMXStartAddress;
			m_dmxStartUniverse = first.DMXStartUniverse;
			// The last values come from the child that starts latest, not from the child whose own
			// range ends latest.
			m_dmxLastAddress = last.DMXLastAddress;
			m_dmxLastUniverse = last.DMXLastUniverse;

            m_updateVersion++;
            if (DMXChanged != null) DMXChanged(this);
            if (UpdateVersionChanged != null) UpdateVersionChanged(this);
		}

	}
}
