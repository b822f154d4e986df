using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.Xml;

using ELM.ViewModel;

namespace ELM.Model.ThreeD
{
    /// <summary>
    /// Projection of a <see cref="StripFixture"/> object, projected with a <see cref="Stage3DProjection.IProjectionCalculator"/>
    /// </summary>
    public class StripFixtureProjection : StripFixture, IDisposable
    {
        /// <summary>
        /// LEDType changed
        /// </summary>
        public override event LEDTypeChangedHandler LEDTypeChanged;
        void M_fixture_LEDTypeChanged(StripFixture fixture)
        {
            if(LEDTypeChanged!=null)
                LEDTypeChanged(this);
        }

        /// <summary>
        /// Group changed
        /// </summary>
        public override event GroupChangedHandler GroupChanged;
        void M_fixture_GroupChanged(StripFixture fixture)
        {
            if (GroupChanged != null)
                GroupChanged(this);
        }

        /// <inheritdoc/>
        public override event EventHandler<Color?> TagColorChanged;

        void M_fixture_TagColorChanged(object sender, Color? e)
        {
            if (TagColorChanged != null)
                TagColorChanged(this, e);
        }

        void M_fixture_DMXChanged(StripFixture fixture)
        {
            if (DMXChanged != null)
                DMXChanged(this);
        }

        /// <summary>
        /// The projection keeps its own version counter, which also rises when Z changes, so it can
        /// run ahead of the source's UpdateVersion.
        /// </summary>
        void M_fixture_UpdateVersionChanged(StripFixture fixture)
        {
            m_updateVersion++;
            if (UpdateVersionChanged != null)
                UpdateVersionChanged(this);
        }

        /// <summary>
        /// Default cstor
        /// </summary>
        public StripFixtureProjection()
        {
        }

        /// <summary>
        /// Cstor
        /// </summary>
        public StripFixtureProjection(bool isTop, StripFixture fixture, Stage3DProjection.IProjectionCalculator projection,double z)
        {
            // Each projection is bound to one source fixture; the source's events are re-raised
            // with this projection as sender, so listeners see the projection, not the original.
            m_fixture = fixture;
            m_projection = projection;
            m_z = z;
            // The outer projection passes isTop as given, while inner fixtures below always pass
            // false, so only the outer geometry builds a path geometry.
            m_geometry = new StripGeometryProjection(isTop,fixture.Geometry, projection,m_z);
            // These five subscriptions must match the five removals in Dispose; any handler left
            // attached keeps this projection alive through the source fixture.
            m_fixture.DMXChanged += new DMXChangedHandler(M_fixture_DMXChanged);
            m_fixture.GroupChanged += new GroupChangedHandler(M_fixture_GroupChanged);
            m_fixture.TagColorChanged += new EventHandler<Color?>(M_fixture_TagColorChanged);
            m_fixture.LEDTypeChanged += new LEDTypeChangedHandler(M_fixture_LEDTypeChanged);
            m_fixture.UpdateVersionChanged += new UpdateVersionChangedHandler(M_fixture_UpdateVersionChanged);
            
            // Inner fixtures are wrapped once at construction, so composites added to the source
            // later are not reflected here.
            if (m_fixture.IsComposite)
            {
                foreach (StripFixture f in m_fixture.InnerFixtures)
                {
                    // Inner projections share the same calculator and depth, which keeps all parts
                    // of a composite in one projected plane.
                    m_innerFixtures.Add(new StripFixtureProjection(false,f,m_projection,m_z));
                }
            }
        }

        /// <summary>
        /// Proxy property
        /// </summary>
        public override bool IsProxy
        {
            // Always true, so callers can reach the source through ProxiedFixture instead of
            // editing this wrapper.
            get { return true; }
        }

        /// <summary>
        /// Proxied fixture property
        /// </summary>
        public override StripFixture ProxiedFixture
        {
            get { return m_fixture; }
        }

        /// <summary>
        /// Z
        /// </summary>
        public double Z
        {
            get { return m_z; }
            set { setZ(value, false); }
        }

