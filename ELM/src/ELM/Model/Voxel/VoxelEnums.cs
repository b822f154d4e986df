namespace ELM.Model.Voxel
{
    /// <summary>
    /// Lower-case axis names; any text form of an axis uses these exact spellings.
    /// </summary>
    public enum EVoxelAxis
    {
        x,
        y,
        z
    }
    public enum EVoxelPixelShape { square, round, soft, dome }
    public enum EVoxelEmission { all, front, back }
    public enum EVoxelTestPattern
    {
        Off,
        Solid,
        SweepX,
        SweepY,
        SweepZ,
        Position,
        Universe,
        Chase,
        Locate
    }

    /// <summary>
    /// MissingColumn is the zero value, so a default rule reads as MissingColumn.
    /// </summary>
    public enum EVoxelCsvRule
    {
        /// <summary>A required column is absent from the header row.</summary>
        MissingColumn,
        /// <summary>A structurally broken line.</summary>
        MalformedRow,
        /// <summary>A cell that will not parse as the number its column requires.</summary>
        BadNumber,
        /// <summary>A protocol name outside the fixed vocabulary.</summary>
        UnknownProtocol,
        /// <summary>A pixel-type name outside the fixed vocabulary.</summary>
        UnknownPixelType,
        /// <summary>A wire-depth number outside the fixed vocabulary.</summary>
        UnknownBitDepth,
        UniverseOutOfRange,
        AddressOutOfRange,
        PatchOverrunsUniverse,
        OverlappingAddresses,
        DuplicateStripOrder,
        NoRows,
        TooManyLeds,
        RetiredPixelType,
        PatchGap,
        MixedProtocolsOnRun,
        CollidesWithStage,
        CoincidentPositions,
        OrderGap,
        RigIsFlat,
        UnknownColumn,
        ManyLeds,
        ManySlices
    }

    public enum EVoxelCsvScaleMode
    {
        FitLargestSide,
        Multiplier
    }

    /// <summary>
    /// Error is the zero value, so a default severity reads as Error.
    /// </summary>
    public enum EVoxelCsvSeverity
    {
        Error,
        Warning
    }
}
