/*
 * Builds a batch of new strip fixtures from the new-strip dialog's settings and adds them to the
 * stage as one undoable command. execute decides whether to show progress, takes the stage's
 * fixtures lock and runs executeInternal. That method lays out each strip's points as lines,
 * arches or concentric polygons, patches consecutive DMX addresses and names the strips. It then
 * orients or centres the whole set before handing it to the stage. On failure the partial list is
 * removed through undo and replaced by an empty one, and undo and redo delete and re-add the same
 * StripFixture objects held in m_fixtures.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using ELM.View;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ELM.Command.Stage
{
  public class AddFixturesCommand : FixtureCommand, Command
  {
    private ELM.Model.Stage m_stage;
    /// <summary>
    /// Strips created by the last execute. It is null until execute runs and is reset to an empty
    /// list after a failed run.
    /// </summary>
    private List<ELM.Model.StripFixture> m_fixtures;
    /// <summary>
    /// Kept by reference and read only when execute runs, so later edits to this view model change
    /// what execute builds.
    /// </summary>
    private ELM.View.Stage.NewStripDialog.ViewModel m_newConfig;

    /// <summary>
    /// executeInternal casts the dialog's StripType integer straight to this enum, so the member
    /// order must match those integer values.
    /// </summary>
    public enum EShape 
    { 
      lines, 
      arches, 
      circles, 
      squares, 
      diamonds, 
      triangles, 
      pentagons, 
      hexagons, 
      octagons };

    /// <summary>
    /// When false, execute never asks for the progress display, whatever the strip count.
    /// </summary>
    public bool ShowProgress { get; set; } = true;
    public AddFixturesCommand(ELM.Model.Stage stage, ELM.View.Stage.NewStripDialog.ViewModel newConfig)
    {
      m_stage = stage;
      m_newConfig = newConfig;
    }

    #region FixtureCommand
    /// <summary>
    /// Empty because the command only creates fixtures and none of them existed before it ran.
    /// </summary>
    public IEnumerable<StripFixture> OriginalFixtures => new List<StripFixture>();
    public IEnumerable<StripFixture> ModifiedFixtures
    {
      get
      {
        return m_fixtures;
      }
    }
    #endregion FixtureCommand

    #region Command
    /// <summary>
    /// Progress is requested only when ShowProgress is set and more than 100 strips are asked for.
    /// The result also requires at least one strip in m_fixtures.
    /// </summary>
    public bool execute()
    {
      return ViewConstants.executeNowOrInThread(
        ShowProgress && m_newConfig.NbStrips > 100,
        progress =>
        {
          progress.SubTitle = Localizer.T("Stage.WorkProgress.AddingFixtures", "Adding fixtures (1 to {0}/{1})");
          executeInternalLock(progress);
        }
        ) && m_fixtures.Count > 0;
    }

    /// <summary>
    /// Holds the stage's fixtures lock for the whole build, so other holders of FixturesLock cannot
    /// run between the layout and addFixtures.
    /// </summary>
    private bool executeInternalLock(WorkProgress progress)
    {
      lock (m_stage.FixturesLock)
      {
        return executeInternal(progress);
      }
    }

    /// <summary>
    /// Sets a layout cursor and step, then loops once per strip. Each pass checks for cancellation,
    /// builds the point list, creates the StripFixture with the current DMX start and advances that
    /// start for the next strip. Finally it orients or centres the set and adds it to the stage.
    /// </summary>
    private bool executeInternal(WorkProgress progress)
    {
      m_fixtures = new List<ELM.Model.StripFixture>();
      double screenX, screenY;
      double stepX = 0;
      double stepY = 0;
      ELM.View.Stage.NewStripDialog.ViewModel.ECreationOrderStart creationOrderStart = m_newConfig.CreationOrderStart;
      ELM.View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection creationOrderDirection = m_newConfig.CreationOrderDirection;
      bool creationOrderSnake = m_newConfig.CreationOrderSnake;
      var minStartUniverse = m_newConfig.MinStartUniverse;
      var shape = (EShape)m_newConfig.StripType;

      //hack - account for zero-based vs one-based indices for Height/Width in Stage vs Rect 
      var stageBounds = new Rect(0, 0, (m_stage.Width), (m_stage.Height));
      // With one LED each strip is a single point, so the direction is swapped. A horizontal
      // request becomes vertical stepping with screenY at mid-height, which puts the points in one
      // row across the stage. Arches and polygons fall back to lines, and snaking is turned off.
      if (m_newConfig.NbLeds == 1) //reverse creation order if one LED only
      {
        creationOrderDirection = mapCreationOrderForOneLEDOnly(creationOrderDirection);
        shape = EShape.lines;
        creationOrderSnake = false;
      }

      // Horizontal strips span the full width and are stacked top to bottom. Lines divide Height-1
      // by NbStrips-1 so the first and last strips touch the edges, while arches divide by
      // NbStrips to leave one step for the last bulge. Example: Height 101 with 5 strips gives
      // stepY 25 (rows 0, 25, 50, 75, 100) for lines and 20 for arches.
      if (creationOrderDirection == ELM.View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection.horizontal)
      {
        screenY = stageBounds.Y;
        stepY = ((stageBounds.Height - 1) / ((shape == EShape.arches) ? m_newConfig.NbStrips : m_newConfig.NbStrips - 1));
        screenX = (m_newConfig.NbLeds > 1) ? stageBounds.X : stageBounds.X + stageBounds.Width / 2d;
      }
      else
      {
        // Vertical strips run from the bottom row, Bottom - 1, up to Top and are spaced across the
        // width by the same step rule. Single-LED strips start at mid-height instead.
        screenX = stageBounds.X;
        stepX = ((stageBounds.Width - 1) / ((shape == EShape.arches) ? m_newConfig.NbStrips : m_newConfig.NbStrips - 1));
        screenY = (m_newConfig.NbLeds > 1) ? stageBounds.Bottom - 1 : stageBounds.Y + stageBounds.Height / 2;
      }

      // The dialog's address is 1-based and the patcher config takes a 0-based one, so DMX start
      // address 1 becomes 0. The universe is counted from MinStartUniverse. breakUniverseAfter is
      // passed on only in LEDs break mode and is 0 otherwise.
      var dmxConfig = new DMXPatcher.Config()
      {
        startAddress = m_newConfig.DMXStartAddress - 1,
        startUniverse = m_newConfig.DMXStartUniverse - minStartUniverse,
        ledType = m_newConfig.LEDType,
        bitDepth = m_newConfig.BitDepth,
        nbLeds = m_newConfig.NbLeds,
        addressOffset = (m_newConfig.DMXAddressOffset > DMXPatcher.nbChannelsFor(m_newConfig.LEDType, m_newConfig.BitDepth) ? m_newConfig.DMXAddressOffset : 1), //make sure address offset is at least one channel per pixel
        breakUniverseAfter = (m_newConfig.DMXBreakUniverseMode == View.Stage.NewStripDialog.ViewModel.EDMXBreakUniverseMode.LEDs ? m_newConfig.DMXBreakUniverseAfter : 0)
      };

      int i = 0;
      // Counter width comes from NbStrips + 1: 5 strips give two digits (01 to 05) and 100 strips
      // give three.
      var stripNameFormat = computeStringFormatForCounterUpTo(m_newConfig.NbStrips + 1);
      // Strips get numbered names only when no group is given and either several strips are made
      // or Group2 is also blank. A single strip with a Group2 but no group keeps the blank group.
      bool generateIncrementalNames = (m_newConfig.Group.Trim() == "" && (m_newConfig.NbStrips > 1 || m_newConfig.Group2.Trim() == ""));
      // With a blank Group2, numbered names are prefixed with the LED type's name; otherwise the
      // counter stands alone.
      string defaultGroup2 = (m_newConfig.Group2.Trim() == "") ? m_newConfig.LEDType.ToString(): "";
      int nbChannelsPixel = DMXPatcher.nbChannelsFor(m_newConfig.LEDType, m_newConfig.BitDepth);
      // Gap after each strip's last address; 1 means the next strip starts on the very next
      // channel. A configured offset above the pixel's channel count adds the surplus: 3 channels
      // per pixel with offset 5 gives 3, leaving two unused channels between strips.
      int addressOffset = 1;
      if(dmxConfig.addressOffset > nbChannelsPixel)
      {
        addressOffset += dmxConfig.addressOffset - nbChannelsPixel;
        // The start address after a universe break keeps the first strip's position modulo the
        // offset. Example: start 10 (0-based) with offset 4 gives 2.
        dmxConfig.startAddressInNextUniverse = dmxConfig.startAddress % dmxConfig.addressOffset;
      }

      try
      {
        for (i = 0; i < m_newConfig.NbStrips; ++i)
        {
          // Cancellation throws here, and the generic catch below removes the partial batch and
          // wraps the exception.
          if (progress.IsCancelled)
          {
            throw new Exception("User cancelled");
          }
          var points = new List<Point>();
          if (shape == EShape.circles || shape == EShape.triangles ||
            shape == EShape.squares || shape == EShape.diamonds || shape == EShape.pentagons || shape == EShape.hexagons || shape == EShape.octagons)
          {
            // Polygons and circles are concentric: the stage rect, trimmed by half a unit, shrinks
            // by increment on every side per strip index. Example: a 100 x 100 stage with 5 strips
            // gives increment 10, so strip 2 is inset 20 on each side. Circles and octagons use 8
            // points.
            var circleBounds = new Rect(stageBounds.X, stageBounds.Y, stageBounds.Width - 0.5, stageBounds.Height - 0.5);
            var increment = System.Math.Min(stageBounds.Width, stageBounds.Height) * 0.5 / m_newConfig.NbStrips;
            circleBounds.Inflate(-increment * i, -increment * i);
            int nbSides = 8;
            if (shape == EShape.triangles)
              nbSides = 3;
            if (shape == EShape.squares || shape == EShape.diamonds)
              nbSides = 4;
            if (shape == EShape.pentagons)
              nbSides = 5;
            if (shape == EShape.hexagons)
              nbSides = 6;
            addPointsForCircle(circleBounds, nbSides, points);
          }
          else
          {
            // Lines and arches start at the cursor. Each branch adds the end point and advances
            // the cursor one step for the next strip.
            points.Add(new Point(screenX, screenY));
            if (creationOrderDirection == ELM.View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection.horizontal && !creationOrderSnake)
            {
              points.Add(new Point(stageBounds.Right - 1, screenY));
              screenY += stepY;
            }
            else if (creationOrderDirection == ELM.View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection.horizontal && creationOrderSnake)
            {
              double nextX = (screenX == stageBounds.Left) ? (stageBounds.Right - 1) : stageBounds.Left; //alternate left to right and right to left
              points.Add(new Point(nextX, screenY));
              // The cursor stays at this end point, so the next strip starts on the side where
              // this one finished.
              screenX = nextX;
              screenY += stepY;
            }
            else if (creationOrderDirection == ELM.View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection.vertical && !creationOrderSnake)
            {
              // Non-snaking vertical strips all run from the starting row up to Top, and screenY
              // is not changed here.
              points.Add(new Point(screenX, stageBounds.Top));
              screenX += stepX;
            }
            else if (creationOrderDirection == ELM.View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection.vertical && creationOrderSnake)
            {
              double nextY = (screenY == stageBounds.Top) ? (stageBounds.Bottom - 1) : stageBounds.Top; //alternate top to bottom and bottom to top
              points.Add(new Point(screenX, nextY));
              screenX += stepX;
              screenY = nextY;
            }

            //overflow arches on second point for extra height
            if (shape == EShape.arches)
            {
              // The middle point sits halfway between the ends, pushed one step along the stacking
              // axis; only one of stepX and stepY is non-zero. The arch therefore reaches the next
              // strip's position. Example: horizontal, stepY 20 and row 40 give a middle point at
              // row 60.
              points.Insert(1, new System.Windows.Point((points[0].X + points[1].X) / 2 + stepX, (points[0].Y + points[1].Y) / 2 + stepY));
            }
          }

          bool loop;
          // fromShape supplies the geometry type and whether the path closes. dmxConfig carries
          // the running start address and universe, which are advanced after each strip.
          var strip = new ELM.Model.StripFixture(dmxConfig, m_newConfig.DMXUniverseType, points, fromShape(shape, out loop), loop);

          // Example: Group2 blank and 12 strips give names made of the LED type name followed by
          // 01 to 12.
          strip.Group = generateIncrementalNames ? defaultGroup2 + string.Format(System.Globalization.CultureInfo.InvariantCulture, stripNameFormat, i + 1) : m_newConfig.Group;
          strip.Group2 = m_newConfig.Group2;
          strip.TagColor = m_newConfig.TagColor;
          // CCTs are copied only for multi-emitter white types whose emitter count matches the
          // dialog array. The array is cloned so the strips don't share it.
          if(ELM.Model.StripFixture.isMultiEmitterWhite(strip.LEDType) && m_newConfig.WhiteEmitterCCTs.Length == ELM.Model.StripFixture.whiteEmitterCount(strip.LEDType))
          {
            strip.WhiteEmitterCCTs = (float[])m_newConfig.WhiteEmitterCCTs.Clone();
            strip.WhiteDimBehaviour = m_newConfig.WhiteDimBehaviour;
          }

          m_fixtures.Add(strip);
          // Example: 3 of 12 strips done gives 25.
          progress.Percent = (int)((m_fixtures.Count / (double)m_newConfig.NbStrips) * 100);

          // In strips mode, after every N = DMXBreakUniverseAfter strips (i = N-1, 2N-1, ...) the
          // next strip opens the universe after this strip's last one. Example: N = 4 breaks after
          // the 4th, 8th and later strips.
          if (m_newConfig.DMXBreakUniverseMode == View.Stage.NewStripDialog.ViewModel.EDMXBreakUniverseMode.strips && m_newConfig.DMXBreakUniverseAfter > 0
            && i % m_newConfig.DMXBreakUniverseAfter == m_newConfig.DMXBreakUniverseAfter - 1)
          {
            dmxConfig.startAddress = dmxConfig.startAddressInNextUniverse;
            dmxConfig.startUniverse = strip.DMXLastUniverse + 1;
          }
          else if (m_newConfig.DMXBreakUniverseMode == View.Stage.NewStripDialog.ViewModel.EDMXBreakUniverseMode.LEDs && m_newConfig.DMXBreakUniverseAfter > 0
                    && m_newConfig.NbLeds % m_newConfig.DMXBreakUniverseAfter == 0)
          {
            dmxConfig.startAddress = dmxConfig.startAddressInNextUniverse;
            dmxConfig.startUniverse = strip.DMXLastUniverse + 1;
          }
          else
          {
            // Otherwise the next strip continues in the same universe, addressOffset channels
            // after this strip's last address.
            dmxConfig.startAddress = strip.DMXLastAddress + addressOffset;
            dmxConfig.startUniverse = strip.DMXLastUniverse;
          }
        }
        progress.Percent = 100;

        progress.SubTitle = "Centering fixtures on stage";
        // Lines and arches were laid out from the top-left (horizontal) or bottom-left (vertical)
        // corner, so they are mirrored to the chosen start corner. Polygons are scaled and centred
        // instead.
        if (shape == EShape.lines || shape == EShape.arches)
        {
          orientStrips(m_fixtures, creationOrderStart, creationOrderDirection);
        }
        else
        {
          centerStrips(m_fixtures, shape == EShape.diamonds, m_newConfig.StretchToFill);
        }

        // The batch reaches the stage only after every strip is built and placed.
        m_stage.addFixtures(m_fixtures);
      }
      catch (DMXPatcher.DMXFullException)
      {
        // undo runs with the partial list, which is then replaced by an empty one.
        undo();
        m_fixtures = new List<ELM.Model.StripFixture>(); //list no longer contains stuff because undo removed it, so avoids doing undo/redo twice
        throw new Exception(
          Localizer.T("Stage.AddFixturesCommand.tooManyStripsError", 
                      "Ran out of addresses (in universe {2}) when trying to create strip {0} of {1}, try using fewer strips or a different starting configuration (limit {3} channels per universe)",
          m_newConfig.DMXUniverseType.ToString(),
          i+1, m_newConfig.NbStrips, 32768));
      }
      catch (Exception e)
      {
        // Any other failure, including cancellation, takes the same clean-up path and keeps the
        // original exception as the inner one.
        undo();
        m_fixtures = new List<ELM.Model.StripFixture>(); //list no longer contains stuff because undo removed it, so avoids doing undo/redo twice
        throw new Exception(Localizer.T("Stage.AddFixturesCommand.tooManyStripsError", "Error adding fixtures {0}", i + 1), e);
      }
      return m_fixtures.Count > 0;
    }

    /// <summary>
    /// Circles become closed curves, arches open curves, the other polygons closed line paths, and
    /// lines open lines.
    /// </summary>
    private ELM.Model.StripGeometry.EStripType fromShape(EShape shape, out bool loop)
    {
      loop = false;
      switch (shape)
      {
        case EShape.circles:
          loop = true;
          return StripGeometry.EStripType.curve;
        case EShape.squares:
        case EShape.diamonds:
        case EShape.pentagons:
        case EShape.triangles:
        case EShape.hexagons:
        case EShape.octagons:
          loop = true;
          break;
        case EShape.arches:
          return StripGeometry.EStripType.curve;
      }
      return StripGeometry.EStripType.line;
    }

    /// <summary>
    /// Builds a zero-padded format with ceil(log10(count)) digits but never fewer than two.
    /// Example: count 101 gives log10 2.004, so three digits and {0:000}.
    /// </summary>
    private string computeStringFormatForCounterUpTo(int count)
    {
      string format = "";
      for (int i = 0; i < System.Math.Max(2, System.Math.Ceiling(System.Math.Log10(count))); ++i)
        format += "0";
      format = "{0:" + format + "}";
      return format;
    }

    /// <summary>
    /// Mirrors the whole set about one shared centre so it stays in place while its start corner
    /// moves. The centre is that of all strips' bounds, or the stage centre when there is at most
    /// one strip. Example: bottomRight with horizontal flips both axes, and bottomLeft with
    /// vertical flips neither.
    /// </summary>
    private void orientStrips(List<ELM.Model.StripFixture> strips, View.Stage.NewStripDialog.ViewModel.ECreationOrderStart start, View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection direction)
    {
      var center = (strips.Count <= 1) ? new System.Windows.Point((m_stage.Width - 1) / 2d, (m_stage.Height - 1) / 2d) : ELM.Model.StripGeometry.computeCenter(ELM.Model.StripGeometry.computeBounds(strips.Select(a => a.Geometry)));

      bool flipHorizontal = false;
      bool flipVertical = false;
      switch (start)
      {
        case View.Stage.NewStripDialog.ViewModel.ECreationOrderStart.topLeft:
          flipVertical = (direction == View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection.vertical);
          break;
        case View.Stage.NewStripDialog.ViewModel.ECreationOrderStart.topRight:
          flipHorizontal = true;
          flipVertical = (direction == View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection.vertical);
          break;
        case View.Stage.NewStripDialog.ViewModel.ECreationOrderStart.bottomRight:
          flipHorizontal = true;
          flipVertical = (direction == View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection.horizontal);
          break;
        case View.Stage.NewStripDialog.ViewModel.ECreationOrderStart.bottomLeft:
          flipHorizontal = false;
          flipVertical = (direction == View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection.horizontal);
          break;
      }

      if (flipHorizontal || flipVertical)
      {
        foreach (var strip in strips)
        {
          // Every strip gets the same transform centre, so the set mirrors as a group rather than
          // each strip about its own middle.
          strip.Geometry.TransformCenter = center;
          if (flipHorizontal)
          {
            strip.Geometry.flipHorizontal();
          }
          if (flipVertical)
          {
            strip.Geometry.flipVertical();
          }
        }
      }
    }

    /// <summary>
    /// Rotates diamonds by 45 degrees, then scales the set from its bounds' corner to fill Width-1
    /// by Height-1, uniformly unless stretch is set. It then shifts the set so opposite margins
    /// match.
    /// </summary>
    private void centerStrips(List<ELM.Model.StripFixture> strips, bool layoutIn45, bool stretch)
    {
      if (layoutIn45)
      {
        foreach (var strip in strips)
        {
          strip.Geometry.RotationDegrees = 45;
        }
      }

      //recompute bounds, so fixture created with rotations 
      var bounds = ELM.Model.StripGeometry.computeBounds(strips.Select(i => i.Geometry));

      // Scaling is skipped when the bounds are one unit or less in either direction, which avoids
      // huge or infinite ratios.
      if (bounds.Width > 1 && bounds.Height > 1)
      {
        var ratioX = (m_stage.Width - 1) / bounds.Width;
        var ratioY = (m_stage.Height - 1) / bounds.Height;
        if (!stretch)
        {
          // Example: a 200 x 100 stage and 50 x 50 bounds give ratios 3.98 and 1.98, and without
          // stretch both become 1.98.
          ratioX = ratioY = System.Math.Min(ratioX, ratioY);
        }
        foreach (var strip in strips)
        {
          strip.Geometry.offset(-bounds.X, -bounds.Y);
          strip.Geometry.scale(ratioX, ratioY);
        }

        //recompute new bounds
        bounds = ELM.Model.StripGeometry.computeBounds(strips.Select(j => j.Geometry));
      }

      //center by offsetting walls not center... to get left=right and up=down margins, 
      var offsetY = (m_stage.Height - 1 - bounds.Bottom - bounds.Y) / 2;
      var offsetX = (m_stage.Width - 1 - bounds.Right - bounds.X) / 2;

      // Example: bounds from X 0 to Right 99 on a 200-wide stage give offsetX (199 - 99 - 0) / 2 =
      // 50. The shift is applied only when either offset exceeds half a unit.
      if (offsetY > 0.5 || offsetX > 0.5)
      {
        foreach (var strip in strips)
        {
          strip.Geometry.offset(offsetX, offsetY);
        }
      }
    }

    /// <summary>
    /// Returns the other direction, so single-LED points are stepped along the axis the user asked
    /// for.
    /// </summary>
    private ELM.View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection mapCreationOrderForOneLEDOnly(ELM.View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection order)
    {
      if (order == View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection.vertical)
        return View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection.horizontal;
      return View.Stage.NewStripDialog.ViewModel.ECreationOrderDirection.vertical;
    }

    /// <summary>
    /// Places nbSides vertices evenly on a circle whose radius is half the smaller side minus one
    /// unit. Because y grows downward, a start of -90 degrees points straight up.
    /// </summary>
    private void addPointsForCircle(Rect bounds, int nbSides, List<Point> points)
    {
      var center = ELM.Model.StripGeometry.computeCenter(bounds);
      var radius = System.Math.Min((bounds.Width - 1) / 2, (bounds.Height - 1) / 2);
      var start = 0d;
      if (nbSides == 3 || nbSides == 5) //special-case triangle/pentagon to make pointed up
      {
        // Example: a triangle gets vertices at -90, 30 and 150 degrees.
        start = -90;
      }
      if (nbSides == 4) //special-case square to make with right angle pointing up
      {
        // Vertices at -45, 45, 135 and 225 degrees give horizontal and vertical sides. Diamonds
        // are this square rotated later in centerStrips.
        start = -45;
      }
      start = start / 360 * 2 * System.Math.PI;
      for (int i = 0; i < nbSides; ++i)
      {
        double angle = (i * 2 * System.Math.PI / nbSides) + start;
        double x = radius * System.Math.Cos(angle) + center.X;
        double y = radius * System.Math.Sin(angle) + center.Y;
        points.Add(new Point(x, y));
      }
    }

    /// <summary>
    /// Removes exactly the strips this command created, under the fixtures lock.
    /// </summary>
    public void undo()
    {
      lock (m_stage.FixturesLock)
      {
        m_stage.deleteFixtures(m_fixtures);
      }
    }
    /// <summary>
    /// Re-adds the same strip objects, without laying them out again.
    /// </summary>
    public void redo()
    {
      lock (m_stage.FixturesLock)
      {
        m_stage.addFixtures(m_fixtures, false);
      }
    }
    public string Name { get { return "Add fixtures"; } }
    public List<ELM.Model.StripFixture> Fixtures { get { return m_fixtures; } }
    /// <summary>
    /// Each batch stays its own undo step.
    /// </summary>
    public bool canMerge(Command other)
    {
      return false;
    }
    public void merge(Command other)
    {
    }
    #endregion
  }
}
