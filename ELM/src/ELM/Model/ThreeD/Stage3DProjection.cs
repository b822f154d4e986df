/*
 * Shows a Stage3D as a flat 2D Stage by projecting the strip fixtures of each of its stacked
 * stages through one IProjectionCalculator. An instance is either built straight from a Stage3D or
 * loaded from XML with only the 3D stage's ID, which setStage3D later checks and binds. Binding
 * chooses the calculator for the stage's stack axis, scales it to fit this stage's Width and
 * Height, and wraps every StageWithZ in a ProjectedStage. Each ProjectedStage listens to its 2D
 * stage and passes fixture additions and deletions to this class's addFixtures and deleteFixtures.
 * Moves of the 3D stages re-set every fixture's Z and bump the update version.
 */
using ELM.Model.Output;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Xml;

namespace ELM.Model.ThreeD
{
    public class Stage3DProjection : Stage
    {
        /// <summary>
        /// Null until setStage3D runs; setStage3D throws if it is already set, so it is bound at
        /// most once.
        /// </summary>
        private Stage3D m_stage;
        private IProjectionCalculator m_projection;

        /// <summary>
        /// One entry per StageWithZ of the bound stage, rebuilt by setStage3D and disposed with
        /// this projection.
        /// </summary>
        private List<ProjectedStage> m_projectedStages = new List<ProjectedStage>();

        public static Stage3DProjection create(EProjection projection, Stage3D stage)
        {
            // The calculator built here is used only for sizing; its scales are still 1, so the
            // size comes out in stage units before Stage3D.computeProjectionStageSize turns it
            // into the stage size.
            var size = Stage3D.computeProjectionStageSize(calculatorFromProjectionType(projection, stage).computeSize(new Point3D(stage.Bounds.Size.X, stage.Bounds.Size.Y, stage.Bounds.Size.Z)));

            // The casts to int drop any fractional part of the computed size.
            return new Stage3DProjection(projection, stage, (int)size.X, (int)size.Y);
        }

        public static string XmlStage3DAttributeName = "stage";

        /// <summary>
        /// Holds the 3D stage ID read from XML until setStage3D binds it; an empty string means no
        /// pending ID.
        /// </summary>
        public string FutureStage3DID
        {
            get;
            private set;
        }  = "";

        /// <summary>
        /// Width and height come from the caller because no stage bounds are known yet; the
        /// projection stays unbound until setStage3D is called with a stage whose ID matches.
        /// </summary>
        public static Stage3DProjection create(XmlNode stageNode, int width, int height)
        {
            var projection = XmlHelpers.getMandatoryAttributeAsEnum<EProjection>(stageNode, "projection", EProjection.front);
            var stage3D = XmlHelpers.getMandatoryAttributeAsString(stageNode, XmlStage3DAttributeName);

            return new Stage3DProjection(projection, stage3D, width, height);
        }

        /// <summary>
        /// Used by the XML path: only the stage ID is kept, so Projection stays null until
        /// setStage3D.
        /// </summary>
        private Stage3DProjection(EProjection type, string stageID, int width, int height) : base(width, height)
        {
            ProjectionType = type;
            FutureStage3DID = stageID;
        }

        private Stage3DProjection(EProjection type, Stage3D stage, int width, int height) : base(width, height)
        {
            ProjectionType = type;

            setStage3D(stage);
        }

        public IProjectionCalculator Projection
        {
            get { return m_projection; }
        }

        /// <summary>
        /// Maps one screen unit along X back into 3D and checks whether it moves along X. XY gives
        /// (1/ScaleX, 0, 0), so the answer is true; ZY gives (0, 0, 1/ScaleX), so it is false.
        /// Slices and an unbound projection always answer false.
        /// </summary>
        public bool CanModifyX
        {
            get
            {
                if (ProjectionType == EProjection.slices || m_projection == null)
                    return false;
                var xBase = m_projection.computeOriginal(new Point(1, 0));
                return xBase.X != 0.0;
            }
        }

