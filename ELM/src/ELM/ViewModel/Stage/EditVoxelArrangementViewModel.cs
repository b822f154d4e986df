/*
 * Holds an editable copy of a voxel stage's DMX patch, wiring flags and slice count so a bound
 * view can change them, and writes them back to the stage only when apply runs. The constructor
 * copies the values from the stage. The setters clamp numeric input. Changing LED type, bit depth
 * or the per-strip universe flag raises a change notice for the channel footprint summary. apply
 * builds a fresh patch, calls repatch, and restores the earlier stage state if DMX space runs out.
 * The file also defines a record for one import diagnostic row.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using ELM.Model.Voxel;
using ELM.View;
using static ELM.Model.StripFixture;

namespace ELM.ViewModel.Stage
{
    /**
     * Changes the wiring + DMX patch of an already-built voxel rig in place,
     * including reversing the strip direction, which is a serpentine flip.
     */
    public sealed class EditVoxelArrangementViewModel : ObservableObject
    {
        private readonly VoxelStage m_stage;

        /// <summary>
        /// Built with null. The constructor seeds it from the stage's stored white emitter
        /// settings, and apply reads back its current CCTs and dim behaviour.
        /// </summary>
        public WhiteEmitterConfigVM White { get; } = new WhiteEmitterConfigVM(null);

        public EditVoxelArrangementViewModel(VoxelStage stage)
        {
            m_stage = stage;
            // A stage with no patching or wiring yet falls back to default configs, so every field
            // below still gets a value.
            VoxelDmxConfig patch = stage.Patching ?? new VoxelDmxConfig();
            VoxelWiringConfig wiring = stage.Wiring ?? new VoxelWiringConfig();

            m_ledType       = patch.LedType;
            m_bitDepth      = patch.BitDepth;
            White.setLedType(m_ledType);
            White.seed(patch.WhiteEmitterCCTs, patch.WhiteDimBehaviour);
            m_protocol      = patch.UniverseType;
            m_startUniverse = patch.StartUniverse;
            m_startAddress  = patch.StartAddress + 1; // DMX 1-based on screen
            m_serpentine    = wiring.Serpentine;
            m_newUniversePerStrip = wiring.NewUniversePerStrip;
            m_sliceCount    = stage.SliceCount;
        }

        public string Name { get { return m_stage.Name; } }

        public int FixtureCount { get { return m_stage.Fixtures.Count; } }

        /// <summary>
        /// Regroups the fixtures into strips on each read; the result is not cached.
        /// </summary>
        public int StripCount { get { return VoxelWiring.groupStrips(m_stage.Fixtures).Count; } }

        public string WiringSummary
        {
            get
            {
                var strips = VoxelWiring.groupStrips(m_stage.Fixtures);
                int total = m_stage.Fixtures.Count;
                // Returning early here also keeps min from reaching the text as int.MaxValue when
                // there are no strips.
                if (total == 0) return Localizer.T("No wiring yet", "Pas encore câblé");

                // Tracks the smallest and largest strip sizes. For example, strips of 10, 10 and 7
                // fixtures give "7–10", while strips that are all 10 give "10".
                int min = int.MaxValue, max = 0;
                foreach (var s in strips)
                {
                    if (s.Count < min) min = s.Count;
                    if (s.Count > max) max = s.Count;
                }
                string spread = min == max ? $"{min}" : $"{min}–{max}";
                // The axis comes from the stage's stored wiring, not from any field edited here.
                EVoxelAxis axis = (m_stage.Wiring ?? new VoxelWiringConfig()).RunAxis;
                return Localizer.T($"{total} fixtures in {strips.Count} strips of up to {spread} along {axis.ToString().ToUpperInvariant()}",
                                   $"{total} fixtures en {strips.Count} strips de {spread} max le long de l'axe {axis.ToString().ToUpperInvariant()}");
            }
        }

        public string FootprintSummary
        {
            get
            {
                int total = m_stage.Fixtures.Count;
                if (total == 0) return "";

                // Uses the edited LED type and bit depth, not the stage's stored patch, so the
                // summary previews the pending change.
                int channelsPerFixture = DMXPatcher.nbChannelsFor(m_ledType, m_bitDepth);
                long totalChannels = (long)channelsPerFixture * total;
                // The inner Max prevents division by zero. The outer Max keeps at least one
                // fixture per universe when a fixture needs more than 512 channels. For example, 4
                // channels per fixture gives 512 / 4 = 128 fixtures per universe.
                int fixturesPerUniverse = Math.Max(1, 512 / Math.Max(1, channelsPerFixture));
                // Ceiling division. For example, 300 fixtures at 128 per universe gives (300 +
                // 127) / 128 = 3 universes.
                long packedUniverses = (total + fixturesPerUniverse - 1) / fixturesPerUniverse;
                // Starting a new universe per strip needs at least one universe per strip. For
                // example, 5 strips that would pack into 3 universes report 5.
                long universes = m_newUniversePerStrip ? Math.Max(packedUniverses, StripCount) : packedUniverses;
                // The singular wording applies only when the count is exactly one.
                string englishFormat = universes == 1
                    ? "{0} channels per fixture = {1} channels; {2} universe"
                    : "{0} channels per fixture = {1} channels; {2} universes";
                string frenchFormat = universes == 1
                    ? "{0} canaux par fixture = {1} canaux ; {2} univers"
                    : "{0} canaux par fixture = {1} canaux ; {2} univers";
                return Localizer.T(englishFormat, frenchFormat,
                                   channelsPerFixture.ToString(),
                                   totalChannels.ToString("N0"),
                                   universes.ToString("N0"));
            }
        }

        /// <summary>
        /// Only the LED type, bit depth and per-strip universe setters call this, because those are
        /// the edited inputs the footprint reads.
        /// </summary>
        private void refreshFootprint()
        {
            OnPropertyChanged(nameof(FootprintSummary));
        }

        public Array LedTypes { get { return StripViewModel.LEDTypes; } }

        public Array Protocols { get { return Enum.GetValues(typeof(EDMXUniverseType)); } }

        private ELEDType m_ledType;

        public ELEDType LedType
        {
            get { return m_ledType; }
            set
            {
                if (SetProperty(ref m_ledType, value))
                {
                    // Keeps the white emitter editor in step with the new LED type before the
                    // footprint is recomputed.
                    White.setLedType(value);
                    refreshFootprint();
                }
            }
        }

        public Array BitDepths { get { return StripViewModel.BitDepths; } }

        private EBitDepth m_bitDepth;

        public EBitDepth BitDepth
        {
            get { return m_bitDepth; }
            set { if (SetProperty(ref m_bitDepth, value)) refreshFootprint(); }
        }

        private EDMXUniverseType m_protocol;

        public EDMXUniverseType Protocol
        {
            get { return m_protocol; }
            set { SetProperty(ref m_protocol, value); }
        }

        private bool m_serpentine;

        public bool Serpentine
        {
            get { return m_serpentine; }
            set { SetProperty(ref m_serpentine, value); }
        }

        private bool m_newUniversePerStrip;

        public bool NewUniversePerStrip
        {
            get { return m_newUniversePerStrip; }
            set { if (SetProperty(ref m_newUniversePerStrip, value)) refreshFootprint(); }
        }

        private int m_startUniverse;

        public int StartUniverse
        {
            get { return m_startUniverse; }
            // Negative universes are raised to 0.
            set { SetProperty(ref m_startUniverse, Math.Max(0, value)); }
        }

        private int m_startAddress;

        public int StartAddress
        {
            get { return m_startAddress; }
            // Kept in the one-based range 1 to 512. For example, 0 becomes 1 and 600 becomes 512.
            set { SetProperty(ref m_startAddress, Math.Min(512, Math.Max(1, value))); }
        }

        private int m_sliceCount;

        public int SliceCount
        {
            get { return m_sliceCount; }
            // At least one slice.
            set { SetProperty(ref m_sliceCount, Math.Max(1, value)); }
        }

        /**
         * DMXFullException propagates to the caller unchanged. repatch may have
         * already mutated the stage part-way, so its patching, wiring and slice
         * count are rolled back before rethrowing.
         */
        public void apply()
        {
            VoxelDmxConfig patch = new VoxelDmxConfig
            {
                LedType      = m_ledType,
                BitDepth     = m_bitDepth,
                UniverseType = m_protocol,
                StartUniverse = m_startUniverse,
                StartAddress = Math.Max(0, m_startAddress - 1),
                WhiteEmitterCCTs   = White.EmitterCCTs,
                WhiteDimBehaviour = White.DimBehaviour,
            };

            // Snapshot taken before any change to the stage, so the catch below can restore it.
            VoxelDmxConfig oldPatching = m_stage.Patching;
            VoxelWiringConfig oldWiring = m_stage.Wiring;
            int oldSliceCount = m_stage.SliceCount;

            // The slice count is written before repatch runs, which is why it is also part of the
            // rollback.
            m_stage.SliceCount = m_sliceCount;
            try
            {
                m_stage.repatch(patch, m_serpentine, m_newUniversePerStrip);
            }
            catch (DMXPatcher.DMXFullException)
            {
                m_stage.Patching = oldPatching;
                m_stage.Wiring = oldWiring;
                m_stage.SliceCount = oldSliceCount;
                // A bare throw keeps the original exception and its stack for the caller.
                throw;
            }
        }
    }

    /**
     * One import diagnostic, already resolved to a glyph + severity.
     */
    public sealed class ImportDiagnosticViewModel
    {
        public string Glyph { get; init; }
        public string Title { get; init; }
        public string Fix { get; init; }
        public string Count { get; init; }
        public string Rows { get; init; }
        public bool IsError { get; init; }

        /// <summary>
        /// False when Rows is null or empty.
        /// </summary>
        public bool HasRows { get { return !string.IsNullOrEmpty(Rows); } }
    }
}