        /// <summary>
        /// Set Z
        /// </summary>
        public void setZ(double z,bool forceEvenIfNoChanges)
        {
            // The force flag lets a caller re-project and raise UpdateVersionChanged even when the
            // depth is unchanged.
            if (m_z == z && !forceEvenIfNoChanges)
                return;

            m_z = z;
            // The geometry is updated before the event is raised, so listeners read points already
            // projected at the new depth.
            m_geometry.Z = m_z;
            // Depth is pushed down through the Z setter, so each inner projection bumps its own
            // version and raises its own event.
            m_innerFixtures.ForEach(a => (a as StripFixtureProjection).Z = m_z);

            m_updateVersion++;
            if (UpdateVersionChanged != null)
                UpdateVersionChanged(this);
        }
        
        /// <summary>
        /// Fixture before project
        /// </summary>
        public StripFixture ProjectedFixture
        {
            get { return m_fixture; }
        }

        /// <summary>
        /// Save
        /// </summary>
        public override void save(System.Xml.XmlNode node, bool saveControlPoints = true)
        {
            // Saving writes the source fixture, so a saved file never holds projected coordinates.
            m_fixture.save(node, saveControlPoints);
        }

        /// <summary>
        /// Load
        /// </summary>
        public override void load(XmlNode node, double scaleX, double scaleY)
        {
            // Loading does nothing here; the projection's state comes only from the fixture it
            // wraps.
            load(node, scaleX, scaleY, 0d, 0d);
        }

        /// <summary>
        /// Load
        /// </summary>
        public override void load(XmlNode node, double scaleX, double scaleY,double offsetX,double offsetY)
        {
        }

        /// <summary>
        /// Clone
        /// </summary>
        public override StripFixture clone(double scaleX,double scaleY,double offsetX,double offsetY)
        {
            // The clone is made from the source fixture, so the result is a plain fixture, not a
            // projection.
            return m_fixture.clone(scaleX, scaleY, offsetX, offsetY);
        }

        /// <summary>
        /// Large / small LEDS
        /// </summary>
        public override ELEDType LEDType
        {
            get
            {
                return m_fixture.LEDType;
            }
            // Setters with empty bodies drop assignments; patching and grouping must be done on
            // the source fixture.
            set
            {
            }
        }

        /// <summary>
        /// Read-only property red part of pixel color
        /// </summary>
        public override float RedMult
        {
            get
            {
                return m_fixture.RedMult;
            }
        }

        /// <summary>
        /// Read-only property green part of pixel color
        /// </summary>
        public override float GreenMult
        {
            get
            {
                return m_fixture.GreenMult;
            }
        }

        /// <summary>
        /// Read-only property blue part of pixel color
        /// </summary>
        public override float BlueMult
        {
            get
            {
                return m_fixture.BlueMult;
            }
        }
        
        /// <summary>
        /// Blur
        /// </summary>
        public override byte Blur
        {
            get
            {
                return m_fixture.Blur;
            }
            set
            {
                // Colour and intensity setters write through to the source, so edits made in the
                // projected view change the real fixture.
                m_fixture.Blur = value;
            }
        }

        /// <summary>
        /// Intensity multiplier
        /// </summary>
        public override float IntensityMult
        {
            get
            {
                return m_fixture.IntensityMult;
            }
            set
            {
                m_fixture.IntensityMult = value;
            }
        }

        /// <summary>
        /// Temperature adjust, [-1,0[ is colder, ]0,1] is warmer
        /// </summary>
        public override float TemperatureAdjust
        {
            get
            {
                return m_fixture.TemperatureAdjust;
            }
            set
            {
                m_fixture.TemperatureAdjust = value;
            }
        }

        /// <summary>
        /// Tint adjust, [-1,0[ is less magenta, ]0,1] is more magenta
        /// </summary>
        public override float TintAdjust
        {
            get
            {
                return m_fixture.TintAdjust;
            }
            set
            {
                m_fixture.TintAdjust = value;
            }
        }

        /// <summary>
        /// Name of the group the fixture belongs to
        /// </summary>
        public override string Group
        {
            get
            {
                return m_fixture.Group;
            } 
            set
            {
            }
        }

        /// <summary>
        /// Name of the second group the fixture belongs to
        /// </summary>
        public override string Group2
        {
            get
            {
                return m_fixture.Group2;
            }
            set
            {
            }
        }

        /// <summary>
        /// Tag color
        /// </summary>
        public override Color? TagColor
        {
            get
            {
                return m_fixture.TagColor;
            }
            set
            {
            }
        }

        /// <summary>
        /// Read-only property to get addresses and dmx points
        /// </summary>
        public override void getDMXAddressesAndPoints(out DMXAddress[] addresses, out Point[] points)
        {
            Point[] points2;
            // Addresses come unchanged from the source; only the points are mapped into the
            // projected view.
            m_fixture.getDMXAddressesAndPoints(out addresses, out points2);
            points = m_geometry.computeProjectedPoints(points2);
        }