        /// <summary>
        /// Same test as CanModifyX for the Y axis: screen (0, 1) is mapped back, and the answer is
        /// true only if the result has a nonzero Y component.
        /// </summary>
        public bool CanModifyY
        {
            get
            {
                if (ProjectionType == EProjection.slices || m_projection == null)
                    return false;
                var yBase = m_projection.computeOriginal(new Point(0, 1));
                return yBase.Y != 0.0;
            }
        }

        /// <summary>
        /// Throws if a stage is already bound, or if a pending XML ID exists and differs from
        /// stage.ID. Order matters here: the calculator and its scales are set before the
        /// ProjectedStages are built, because each fixture projection is created with this
        /// Projection.
        /// </summary>
        public void setStage3D(Stage3D stage)
        {
            if (m_stage != null)
                throw new Exception("cannot change the stage3D of a projection");

            if (FutureStage3DID != "" && stage.ID != FutureStage3DID)
                throw new Exception("cannot set a stage3D if has a different ID from the impossed");

            FutureStage3DID = "";

            m_stage = stage;

            m_projection = calculatorFromProjectionType(ProjectionType, m_stage);
            m_stage.StagesMoved += M_stage_StageMoved;
            // Scales are still 1 at this point, so the projected size is in stage units.
            var projectionSize = Projection.computeSize(new Point3D(stage.Bounds.SizeX, stage.Bounds.SizeY, stage.Bounds.SizeZ));
            // Maps stage positions 0..n-1 onto pixels 0..Width-1. For example, Width 101 and a
            // projected width of 50.4 round to n = 50, giving a scale of 100/49. Math.Max(2, …)
            // keeps the divisor at least 1 when the size rounds to 0 or 1.
            Projection.ScaleX = (Width - 1) / (double)(Math.Max(2, (int)(projectionSize.Width + .5)) - 1);
            Projection.ScaleY = (Height - 1) / (double)(Math.Max(2, (int)(projectionSize.Height + .5)) - 1);
            
            m_projectedStages = new List<ProjectedStage>();
            foreach (var stageWithZ in m_stage.Stages)
            {
                m_projectedStages.Add(new ProjectedStage(stageWithZ, this));
            }

        }

        /// <summary>
        /// Converts between 3D stage positions and 2D projected points, with a separate scale for
        /// each screen axis.
        /// </summary>
        public interface IProjectionCalculator
        {
            double ScaleX {get; set; }
            double ScaleY { get; set; }

            Point compute(Point3D p);
            Point3D computeOriginal(Point p);
            Size computeSize(Point3D size);
        }

        /// <summary>
        /// Which view is shown; calculatorFromProjectionType turns each value into a concrete axis
        /// mapping based on the stage's stack axis.
        /// </summary>
        public enum EProjection { front, top, side, slices }

        public EProjection ProjectionType
        {
            get;
        }

        /// <summary>
        /// Screen X and Y come from 3D X and Y; Z is dropped, and computeOriginal returns Z as 0.
        /// </summary>
        public class XYProjectionCalculator : IProjectionCalculator
        {
            public double ScaleX { get; set; } = 1;
            public double ScaleY { get; set; } = 1;

            public Point compute(Point3D p)
            {
                return new Point(p.X * ScaleX, p.Y * ScaleY);
            }

            public Point3D computeOriginal(Point p)
            {
                return new Point3D(p.X / ScaleX, p.Y / ScaleY, 0);
            }

            public Size computeSize(Point3D p)
            {
                var computed = compute(p);
                return new Size(computed.X, computed.Y);
            }
        }

        /// <summary>
        /// Screen X comes from 3D Z and screen Y from 3D Y; computeOriginal puts screen X back into
        /// Z.
        /// </summary>
        public class ZYProjectionCalculator : IProjectionCalculator
        {
            public double ScaleX { get; set; } = 1;
            public double ScaleY { get; set; } = 1;

            public Point compute(Point3D p)
            {
                return new Point(p.Z * ScaleX, p.Y * ScaleY);
            }

            public Point3D computeOriginal(Point p)
            {
                return new Point3D(0, p.Y / ScaleY, p.X / ScaleX);
            }

