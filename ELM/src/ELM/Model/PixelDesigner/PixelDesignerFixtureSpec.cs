/*
 * Holds one validated pixel string resolved into a DMX config, stage points, 3D pixel positions
 * and one DMX start address per pixel, and turns it into scene fixtures. CreateFixture builds a
 * single strip fixture over the stage points, drawn as a line when the source is a polyline and as
 * separate points otherwise. CreateVoxelFixtures instead builds one LED voxel fixture per pixel,
 * each with its own one-LED config at that pixel's address. Both paths label their fixtures with
 * the same tree group and tree name derived from the source.
 */
using ELM.Model.Voxel;
using System.Collections.Generic;

namespace ELM.Model.PixelDesigner
{
    /// <summary>Validated pixel fixture with its DMX config, stage points, pixel positions and per-pixel start addresses.</summary>
    public sealed class PixelDesignerFixtureSpec
    {
        internal PixelDesignerFixtureSpec(PixelDesignerValidatedString source, DMXPatcher.Config dmxConfig,
            IReadOnlyList<System.Windows.Point> stagePoints, IReadOnlyList<System.Windows.Media.Media3D.Point3D> pixels,
            IReadOnlyList<DMXAddress> addresses)
        {
            Source = source; DmxConfig = dmxConfig; StagePoints = stagePoints; Pixels = pixels; Addresses = addresses;
        }
        /// <summary>Validated string this fixture was built from.</summary>
        public PixelDesignerValidatedString Source { get; }
        /// <summary>DMX config of the whole fixture.</summary>
        public DMXPatcher.Config DmxConfig { get; }
        public IReadOnlyList<System.Windows.Point> StagePoints { get; }
        public IReadOnlyList<System.Windows.Media.Media3D.Point3D> Pixels { get; }
        /// <summary>
        /// CreateVoxelFixtures indexes this list in step with Pixels, so it must hold at least as
        /// many entries as Pixels or that method throws.
        /// </summary>
        public IReadOnlyList<DMXAddress> Addresses { get; }
        /// <summary>
        /// Falls back from the group to the controller name and then to an empty string, so the
        /// tree group is never null.
        /// </summary>
        string TreeGroup => Source.Group ?? Source.ControllerName ?? "";
        string TreeName { get {
            // If either the output or the controller name is missing, the plain source name is
            // used; otherwise the output number is placed between two strings from awe.jlw and
            // appended to the name.
            if (Source.Output is null || Source.ControllerName is null) return Source.Name;
            return $"{Source.Name}{(global::awe.jlw(141366))}{Source.Output}{(global::awe.jlw(141373))}";
        } }
        /// <summary>Builds a strip fixture from the stage points.</summary>
        public StripFixture CreateFixture() => new StripFixture(DmxConfig, Source.Protocol, [.. StagePoints],
            Source.IsPolyline ? StripGeometry.EStripType.line : StripGeometry.EStripType.points, false)
            { Group2 = TreeGroup, Group = TreeName };
        /// <summary>Builds one voxel LED fixture per pixel, each with its own DMX address.</summary>
        public List<VoxelFixture> CreateVoxelFixtures(EVoxelAxis axis, int runIndex)
        {
            List<VoxelFixture>
                fixtures = new List<VoxelFixture>(Pixels.Count);
            for (int i = 0; i < Pixels.Count; i++)
            {
                // Keeps the fixture's LED type and bit depth but limits the config to one LED
                // starting at this pixel's own universe and address, so each voxel addresses only
                // its own channels.
                DMXPatcher.Config
                    pixelConfig = new DMXPatcher.Config
                    {
                        ledType = DmxConfig.ledType,
                        bitDepth = DmxConfig.bitDepth,
                        nbLeds = 1,
                        startUniverse = Addresses[i].Universe,
                        startAddress = Addresses[i].Address,
                        addressOffset = 1
                    };
                VoxelFixture fixture =
                    VoxelFixtureBuilder.buildLed(Pixels[i], axis, pixelConfig, Source.Protocol, runIndex);
                // These are the same labels CreateFixture sets, so strip and voxel fixtures from
                // one source land in the same tree position.
                fixture.Authoring.Group2 = TreeGroup;
                fixture.Authoring.Group = TreeName;
                fixtures.Add(fixture);
            }

            return fixtures;
        }
    }
}