        /// <summary>
        /// Type of universe used
        /// </summary>
        public override EDMXUniverseType DMXUniverseType
        {
            get
            {
                return m_fixture.DMXUniverseType;
            }
            set
            {
            }
        }

        /// <summary>
        /// Repatch
        /// </summary>
        public override void repatch(int universe, int startAddress, int offset, int startAddressInNextUniverse)
        {
        }

        /// <summary>
        /// dispose
        /// </summary>
        public void Dispose()
        {
            m_fixture.DMXChanged -= new DMXChangedHandler(M_fixture_DMXChanged);
            m_fixture.TagColorChanged -= new EventHandler<Color?>(M_fixture_TagColorChanged);
            m_fixture.GroupChanged -= new GroupChangedHandler(M_fixture_GroupChanged);
            m_fixture.LEDTypeChanged -= new LEDTypeChangedHandler(M_fixture_LEDTypeChanged);
            m_fixture.UpdateVersionChanged -= new UpdateVersionChangedHandler(M_fixture_UpdateVersionChanged);
            m_geometry.Dispose();
            // Inner projections are disposed too, releasing their subscriptions on each inner
            // source fixture.
            m_innerFixtures.ForEach(a => (a as StripFixtureProjection).Dispose());
        }

        //========================================
        // delegations to SripFixture
        //========================================

        /// <summary>
        /// First universe
        /// </summary>
        public override int DMXStartUniverse
        {
            get { return m_fixture.DMXStartUniverse; }
            set { }
        }
        /// <summary>
        /// First DMX address to use
        /// </summary>
        public override int DMXStartAddress
        {
            get { return m_fixture.DMXStartAddress; }
            set { }
        }

        /// <summary>
        /// DMX offset
        /// </summary>
        public override int DMXAddressOffset
        {
            get { return m_fixture.DMXAddressOffset; }
        }
        /// <summary>
        /// Last DMX address used
        /// </summary>
        public override int DMXLastAddress
        {
            get { return m_fixture.DMXLastAddress; }
        }

        /// <summary>
        /// Last DMX universe used
        /// </summary>
        public override int DMXLastUniverse
        {
            get { return m_fixture.DMXLastUniverse; }
        }

        /// <summary>
        /// Address in next universe
        /// </summary>
        public override int DMXStartAddressInNextUniverse
        {
            get { return m_fixture.DMXStartAddressInNextUniverse; }
        }

        /// <summary>
        /// Number of addresses per universe
        /// </summary>
        public override int DMXBreakUniverseAfter
        {
            get { return m_fixture.DMXBreakUniverseAfter; }
            set { }
        }

        /// <summary>
        /// DMXChanged
        /// </summary>
        public override event DMXChangedHandler DMXChanged;

        /// <summary>
        /// If this fixture is a composition of strip fixture instances
        /// </summary>
        public override bool IsComposite
        {
            get { return m_fixture.IsComposite; }
        }

        /// <summary>
        /// Inner fixtures if not 1
        /// </summary>
        public override List<StripFixture> InnerFixtures
        {
            get { return m_innerFixtures; }
        }

        /// <summary>
        /// Get focus point
        /// </summary>
        public override Point getFocusPoint()
        {
            // First() throws on an empty array; PointsOnPath stays empty until the geometry
            // computes its path.
            return m_geometry.PointsOnPath.First();
        }

        /// <summary>
        /// geometry
        /// </summary>
        public override StripGeometry Geometry
        {
            get { return m_geometry; }
        }

        /// <summary>
        /// Update version property
        /// </summary>
        public override uint UpdateVersion
        {
            get
            {
                return m_updateVersion;
            }
        }

        /// <summary>
        /// On update version changed
        /// </summary>
        public override event UpdateVersionChangedHandler UpdateVersionChanged;

        /// <summary>
        /// Created at field initialisation so InnerFixtures returns an empty list for non-composite
        /// fixtures and after the default constructor.
        /// </summary>
        private List<StripFixture> m_innerFixtures = new List<StripFixture>();
        private double m_z;
        private Stage3DProjection.IProjectionCalculator m_projection;
        private StripFixture m_fixture;
        private StripGeometryProjection m_geometry;
        private uint m_updateVersion;
    }
}
