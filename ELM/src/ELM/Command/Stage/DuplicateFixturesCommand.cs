/*
 * Makes NbDuplicates chained copies of the selected fixtures. The first round clones the sources
 * and every later round clones the previous round's copies, so position offset, DMX offsets and
 * rotation build up round by round. Each copy gets a group name, a shifted universe and address,
 * and optionally a rotation about a shared centre. All copies reach the stage together at the end;
 * if anything throws, undo removes them and the list is emptied before the error is rethrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELM.Command.Stage
{
  public class DuplicateFixturesCommand : FixtureCommand, Command
  {
    private ELM.Model.Stage m_stage;
    private List<ELM.Model.StripFixture> m_fixtures;
    private ELM.View.Stage.DuplicateStripsDialog.ViewModel m_newConfig;
    private List<ELM.Model.StripFixture> m_sourcefixtures;

    public DuplicateFixturesCommand(ELM.Model.Stage stage, ELM.View.Stage.DuplicateStripsDialog.ViewModel newConfig, List<ELM.Model.StripFixture> sourcefixtures)
    {
      m_stage = stage;
      m_newConfig = newConfig;
      // Sources are copied into a new list, so later changes to the caller's list don't affect
      // this command.
      m_sourcefixtures = new List<ELM.Model.StripFixture>(sourcefixtures);
    }

    #region FixtureCommand
    public IEnumerable<StripFixture> OriginalFixtures => m_sourcefixtures;
    public IEnumerable<StripFixture> ModifiedFixtures
    {
      get
      {
        return m_fixtures;
      }
    }
    #endregion FixtureCommand

    #region Command
    public bool execute()
    {
      m_fixtures = new List<ELM.Model.StripFixture>();

      var translatedRotation = m_newConfig.Rotation;
      var addUniverseOffset = m_newConfig.DMXUniverseOffset;
      var addAddressOffset = m_newConfig.DMXAddressOffset;


      // A blank Group2 falls back to the default group key.
      string group2 = (m_newConfig.Group2 != "" ? m_newConfig.Group2 : "Fix.Dup.NewGroupDefault");
      int i = 0;
      try
      {
        for (i = 0; i < m_newConfig.NbDuplicates; ++i)
        {
          int j = 0;
          var newLastFixtures = new List<ELM.Model.StripFixture>();
          //find a new group name that does not already have some fixtures (in case of multi-dup)
          int groupIndex;
          string stringFormat = group2;
          // With several rounds, each round gets a group name not yet used by the stage's fixtures
          // or by earlier rounds.
          if (m_newConfig.NbDuplicates > 1)
          {
            stringFormat = View.ViewConstants.findUniqueItemName(group2, m_stage.Fixtures.Concat(m_fixtures).Select(a => a.Group2), out groupIndex);
          }

          foreach (var sourcefixture in m_sourcefixtures)
          {
            var newFixture = sourcefixture;
            if (i > 0)
            {
              // At source j of round i the list holds i*S + j copies, so this index, (i-1)*S + j,
              // is the same source's copy from the previous round. Example: 3 sources, round 1, j
              // = 2 gives index 2.
              newFixture = m_fixtures[m_fixtures.Count - m_sourcefixtures.Count];
            }
            var fixture = newFixture.clone(1.0, 1.0, m_newConfig.OffsetX, m_newConfig.OffsetY);
            if (m_newConfig.Group != "")
              fixture.Group = m_newConfig.Group;
            fixture.Group2 = stringFormat;

            fixture.DMXStartUniverse += addUniverseOffset;

            var nextAddress = fixture.DMXStartAddress + addAddressOffset;
            // If the shifted address passes 511 and the previous copy already ends in a later
            // universe, this copy goes right after that copy's last channel.
            if (nextAddress > 511 && m_fixtures.Any() && m_fixtures.Last().DMXLastUniverse > fixture.DMXStartUniverse)
            {
              //advance (to avoid address overlap) but not go back (to avoid losing channels)
              fixture.DMXStartUniverse = m_fixtures.Last().DMXLastUniverse;
              fixture.DMXStartAddress = m_fixtures.Last().DMXLastAddress + 1;
            }
            else
            {
              fixture.DMXStartAddress = nextAddress;
            }
            m_fixtures.Add(fixture);
            newLastFixtures.Add(fixture);
            ++j;
          }

          //offset rotation must happen after offsetting position of fixtures (in case of translating them while duplication and rotation simultaneously)
          if (translatedRotation != 0)
          {
            // If RotationCenter matches none of the options below, the centre stays at the origin
            // plus the custom offset.
            var center = new System.Windows.Point(0, 0);
            //not offset, no point in re-computing bounds
            var baseFixtures = (m_newConfig.OffsetX == 0 && m_newConfig.OffsetY == 0 ? m_sourcefixtures : newLastFixtures);
            if (m_newConfig.RotationCenter == View.Stage.DuplicateStripsDialog.ViewModel.ERotationCenter.strip)
            {
              var bounds = ELM.Model.StripGeometry.computeBounds(baseFixtures.Select(a => a.Geometry));
              center = ELM.Model.StripGeometry.computeCenter(bounds);
            }
            else if (m_newConfig.RotationCenter == View.Stage.DuplicateStripsDialog.ViewModel.ERotationCenter.start)
            {
              center = baseFixtures.First().Geometry.PointsOnPath.First();
            }
            else if (m_newConfig.RotationCenter == View.Stage.DuplicateStripsDialog.ViewModel.ERotationCenter.end)
            {
              center = baseFixtures.Last().Geometry.PointsOnPath.Last();
            }
            //apply custom offset to the rotation center
            center.Offset(m_newConfig.RotateOffsetCenterX, m_newConfig.RotateOffsetCenterY);
            // All copies of the round share one centre, so they turn as a group. The angle is
            // added to whatever rotation the clone carries.
            foreach (var fixture in newLastFixtures)
            {
              fixture.Geometry.TransformCenter = center;
              fixture.Geometry.RotationDegrees += translatedRotation;
            }
          }
        }
        // Copies reach the stage only after every round is built.
        m_stage.addFixtures(m_fixtures, false);
      }
      catch (Exception e)
      {
        undo();
        m_fixtures = new List<ELM.Model.StripFixture>(); //list no longer contains stuff because undo removed it, so avoids doing undo/redo twice
        throw new Exception(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Fix.Dup.Error", i + 1), e);
      }
      return m_fixtures.Count > 0;
    }

    /// <summary>
    /// undo and redo take no fixtures lock and act on the same copy objects.
    /// </summary>
    public void undo()
    {
      m_stage.deleteFixtures(m_fixtures);
    }
    public void redo()
    {
      m_stage.addFixtures(m_fixtures, false);
    }
    public string Name { get { return "Fix.Cmd.Dup"; } }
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