            public Size computeSize(Point3D p)
            {
                var computed = compute(p);
                return new Size(computed.X, computed.Y);
            }
        }

        /// <summary>
        /// Screen X comes from 3D Y and screen Y from 3D Z.
        /// </summary>
        public class YZProjectionCalculator : IProjectionCalculator
        {
            public double ScaleX { get; set; } = 1;
            public double ScaleY { get; set; } = 1;

            public Point compute(Point3D p)
            {
                return new Point(p.Y * ScaleX, p.Z * ScaleY);
            }

            public Point3D computeOriginal(Point p)
            {
                return new Point3D(0, p.X / ScaleX, p.Y / ScaleY);
            }

            public Size computeSize(Point3D p)
            {
                var computed = compute(p);
                return new Size(computed.X, computed.Y);
            }
        }

        /// <summary>
        /// Screen X comes from 3D Z and screen Y from 3D X, so computeOriginal fills X from p.Y and
        /// Z from p.X.
        /// </summary>
        public class ZXProjectionCalculator : IProjectionCalculator
        {
            public double ScaleX { get; set; } = 1;
            public double ScaleY { get; set; } = 1;

            public Point compute(Point3D p)
            {
                return new Point(p.Z * ScaleX, p.X * ScaleY);
            }

            public Point3D computeOriginal(Point p)
            {
                return new Point3D(p.Y / ScaleY, 0, p.X / ScaleX);
            }

            public Size computeSize(Point3D p)
            {
                var computed = compute(p);
                return new Size(computed.X, computed.Y);
            }
        }

        public class XZProjectionCalculator : IProjectionCalculator
        {
            public double ScaleX { get; set; } = 1;
            public double ScaleY { get; set; } = 1;

            public Point compute(Point3D p)
            {
                return new Point(p.X * ScaleX, p.Z * ScaleY);
            }

            public Point3D computeOriginal(Point p)
            {
                return new Point3D(p.X / ScaleX, 0, p.Y / ScaleY);
            }

            public Size computeSize(Point3D p)
            {
                var computed = compute(p);
                return new Size(computed.X, computed.Y);
            }
        }

        /// <summary>
        /// Like XZ, but screen Y runs against Z through the stage depth.
        /// </summary>
        public class InvXZProjectionCalculator : IProjectionCalculator
        {
            public double ScaleX { get; set; } = 1;
            public double ScaleY { get; set; } = 1;

            private readonly double m_depth;

            public InvXZProjectionCalculator(double depth)
            {
                m_depth = depth;
            }

            public Point compute(Point3D p)
            {
                // With depth 10, z = 0 lands at 9*ScaleY and z = 9 lands at 0.
                return new Point(p.X * ScaleX, (m_depth - 1 - p.Z) * ScaleY);
            }

            public Point3D computeOriginal(Point p)
            {
                return new Point3D(p.X / ScaleX, 0, -p.Y / ScaleY);
            }

            /// <summary>
            /// Takes X and Z straight from the size vector, without the depth offset used by
            /// compute.
            /// </summary>
            public Size computeSize(Point3D p)
            {
                return new Size(p.X * ScaleX, p.Z * ScaleY);
            }
        }

        /// <summary>
        /// Lays the stacked stages side by side along screen X, each in a band as wide as the
        /// widest stage; Z chooses the band.
        /// </summary>
        public class SlicesProjectionCalculator : IProjectionCalculator
        {
            public double ScaleX { get; set; } = 1;
            public double ScaleY { get; set; } = 1;

            private int m_sliceWidth;
            private Stage3D m_stage;

            public SlicesProjectionCalculator(Stage3D stage)
            {
                m_stage = stage;
                computeSliceWidth(stage);
            }

            private void computeSliceWidth(Stage3D stage)
            {
                // Enumerable.Max throws on an empty sequence, so a Stage3D with no stages cannot
                // build this calculator.
                m_sliceWidth = stage.Stages.Max(a => a.Width);
            }

