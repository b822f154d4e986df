/*
 * Keeps a set of stages, each paired with a Z position, as one stacked volume. It derives the
 * volume's bounds and a Z-to-layer index from them, and keeps its projection stages sized to fit.
 * Stage additions, deletions and replacements made on the console reach it through console events,
 * which swap the stage list for a new copy. Changes to depth, axis or membership ask for the
 * projections to be rebuilt after a delay, unless a batch is open through beginStagesOperations
 * and endStagesOperations. The rebuild runs on a worker task under the console's evaluation lock.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Xml;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace ELM.Model.ThreeD;

/// <summary>
/// Stacks stages along an axis into a 3D volume and keeps the projections
/// of that volume up to date.
/// </summary>
public class Stage3D : IDisposable
{
    public const string NAME_LAYER_MARKER = "/";

    public enum EStackAxis
    {
        x,
        y,
        z,
    }

    private string            m_name                          = awe.jlw(101536);
    private EStackAxis        m_axis                          = EStackAxis.z;
    public  double            m_depth                         = 300; // in pixels
    /// <summary>
    /// Maps each distinct Z to its rank in ascending order; it is rebuilt by
    /// updateStageLayerNumbers whenever stages are added, removed or moved.
    /// </summary>
    private IReadOnlyDictionary<double, int> m_stageLayerNumbers = new Dictionary<double, int>();
    /// <summary>
    /// Never changed in place: every change builds a new list and assigns it, so code still
    /// enumerating the old list is not disturbed.
    /// </summary>
    private List<StageWithZ>  m_stages                        = new List<StageWithZ>();
    private List<Stage3DProjection>
                              m_projections                   = new List<Stage3DProjection>();

    //
    // NameChanged
    //
    public event EventHandler<string>? NameChanged;

    public string Name
    {
        get => m_name;
        set
        {
            if (m_name == value)
                return;
            m_name = value;
            NameChanged?.Invoke(this, m_name);
        }
    }

    public string ID
    {
        get => m_id;
        private set => m_id = value;
    }

    //
    // BoundsChanged
    //
    public event EventHandler<Rect3D>? BoundsChanged;
    private Rect3D m_bounds;
    public Rect3D Bounds
    {
        get => m_bounds;
        private set
        {
            if (m_bounds == value)
                return;
            m_bounds = value;
            BoundsChanged?.Invoke(this, m_bounds);
        }
    }

    //
    // AxisChanged
    //
    public event EventHandler<EStackAxis>? AxisChanged;
    public EStackAxis Axis
    {
        get => m_axis;
        set
        {
            if (m_axis == value)
                return;
            m_axis = value;
            // The rebuild is requested before AxisChanged is raised, so handlers see the new axis
            // with a rebuild already pending.
            recreateProjectionsDeferred();
            AxisChanged?.Invoke(this, m_axis);
        }
    }

    public void reverseStages()
    {
        // Mirrors each Z within the depth: with Depth 300, Z 0 becomes 299 and Z 299 becomes 0.
        foreach (var stageWithZ in m_stages)
            stageWithZ.Z = this.Depth - 1 - stageWithZ.Z;
    }

    /// <summary>
    /// Z must match a key exactly as a double. A missing Z yields the default 0, which is the same
    /// value as the lowest layer.
    /// </summary>
    public int findStageIndexAtZ(double z)
    {
        m_stageLayerNumbers.TryGetValue(z, out int res);
        return res; // 0 if not found
    }

    /// <summary>
    /// Enumerable.Max throws InvalidOperationException when there are no stages.
    /// </summary>
    public double maxStageZ() => m_stages.Max(a => a.Z);

    public double Depth
    {
        get => m_depth;
        set
        {
            if (m_depth == value)
                return;
            m_depth = value;
            // Bounds take their Z extent from Depth, so they are recomputed before projections are
            // rebuilt.
            updateBounds();
            recreateProjectionsDeferred();
        }
    }

    public void positionStagesAtEquidistantZ()
    {
        // Spacing spreads the stages from 0 to Depth - 1 in list order. With Depth 300 and 4
        // stages the step is 299 / 3 ≈ 99.67, giving Z 0, 99.67, 199.33 and 299. A single stage
        // gets Z 0, because the divisor is clamped to 1.
        var z    = (Depth - 1) / Math.Max(1, m_stages.Count - 1);
        var zPos = 0;
        foreach (var sz in m_stages)
        {
            sz.Z = zPos * z;
            zPos++;
        }
    }

    //
    // StagesMoved
    //
    public event EventHandler? StagesMoved;

    //
    // StagesAdded
    //
    public event EventHandler<List<StageWithZ>>? StagesAdded;

    public void addStages(List<StageWithZ> stages)
    {
        var newStages = m_stages.ToList();
        newStages.AddRange(stages);
        // Only the incoming stages are subscribed here, since the stages already held were
        // subscribed when they were added.
        stages.ForEach(a=>a.ZChanged+=S_ZChanged);
        m_stages = newStages;

        updateStageLayerNumbers();
        updateBounds();
        StagesAdded?.Invoke(this, stages);
        recreateProjectionsDeferred();
    }

    private void S_ZChanged(object? sender, double a)
    {
        updateStageLayerNumbers();
        StagesMoved?.Invoke(this,EventArgs.Empty);
    }

    private void updateStageLayerNumbers()
    {
        // DistinctBy keeps one entry per Z before ranking. For example, Z values 5, 0, 5 and 10
        // become the map 0→0, 5→1 and 10→2.
        m_stageLayerNumbers = m_stages
            .DistinctBy(a => a.Z)
            .OrderBy(a => a.Z)
            .Select((a, b) => (a.Z, b))
            .ToDictionary(a => a.Z, a => a.b);
    }

    /// <summary>
    /// Filled by the console's replace notification and consumed when the replacement stage is
    /// added. The old stage's deletion is ignored while it is recorded here.
    /// </summary>
    private Stage? m_stageBeingReplaced;
    private Stage? m_stageBeingAddedToReplace;

    private void M_console_StageBeingReplaced(Stage a, Stage b)
    {
        // Only replacements of stages that belong to this volume are tracked.
        if (m_stages.Any(s => s.Stage == a))
        {
            m_stageBeingReplaced       = a;
            m_stageBeingAddedToReplace = b;
        }
    }

    private void M_console_StageAdded(Stage stage, int index)
    {
        if (stage is Stage3DProjection projection)
        {
            // Only projections whose stored future ID equals this volume's ID are bound to it.
            if (projection.FutureStage3DID == ID)
            {
                projection.setStage3D(this);
                lock (m_consoleLock)
                    m_projections.Add(projection);
            }
        }
        // let's see if this is a replaced stage
        if (m_stageBeingAddedToReplace == stage)
        {
            var oldz       = m_stages.FirstOrDefault(a => a.Stage == m_stageBeingReplaced);
            var workStages = m_stages.ToList();
            workStages.Remove(oldz);
            oldz.ZChanged -= S_ZChanged;
            // The replacement takes over the old entry's Z, so the stack order is kept. It is then
            // subscribed in place of the old entry.
            var newZed = new StageWithZ(stage) {Z       = oldz.Z};
            newZed.ZChanged += S_ZChanged;
            workStages.Add(newZed);
            m_stages = workStages;
            updateBounds();
            StagesRemoved?.Invoke(this, [oldz]);
            StagesAdded?.Invoke(this, [newZed]);

            recreateProjectionsDeferred();
            // Clearing the pair ends the replacement, so later deletions of the old stage are
            // handled normally.
            m_stageBeingReplaced = m_stageBeingAddedToReplace = null;
        }
    }

    private void M_console_StageDeleted(Stage stage)
    {
        // Skipped so that a replaced stage keeps its slot until the replacement's StageAdded swaps
        // it.
        if (stage == m_stageBeingReplaced) // we support replace stages
            return;
        // if a projection got deleted, never reuse it, even if it is restored
        if (stage is Stage3DProjection projection && m_projections.Contains(projection))
            lock (m_consoleLock)
                m_projections.Remove(projection);
        if (m_stages.FirstOrDefault(a => a.Stage == stage) is StageWithZ toRemove)
            removeStagesInternal([toRemove]);
    }

    //
    // StagesRemoved
    //
    public event EventHandler<List<StageWithZ>>? StagesRemoved;

    /// <summary>
    /// Takes the console lock around the removal, which unsubscribes, rebuilds the layer map and
    /// bounds, then raises StagesRemoved.
    /// </summary>
    public void removeStages(List<StageWithZ> stages)
    {
        lock (m_consoleLock)
            removeStagesInternal(stages);
    }

    private void removeStagesInternal(List<StageWithZ> stages)
    {
        var newStages = m_stages.ToList();
        foreach (var stage in stages)
        {
            stage.ZChanged -= S_ZChanged;
            newStages.Remove(stage);
        }
        m_stages = newStages;
        updateStageLayerNumbers();
        updateBounds();
        StagesRemoved?.Invoke(this, stages);
        recreateProjectionsDeferred();
    }

    private SnappyFiltering.DeferredAction m_deferredRecreatedProjections;
    private bool m_doingStagesOperations;

    /// <summary>
    /// While this flag is set, recreateProjectionsDeferred does nothing, so many stage changes
    /// cause no rebuilds until endStagesOperations.
    /// </summary>
    public void beginStagesOperations()
    {
        m_doingStagesOperations = true;
    }

    /// <summary>
    /// With recreateNow true, the rebuild runs synchronously on the caller's thread under the
    /// console lock. Otherwise it is scheduled like any other change.
    /// </summary>
    public void endStagesOperations(bool recreateNow = true)
    {
        m_doingStagesOperations = false;
        if (recreateNow)
            recreateProjections();
        else
            recreateProjectionsDeferred();
    }

    private void recreateProjectionsDeferred()
    {
        if (m_doingStagesOperations)
            return;
        // With no projections there is nothing to resize, so no deferred work is queued.
        if (!m_projections.Any())
            return;
        m_deferredRecreatedProjections.Defer(TimeSpan.FromMilliseconds(2000));
    }

    private void recreateProjections()
    {
        lock (m_consoleLock)
        {
            if (m_stages.Count == 0)
                return;

            // Iterates over a copy, since this class's console handlers add to and remove from
            // m_projections.
            foreach (var d in m_projections.ToList())
            {
                // A fresh calculator for the same projection type keeps the existing projection's
                // scales. It measures the current bounds to get the new stage size, and the
                // resized stage then replaces the old one on the console.
                var t = Stage3DProjection.calculatorFromProjectionType(d.ProjectionType,this);
                t.ScaleX = d.Projection.ScaleX;
                t.ScaleY = d.Projection.ScaleY;
                var r = computeProjectionStageSize(t.computeSize(new Point3D(m_bounds.SizeX,m_bounds.SizeY,m_bounds.SizeZ)));
                var a2 = Stage.resize(d, r.X, r.Y, Stage.EScaleMode.none) as Stage3DProjection;
                m_console.replaceStage(d,a2);
            }
        }
    }

    /// <summary>
    /// Rounds to the nearest pixel, restrains the size to 50000, and enforces a minimum of 2 per
    /// side. For example, a requested size of 0.3 × 120.6 becomes 2 × 121. The UInt16 cast fits
    /// because 50000 is below 65535.
    /// </summary>
    public static IntPoint computeProjectionStageSize(Size requestedSize)
    {
        int width = (int) (requestedSize.Width + 0.5);
        int height = (int) (requestedSize.Height + 0.5);

        Constants.restrainSize(ref width, ref height, 50000);
        width  = Math.Max(width, 2);
        height = Math.Max(height, 2);
        return new IntPoint((UInt16) width, (UInt16) height);
    }

    public List<StageWithZ> Stages => m_stages;
    public IReadOnlyList<Stage3DProjection> Projections => m_projections;

    public void load(XmlNode node, WorkProgress progress)
    {
        // Fields are assigned directly, so NameChanged and AxisChanged are not raised during
        // loading.
        m_name = XmlHelpers.getMandatoryAttributeAsString(node, awe.jlw(101295));
        progress.SubTitle = m_name+awe.jlw(101250);
        m_id = XmlHelpers.getMandatoryAttributeAsString(node, awe.jlw(101262));
        m_axis  = XmlHelpers.getMandatoryAttributeAsEnum<EStackAxis>(node, awe.jlw(101257), EStackAxis.z);
        var depth = XmlHelpers.getOptionalAttributeAsDouble(node, awe.jlw(101273), 300);
        var stagesNode = XmlHelpers.getMandatoryChild(node, awe.jlw(100967));
        var stages = new List<StageWithZ>();
        bool gotCalculated = false;
        foreach (XmlNode n in stagesNode.ChildNodes)
        {
            if (n.Name == awe.jlw(100974))
            {
                var stageId = XmlHelpers.getMandatoryAttributeAsString(n, awe.jlw(101262));
                // A Z of -1 marks a stage saved without a position. If any stage lacks one, every
                // stage is respaced evenly after loading.
                var gotZ = XmlHelpers.getOptionalAttributeAsDouble(n, awe.jlw(100980), -1);
                if (gotZ==-1)
                    gotCalculated = true;
                // Stage references whose ID no longer exists on the console are dropped.
                var stage = m_console.Stages.FirstOrDefault(a => a.ID == stageId); // could be null if deleted
                if (stage!=null)
                {
                    var stageWithZ = new StageWithZ (stage) {Z=gotZ!=-1?(double)gotZ:0};
                    stageWithZ.ZChanged += S_ZChanged;
                    stages.Add(stageWithZ);
                }
            }
        }
        m_stages = stages;
        // Assigned through the property after m_stages is set, so bounds use the loaded stages. No
        // rebuild is queued, because the projection list is still empty.
        Depth = depth;
        if (gotCalculated)
        {
            positionStagesAtEquidistantZ();
        }
        updateStageLayerNumbers();
        updateBounds();

        // now load the projections
        var gotProjections = m_console.Stages.Where(a =>
            a is Stage3DProjection && (a as Stage3DProjection).FutureStage3DID == m_id).Cast<Stage3DProjection>().ToList();
        foreach (var projection in gotProjections)
        {
            // The percentage is taken before each add, so 4 projections report 0, 25, 50 and 75.
            progress.Percent = (int) (((double) m_projections.Count / (double) gotProjections.Count()) * 100);
            projection.setStage3D(this);
            m_projections.Add(projection);
        }
    }

    public void renameWithProjections(string newName)
    {
        lock (m_consoleLock)
        {
            foreach (var i in m_stages)
            {
                // A stage is renamed only if its name contains the marker and starts with the
                // current volume name. Only that prefix is swapped, so with Name "Vol", "Vol/2"
                // renamed to "Cells" becomes "Cells/2".
                var i2 = i.Name.LastIndexOf(awe.jlw(101116), StringComparison.Ordinal);
                var append = i2 != -1 ? i.Name.Substring(i2) : "";
                if (append != "")
                    if (i.Name.StartsWith(Name, StringComparison.Ordinal))
                        i.Name = newName + i.Name.Substring(Name.Length);
            }

            foreach (var i in m_projections)
                if (i.Name.StartsWith(Name, StringComparison.Ordinal))
                    i.Name = newName + i.Name.Substring(Name.Length);
        }
        // Name is updated last, because both loops use the old Name and its length to cut the
        // prefix.
        Name = newName;
    }

    private Stage3DProjection createProjection(Stage3DProjection.EProjection type) =>
        Stage3DProjection.create(type, this);

    public Stage3DProjection addProjection(string name, Stage3DProjection.EProjection type,
        StageMerger.EMergeMode mergeMode = StageMerger.EMergeMode.add)
    {
        lock (m_consoleLock)
        {
            var res = createProjection(type);
            res.Name      = name;
            res.MergeMode = mergeMode;
            // The projection is listed before it is handed to the console, so it counts toward
            // rebuilds immediately.
            m_projections.Add(res);
            m_console.addStage(res);
            return res;
        }
    }

    public void save(XmlNode node)
    {
        XmlHelpers.setAttribute(node, awe.jlw(101544), Name);
        XmlHelpers.setAttribute(node, awe.jlw(101532), ID);
        XmlHelpers.setAttribute(node, awe.jlw(101188), Axis.ToString());
        XmlHelpers.setAttribute(node, awe.jlw(101160), Depth);
        var stagesNode = XmlHelpers.createChild(node, awe.jlw(101174));
        foreach (var stageNode in m_stages)
        {
            var stageNodeObj = XmlHelpers.createChild(stagesNode, awe.jlw(101181));
            XmlHelpers.setAttribute(stageNodeObj, awe.jlw(101532), stageNode.ID);
            // Positions are stored per stage, so a load can restore them without respacing.
            XmlHelpers.setAttribute(stageNodeObj, awe.jlw(101179), stageNode.Z);
        }
    }
    private void updateBounds()
    {
        // Starts from a zero-size box at the origin, not Rect3D.Empty, so the bounds always
        // include the origin. For example, stages of 640×480 and 800×300 at Depth 300 give a size
        // of 800×480×300.
        var b = new Rect3D(0, 0, 0, 0, 0, 0);
        foreach (var s in m_stages)
            b.Union(new System.Windows.Media.Media3D.Point3D(s.Width, s.Height, Depth));
        Bounds = b;
    }

    public void Dispose()
    {
        // Console handlers are detached before the projections are deleted, so
        // M_console_StageDeleted does not change m_projections while this loop enumerates it.
        m_deferredRecreatedProjections.Dispose();
        m_console.StageAdded         -= M_console_StageAdded;
        m_console.StageDeleted       -= M_console_StageDeleted;
        m_console.StageBeingReplaced -= M_console_StageBeingReplaced;
        foreach (var s in m_projections)
            m_console.deleteStage(s);
    }

    private Console m_console = null!;

    /// <summary>
    /// This is the console's own evaluation lock, so changes made here are serialized with console
    /// evaluation.
    /// </summary>
    private object   m_consoleLock = null!;
    private string   m_id;

    public Stage3D (Console console)
    {
        m_console      = console;
        m_consoleLock  = console.EvaluateLock;
        m_id           = Guid.NewGuid().ToString();

        m_console.StageAdded             += M_console_StageAdded;
        m_console.StageDeleted           += M_console_StageDeleted;
        m_console.StageBeingReplaced += M_console_StageBeingReplaced;

        // The delayed action hands the rebuild to a thread-pool task. The rebuild therefore does
        // not run on the thread that fires the deferred action.
        m_deferredRecreatedProjections = SnappyFiltering.DeferredAction.Create(() =>
        {
            Task.Run(() =>
            {
                recreateProjections();
            });
        });
    }
}