            public Point compute(Point3D p)
            {
                // X values outside the slice band are sent far to the left, so they never land
                // inside a neighbouring slice.
                if (p.X <= -0.5 || p.X >= m_sliceWidth - 0.5)
                    return new Point(-Math.Abs(p.X) - 10000, p.Y);
                // With a slice width of 20, a point at x = 5 in the stage with index 2 gives (2*20
                // + 5)*ScaleX = 45*ScaleX.
                return new Point(( m_stage.findStageIndexAtZ(p.Z) * m_sliceWidth + p.X) * ScaleX, p.Y * ScaleY);
            }

            public Point3D computeOriginal(Point p)
            {
                return new Point3D(p.X / ScaleX, p.Y / ScaleY, 0);
            }

            public Size computeSize(Point3D p)
            {
                // Width covers every slice; the X component of the size vector is ignored.
                return new Size(m_stage.Stages.Count * m_sliceWidth * ScaleX, p.Y * ScaleY);
            }
        }

        /// <summary>
        /// Picks the axis mapping from the stage's stack axis and the requested view. For example,
        /// stack axis x with front gives ZY. Slices do not depend on the axis, and any other value
        /// throws.
        /// </summary>
        public static IProjectionCalculator calculatorFromProjectionType(EProjection type, Stage3D stage)
        {
            switch(stage.Axis) {
                case Stage3D.EStackAxis.z:
                    switch (type) {
                        case EProjection.front: return new XYProjectionCalculator();
                        case EProjection.side: return new ZYProjectionCalculator();
                        case EProjection.top: return new InvXZProjectionCalculator(stage.Depth);
                        case EProjection.slices: return new SlicesProjectionCalculator(stage);
                        default: throw new Exception("unknown projection");
                    }
                case Stage3D.EStackAxis.x:
                    switch (type) {
                        case EProjection.front: return new ZYProjectionCalculator();
                        case EProjection.side: return new XYProjectionCalculator();
                        case EProjection.top: return new ZXProjectionCalculator();
                        case EProjection.slices: return new SlicesProjectionCalculator(stage);
                        default: throw new Exception("unknown projection");
                    }
                case Stage3D.EStackAxis.y:
                    switch (type) {
                        case EProjection.front: return new XZProjectionCalculator();
                        case EProjection.side: return new YZProjectionCalculator();
                        case EProjection.top: return new XYProjectionCalculator();
                        case EProjection.slices: return new SlicesProjectionCalculator(stage);
                        default: throw new Exception("unknown projection");
                    }
                default: throw new Exception("unknown axis");
            }
        }

        /// <summary>
        /// Raised by the 3D stage when its stages move: every projected fixture takes its stage's
        /// new Z, then the version bump lets watchers redraw.
        /// </summary>
        private void M_stage_StageMoved(object sender, EventArgs e)
        {
            foreach (var stage in m_projectedStages)
                stage.updateFixtureZs();

            incrementUpdateVersion();
        }

        /// <summary>
        /// m_stage is null when an XML-loaded projection was never bound, so the unsubscribe is
        /// guarded. Disposing the projected stages also detaches them from their 2D stages.
        /// </summary>
        public override void Dispose(OutputManager output)
        {
            if (m_stage != null)
                m_stage.StagesMoved -= M_stage_StageMoved;
            m_projectedStages.ForEach(a => a.Dispose());
            base.Dispose(output);
        }

        /// <summary>
        /// Writes only the view type and the 3D stage ID, which is what the XML create path reads
        /// back.
        /// </summary>
        public override void save(XmlNode node, string baseDir = "")
        {
            XmlHelpers.setAttribute(node, "projection", ProjectionType.ToString());
            XmlHelpers.setAttribute(node, XmlStage3DAttributeName, m_stage.ID);
            base.save(node, baseDir);
        }

        /// <summary>
        /// Writes nothing; the fixtures are rebuilt from the source stages when setStage3D binds
        /// the 3D stage.
        /// </summary>
        protected override void saveFixtures(XmlNode stripsNode)
        {

        }

        /// <summary>
        /// Links one stacked 2D stage to its parent projection, keeping one StripFixtureProjection
        /// for each of that stage's fixtures.
        /// </summary>
        private class ProjectedStage : IDisposable
        {
            private StageWithZ m_stage;
            private Stage3DProjection m_parent;

            private List<StripFixtureProjection> m_fixtures = new List<StripFixtureProjection>();

            public ProjectedStage(StageWithZ stage, Stage3DProjection parent)
            {
                m_stage = stage;
                m_parent = parent;
                stage.Stage.FixturesAdded += Stage_FixturesAdded;
                stage.Stage.FixturesDeleted += Stage_FixturesDeleted;
                stage.Stage.MappedStripsUpdated += Stage_MappedStripsUpdated;

                // Handles the fixtures the stage already has as if they had just been added, so
                // they are projected at once.
                Stage_FixturesAdded(stage.Stage.Fixtures);
            }

            private void Stage_MappedStripsUpdated(object sender, EventArgs e)
            {
                m_parent.onStageMappedStripsUpdated(m_stage);
            }

            public StageWithZ Stage { get { return m_stage; } }

            public void updateFixtureZs()
            {
                // In slices view, fixtures are flattened when their Z is set.
                var flatten = m_parent.ProjectionType == EProjection.slices;
                foreach (var fixture in m_fixtures)
                {
                    fixture.setZ(m_stage.Z, flatten);
                }
            }

            private void Stage_FixturesDeleted(IEnumerable<StripFixture> fixtures)
            {
                // Each deleted fixture is matched to its projection by reference, then removed
                // from this list before the parent is told.
                var projFixtures = fixtures.Select(a => m_fixtures.FirstOrDefault(b => b.ProjectedFixture == a)).ToList();
                m_fixtures = m_fixtures.Except(projFixtures).ToList();

                m_parent.onStageStripsDeleted(m_stage, projFixtures);
            }

            private void Stage_FixturesAdded(IEnumerable<StripFixture> fixtures)
            {
                // New projections use the parent's calculator and the stage's current Z.
                var projFixtures = fixtures.Select(a => new StripFixtureProjection(true, a, m_parent.Projection, m_stage.Z)).ToList();
                m_fixtures.AddRange(projFixtures);

                m_parent.onStageStripsAdded(m_stage, projFixtures);
            }

            /// <summary>
            /// Detaches from all three stage events before disposing the projected fixtures, so no
            /// handler runs on disposed fixtures.
            /// </summary>
            public void Dispose()
            {
                m_stage.Stage.FixturesAdded -= Stage_FixturesAdded;
                m_stage.Stage.FixturesDeleted -= Stage_FixturesDeleted;
                m_stage.Stage.MappedStripsUpdated -= Stage_MappedStripsUpdated;
                m_fixtures.ForEach(a => a.Dispose());
            }
        }

        public void onStageStripsAdded(StageWithZ stage, IEnumerable<StripFixtureProjection> fixtures)
        {
            addFixtures(fixtures, false);
        }

        public void onStageStripsDeleted(StageWithZ stage, IEnumerable<StripFixtureProjection> fixtures)
        {
            deleteFixtures(fixtures);
        }

        public void onStageMappedStripsUpdated(StageWithZ stage)
        {
            incrementUpdateVersion();
        }
    }

    /// <summary>
    /// Wraps a 2D Stage with a Z position; ID, Name, Width and Height are read from or written to
    /// the wrapped stage.
    /// </summary>
    public class StageWithZ
    {
        public StageWithZ(Stage stage)
        {
            Stage = stage;
        }

        public string ID
        {
            get { return Stage.ID; }
        }

        public string Name
        {
            get
            {
                return Stage.Name;
            }

            set
            {
                Stage.Name = value;
            }
        }

        public int Width { get { return Stage.Width; } }
        public int Height { get { return Stage.Height; } }

        private double m_z;

        #region ZTracking

        public event EventHandler<double> ZChanged;

        public double Z
        {
            get
            {
                return m_z;
            }
            set
            {
                // ZChanged is raised only when the value actually changes; setting the same Z
                // again does nothing.
                if (m_z == value)
                    return;

                m_z = value;

                if (ZChanged != null)
                    ZChanged(this, m_z);
            }
        }

        public Stage Stage
        {
            get;
        }

        #endregion
    }
}
