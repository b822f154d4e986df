namespace ELM.Model.Voxel
{
<<<<<<< HEAD
	/// <summary>
	/// The texts, tokens and formats the voxel CSV import reads; each is the plain text its name spells,
	/// the header and protocol aliases in the lower case the import matches without regard to case.
	/// </summary>
	internal static class Strings
	{
		internal static class R
		{
			public const string Quote_0001 = "0.###";
			public const string Quote_16 = "16";
			public const string Quote_16_1 = "16";
			public const string Quote_74162 = "//";
			public const string Quote_8 = "8";
			public const string Quote_8_1 = "8";
			public const string Quote_ACommaNotAMeasureAsDotsPosition = " (a comma is not a decimal mark: write positions with dots)";
			public const string Quote_ADDR = "addr";
			public const string Quote_ARTNET = "art-net";
			public const string Quote_ASingleWhiteChannynessIsStoredAsRgbW = "A single white channel is stored as RGBW.";
			public const string Quote_AddALineOfXValuesInUniversePerChannel = "Add a line of x, y, z values with protocol, universe and address per LED.";
			public const string Quote_AddressX = " address ";
			public const string Quote_AlsoListedOnLineUThisLedIsPatched = " is also listed on line ";
			public const string Quote_AndTheTextureStopsScalingFromThereEachExtraImag = "and the texture stops scaling from there: each extra image costs memory.";
			public const string Quote_ArtNet = "art net";
			public const string Quote_Artnet = "artnet";
			public const string Quote_ArtnetDns = "Art-Net";
			public const string Quote_ArtnetUniversesRunFrom0The32767NoOffsetApplies = "Art-Net universes run from 0 to 32767; no offset applies.";
			public const string Quote_BIT = "bit";
			public const string Quote_BIT16 = "bit16";
			public const string Quote_BIT8 = "bit8";
			public const string Quote_BitDepth = "\" is not a bit depth";
			public const string Quote_BothAtXupSpace = " are both at x ";
			public const string Quote_BothWillWriteToTheSameDmxChannels = ": both will write to the same DMX channels.";
			public const string Quote_COLOR = "color";
			public const string Quote_ChannelsClose = " channels)";
			public const string Quote_ChannelsRunPastTheUniverse = "Channels run past the universe";
			public const string Quote_ChannelsSpace = " channels. ";
			public const string Quote_ChannelsXYXLeaveHoleBetweenTheRunsBeforeAnSoTheDesignerMos = "Channels left as a hole between the runs; check the patch so the designer meant it.";
			public const string Quote_CheckResultReadItAsX02nUnitsToTheRightA = "Check the cell: it should be a number, in units to the right, up and forward.";
			public const string Quote_CoincidentClose = ")";
			public const string Quote_CoincidentLine = "Line ";
			public const string Quote_CollisionUniverse = " universe ";
			public const string Quote_Comma = ", ";
			public const string Quote_CountFormat = "N0";
			public const string Quote_Dash = "-";
			public const string Quote_DataIsX = " data is ";
			public const string Quote_DmxAddress = "DMX address";
			public const string Quote_DmxAddressXIsNotInARange1_MustBeBetween1And512 = "DMX address is not in range: it must be between 1 and ";
			public const string Quote_DmxChannelsOverlapOn = "DMX channels overlap on ";
			public const string Quote_DontHaveOutColumnExampleX = ": the file doesn't have that column.";
			public const string Quote_DrawingItLooksComplicatedOnlyThePlacementWorksBu = "Drawing it may be slow; the placement works but the monitor may lag.";
			public const string Quote_DuplicateLine = "Line ";
			public const string Quote_DuplicateOrder = ", order ";
			public const string Quote_DuplicateOrderValue = "Duplicate order value";
			public const string Quote_DuplicateStrip = ": strip ";
			public const string Quote_E131 = "e131";
			public const string Quote_E131Sacn = "e1.31";
			public const string Quote_EitherMoveOneOfThemOrChangeItsAddressWhicheverYou = "Either move one of them or change its address, whichever you meant: ";
			public const string Quote_EmptyThatCellsDefaultSpace = "Empty cells take their default. ";
			public const string Quote_EveryLedIsRenderedAsAnInstanceOfTheSameTriangleThat = "Every LED is rendered as an instance of the same shape; the most is ";
			public const string Quote_ExtendsPastChannelY = " extends past channel 512: ";
			public const string Quote_GiveOneOfTheRowsADifferentOrderThisManyNumbersIn = "Give one of the rows a different order number in this strip.";
			public const string Quote_GiveTheLedsOnItCleanSequentialNumbersFromSo = "Give the LEDs on it clean sequential numbers from 1.";
			public const string Quote_GiveThem2CUnlessTheyReallyAreOneContinuousRunIn = "Give them two strips, unless they really are one continuous run.";
			public const string Quote_HasTheValueOfTokenSpace = " has the value ";
			public const string Quote_HeaderColumnIsIgnoredSpace = "\" header column is ignored ";
			public const string Quote_HowItsWrittenOnTheNodeOnTheController = ", as it is written on the node or the controller.";
			public const string Quote_ImagesTail = " images.";
			public const string Quote_IsAIsInTheArtnetLedWallPosition = " is the same for every LED, as in an LED wall.";
			public const string Quote_IsARetiredFormat = "\" is a retired format";
			public const string Quote_ItMustBeOneOfTheFixturesList = "It must be one of ";
			public const string Quote_KINET1 = "kinet1";
			public const string Quote_KINET2 = "kinet2";
			public const string Quote_KINETV1 = "kinetv1";
			public const string Quote_KINETV2 = "kinetv2";
			public const string Quote_KiNetV1 = "KiNet v1";
			public const string Quote_KiNetV2 = "KiNet v2";
			public const string Quote_LastUsableAddressIs = "The last usable address is ";
			public const string Quote_LedTypeBitsSeparator = " ";
			public const string Quote_LedsVeryLarge = "A very large rig: ";
			public const string Quote_LedsVeryLargeTail = " LEDs";
			public const string Quote_MixedStrip = "Strip ";
			public const string Quote_MixedUses = " uses ";
			public const string Quote_NETWORK = "network";
			public const string Quote_Needs = " needs ";
			public const string Quote_OfATheseAreCE = " of these are ";
			public const string Quote_OfAreHeaderCells = " of them are header cells";
			public const string Quote_OneStripMixesTwoProtocols = "One strip mixes two protocols";
			public const string Quote_OpsColonSpaceDmxAddressXNnot = ": DMX address not in range: ";
			public const string Quote_OpsColonSpaceRow = ": ";
			public const string Quote_OpsColonSpaceUniverseSNIsXOutside = ": universe outside the range: ";
			public const string Quote_OpsColonSpaceUnrecognized = ": unrecognized protocol \"";
			public const string Quote_OpsColonSpaceUnrecognizedAddress = ": unrecognized address \"";
			public const string Quote_OpsColonSpaceUnrecognizedBitDepth = ": unrecognized bit depth \"";
			public const string Quote_OpsColonSpaceUnrecognizedPixelType = ": unrecognized pixel type \"";
			public const string Quote_OpsColonSpaceUnrecognizedUniverse = ": unrecognized universe \"";
			public const string Quote_OpsColonSpaceXStripSOrderdDIsAlsoLedOnLineYOne = ": is also the LED on line ";
			public const string Quote_OrderGapJumpsFrom = ": order jumps from ";
			public const string Quote_OrderGapStrip = "Strip ";
			public const string Quote_OrderGapTo = " to ";
			public const string Quote_OverlapAddress = " address ";
			public const string Quote_OverlapAlreadyUsedByLine = " already used by line ";
			public const string Quote_OverlapChannels = " channels ";
			public const string Quote_OverlapDash = "-";
			public const string Quote_OverlapFixTail = ".";
			public const string Quote_OverlapLine = "Line ";
			public const string Quote_OverlapSeparator = ": ";
			public const string Quote_OverlapType = " type ";
			public const string Quote_OverlapUniverse = " universe ";
			public const string Quote_POS1 = "pos1";
			public const string Quote_POS2 = "pos2";
			public const string Quote_POS3 = "pos3";
			public const string Quote_PatchGapChannels = "channels ";
			public const string Quote_PatchGapColon = ": ";
			public const string Quote_PatchGapDash = "-";
			public const string Quote_PatchGapUnused = " unused";
			public const string Quote_PatchHasALargeGap = "Patch has a large gap";
			public const string Quote_PatchOrderSkipsANumber = "Patch order skips a number";
			public const string Quote_PixelType = "\" is not a pixel type";
			public const string Quote_PlanesButOnly = " planes, but only ";
			public const string Quote_PositionRepeated = "Position repeated";
			public const string Quote_Protocol = "\" is not a protocol";
			public const string Quote_ProtocolMustBeOneOf = "The protocol must be one of ";
			public const string Quote_Quote = "\"";
			public const string Quote_RenameTheColumnToXYZProtocolIfYouMeanedOneOfThemO = "Rename the column to x, y, z, protocol, universe, address, type or bits if you meant one of them.";
			public const string Quote_RequiredColumnXMissingSpace = "Required column missing: ";
			public const string Quote_RequiredColumnsXXXAndYMissingSpace = "Required columns missing: ";
			public const string Quote_RigIsFlatOnOnePlane = "Rig is flat on one plane";
			public const string Quote_RowOfEfieldsNDonTFillThe6ColumnsTheHeaderNamed = "Row has fewer fields than the columns the header named";
			public const string Quote_RowPrefix = "Row ";
			public const string Quote_SACN = "sacn";
			public const string Quote_SacnAlias = "streaming acn";
			public const string Quote_SacnE131 = "sACN (E1.31)";
			public const string Quote_SlicesSpace = " slices. ";
			public const string Quote_SortTheValuesYouDeliberatelyListedTheSameOneTwice = "Sort out the values, unless you deliberately listed the same one twice.";
			public const string Quote_SpaceHasHeaderButNotOneDataRowSpace = " has a header but not one data row ";
			public const string Quote_SpaceIsEmpty = " is empty";
			public const string Quote_SpaceavsKSpace = " and ";
			public const string Quote_SpaceySpace = " y ";
			public const string Quote_TheLedsListAreNotFormedIntoAVolumeAxisXHolds = "The LEDs listed are not formed into a volume: axis ";
			public const string Quote_TheListHasAGapInNumberingOrTheAddressIsWrong = "The list has a gap in numbering or the address is wrong.";
			public const string Quote_TheUniverseAsTheApplicationShowsIt = "The universe as the application shows it.";
			public const string Quote_ThereIsNoZeroTheFirstChannelIsAddress1Applica = "There is no zero: the first channel is address 1.";
			public const string Quote_ThisTowerWouldBeCutInto0ImagesTheShaderTexturesAreFi = "This tower would be cut into ";
			public const string Quote_ToX = " to ";
			public const string Quote_TooManyLedsFixTail = " LEDs.";
			public const string Quote_TooManyLedsThis = "Too many LEDs: ";
			public const string Quote_TooManyLedsTitleTail = " in this file";
			public const string Quote_U = " U";
			public const string Quote_UNIVERS = "univers";
			public const string Quote_Universe = "Universe";
			public const string Quote_UniverseIsAlreadyInUse = " is already in use";
			public const string Quote_UniverseS = " universe ";
			public const string Quote_UniverseStartsAtX = " universes start at ";
			public const string Quote_UniverseX = " universe ";
			public const string Quote_UniverseX2 = " universe ";
			public const string Quote_UniverseXBelongsTo = "The universe belongs to ";
			public const string Quote_UniverseXIsAlreadyPatchedByThisRig = "The universe is already patched by this rig.";
			public const string Quote_Unrecognized = "Unrecognized \"";
			public const string Quote_Use8Or16 = "Use 8 or 16.";
			public const string Quote_UseAValueInThatRangeOrChooseADifferentOffset = "; use a value in that range or choose a different offset.";
			public const string Quote_ValueOfTokenSpaceItShouldBe = "\" is not the value it should be";
			public const string Quote_WithoutPositionPieceDataHowItSHardToSayWhereAnLIsOrWhat = "Without position data it's hard to say where an LED is or what it is.";
			public const string Quote_X = "x";
			public const string Quote_XX = "#";
			public const string Quote_Y = "y";
			public const string Quote_Z = "z";
			public const string ReturnErrorImportVox = "Nothing to import";
			public const string RevalidateSliceCount_TheLedsLieOn0PlanesButSThisRig = "The LEDs lie on ";
			public const string UniverseOutsideTheUniverseRangeOfTS = " universe outside the range ";
		}
	}
=======
    /// <summary>
    /// The texts and tokens the voxel CSV import reads by name: its messages and hints, and the
    /// protocol, column and bit-depth spellings a file may use.
    /// </summary>
    internal static class Strings
    {
        internal static class R
        {
            public static string Quote_0001 => "0.###";

            public static string Quote_16 => "16";

            public static string Quote_16_1 => "16";

            public static string Quote_74162 => "#";

            public static string Quote_8 => "8";

            public static string Quote_8_1 => "8";

            public static string Quote_ACommaNotAMeasureAsDotsPosition => "A comma not a measure as dots position";

            public static string Quote_ADDR => "addr";

            public static string Quote_ARTNET => "art net";

            public static string Quote_ASingleWhiteChannynessIsStoredAsRgbW => "A single white channyness is stored as rgb w";

            public static string Quote_AddALineOfXValuesInUniversePerChannel => "Add a line of x values in universe per channel";

            public static string Quote_AddressX => "Address x";

            public static string Quote_AlsoListedOnLineUThisLedIsPatched => "Also listed on line u this led is patched";

            public static string Quote_AndTheTextureStopsScalingFromThereEachExtraImag => "And the texture stops scaling from there each extra imag";

            public static string Quote_ArtNet => "art_net";

            public static string Quote_Artnet => "artnet";

            public static string Quote_ArtnetDns => "Art-Net";

            public static string Quote_ArtnetUniversesRunFrom0The32767NoOffsetApplies => "Artnet universes run from 0 the 32767 no offset applies";

            public static string Quote_BIT => "bit";

            public static string Quote_BIT16 => "bit16";

            public static string Quote_BIT8 => "bit8";

            public static string Quote_BitDepth => "Bit depth";

            public static string Quote_BothAtXupSpace => "Both at xup ";

            public static string Quote_BothWillWriteToTheSameDmxChannels => "Both will write to the same dmx channels";

            public static string Quote_COLOR => "color";

            public static string Quote_ChannelsClose => "Channels close";

            public static string Quote_ChannelsRunPastTheUniverse => "Channels run past the universe";

            public static string Quote_ChannelsSpace => "Channels ";

            public static string Quote_ChannelsXYXLeaveHoleBetweenTheRunsBeforeAnSoTheDesignerMos => "Channels xyx leave hole between the runs before an so the designer mos";

            public static string Quote_CheckResultReadItAsX02nUnitsToTheRightA => "Check result read it as x 02 n units to the right a";

            public static string Quote_CoincidentClose => "Coincident close";

            public static string Quote_CoincidentLine => "Coincident line";

            public static string Quote_CollisionUniverse => "Collision universe";

            public static string Quote_Comma => ", ";

            public static string Quote_CountFormat => "N0";

            public static string Quote_Dash => "-";

            public static string Quote_DataIsX => "Data is x";

            public static string Quote_DmxAddress => "Dmx address";

            public static string Quote_DmxAddressXIsNotInARange1_MustBeBetween1And512 => "Dmx address x is not in a range 1 must be between 1 and 512";

            public static string Quote_DmxChannelsOverlapOn => "Dmx channels overlap on";

            public static string Quote_DontHaveOutColumnExampleX => "Dont have out column example x";

            public static string Quote_DrawingItLooksComplicatedOnlyThePlacementWorksBu => "Drawing it looks complicated only the placement works bu";

            public static string Quote_DuplicateLine => "Duplicate line";

            public static string Quote_DuplicateOrder => "Duplicate order";

            public static string Quote_DuplicateOrderValue => "Duplicate order value";

            public static string Quote_DuplicateStrip => "Duplicate strip";

            public static string Quote_E131 => "e131";

            public static string Quote_E131Sacn => "e1.31";

            public static string Quote_EitherMoveOneOfThemOrChangeItsAddressWhicheverYou => "Either move one of them or change its address whichever you";

            public static string Quote_EmptyThatCellsDefaultSpace => "Empty that cells default ";

            public static string Quote_EveryLedIsRenderedAsAnInstanceOfTheSameTriangleThat => "Every led is rendered as an instance of the same triangle that";

            public static string Quote_ExtendsPastChannelY => "Extends past channel y";

            public static string Quote_GiveOneOfTheRowsADifferentOrderThisManyNumbersIn => "Give one of the rows a different order this many numbers in";

            public static string Quote_GiveTheLedsOnItCleanSequentialNumbersFromSo => "Give the leds on it clean sequential numbers from so";

            public static string Quote_GiveThem2CUnlessTheyReallyAreOneContinuousRunIn => "Give them 2 c unless they really are one continuous run in";

            public static string Quote_HasTheValueOfTokenSpace => "Has the value of token ";

            public static string Quote_HeaderColumnIsIgnoredSpace => "Header column is ignored ";

            public static string Quote_HowItsWrittenOnTheNodeOnTheController => "How its written on the node on the controller";

            public static string Quote_ImagesTail => "Images tail";

            public static string Quote_IsAIsInTheArtnetLedWallPosition => "Is a is in the artnet led wall position";

            public static string Quote_IsARetiredFormat => "Is a retired format";

            public static string Quote_ItMustBeOneOfTheFixturesList => "It must be one of the fixtures list";

            public static string Quote_KINET1 => "kinet1";

            public static string Quote_KINET2 => "kinet2";

            public static string Quote_KINETV1 => "kinetv1";

            public static string Quote_KINETV2 => "kinetv2";

            public static string Quote_KiNetV1 => "KiNet v1";

            public static string Quote_KiNetV2 => "KiNet v2";

            public static string Quote_LastUsableAddressIs => "Last usable address is";

            public static string Quote_LedTypeBitsSeparator => "Led type bits separator";

            public static string Quote_LedsVeryLarge => "Leds very large";

            public static string Quote_LedsVeryLargeTail => "Leds very large tail";

            public static string Quote_MixedStrip => "Mixed strip";

            public static string Quote_MixedUses => "Mixed uses";

            public static string Quote_NETWORK => "network";

            public static string Quote_Needs => "Needs";

            public static string Quote_OfATheseAreCE => "Of a these are ce";

            public static string Quote_OfAreHeaderCells => "Of are header cells";

            public static string Quote_OneStripMixesTwoProtocols => "One strip mixes two protocols";

            public static string Quote_OpsColonSpaceDmxAddressXNnot => "Ops: dmx address x nnot";

            public static string Quote_OpsColonSpaceRow => "Ops: row";

            public static string Quote_OpsColonSpaceUniverseSNIsXOutside => "Ops: universe sn is x outside";

            public static string Quote_OpsColonSpaceUnrecognized => "Ops: unrecognized";

            public static string Quote_OpsColonSpaceUnrecognizedAddress => "Ops: unrecognized address";

            public static string Quote_OpsColonSpaceUnrecognizedBitDepth => "Ops: unrecognized bit depth";

            public static string Quote_OpsColonSpaceUnrecognizedPixelType => "Ops: unrecognized pixel type";

            public static string Quote_OpsColonSpaceUnrecognizedUniverse => "Ops: unrecognized universe";

            public static string Quote_OpsColonSpaceXStripSOrderdDIsAlsoLedOnLineYOne => "Ops: x strip s orderd d is also led on line y one";

            public static string Quote_OrderGapJumpsFrom => "Order gap jumps from";

            public static string Quote_OrderGapStrip => "Order gap strip";

            public static string Quote_OrderGapTo => "Order gap to";

            public static string Quote_OverlapAddress => "Overlap address";

            public static string Quote_OverlapAlreadyUsedByLine => "Overlap already used by line";

            public static string Quote_OverlapChannels => "Overlap channels";

            public static string Quote_OverlapDash => "Overlap dash";

            public static string Quote_OverlapFixTail => "Overlap fix tail";

            public static string Quote_OverlapLine => "Overlap line";

            public static string Quote_OverlapSeparator => "Overlap separator";

            public static string Quote_OverlapType => "Overlap type";

            public static string Quote_OverlapUniverse => "Overlap universe";

            public static string Quote_POS1 => "pos1";

            public static string Quote_POS2 => "pos2";

            public static string Quote_POS3 => "pos3";

            public static string Quote_PatchGapChannels => "Patch gap channels";

            public static string Quote_PatchGapColon => "Patch gap:";

            public static string Quote_PatchGapDash => "Patch gap dash";

            public static string Quote_PatchGapUnused => "Patch gap unused";

            public static string Quote_PatchHasALargeGap => "Patch has a large gap";

            public static string Quote_PatchOrderSkipsANumber => "Patch order skips a number";

            public static string Quote_PixelType => "Pixel type";

            public static string Quote_PlanesButOnly => "Planes but only";

            public static string Quote_PositionRepeated => "Position repeated";

            public static string Quote_Protocol => "Protocol";

            public static string Quote_ProtocolMustBeOneOf => "Protocol must be one of";

            public static string Quote_Quote => "\"";

            public static string Quote_RenameTheColumnToXYZProtocolIfYouMeanedOneOfThemO => "Rename the column to xyz protocol if you meaned one of them o";

            public static string Quote_RequiredColumnXMissingSpace => "Required column x missing ";

            public static string Quote_RequiredColumnsXXXAndYMissingSpace => "Required columns xxx and y missing ";

            public static string Quote_RigIsFlatOnOnePlane => "Rig is flat on one plane";

            public static string Quote_RowOfEfieldsNDonTFillThe6ColumnsTheHeaderNamed => "Row of efields n don t fill the 6 columns the header named";

            public static string Quote_RowPrefix => "Row prefix";

            public static string Quote_SACN => "sacn";

            public static string Quote_SacnAlias => "streaming acn";

            public static string Quote_SacnE131 => "sACN (E1.31)";

            public static string Quote_SlicesSpace => "Slices ";

            public static string Quote_SortTheValuesYouDeliberatelyListedTheSameOneTwice => "Sort the values you deliberately listed the same one twice";

            public static string Quote_SpaceHasHeaderButNotOneDataRowSpace => " Has header but not one data row ";

            public static string Quote_SpaceIsEmpty => " Is empty";

            public static string Quote_SpaceavsKSpace => " Avs k ";

            public static string Quote_SpaceySpace => " Y ";

            public static string Quote_TheLedsListAreNotFormedIntoAVolumeAxisXHolds => "The leds list are not formed into a volume axis x holds";

            public static string Quote_TheListHasAGapInNumberingOrTheAddressIsWrong => "The list has a gap in numbering or the address is wrong";

            public static string Quote_TheUniverseAsTheApplicationShowsIt => "The universe as the application shows it";

            public static string Quote_ThereIsNoZeroTheFirstChannelIsAddress1Applica => "There is no zero the first channel is address 1 applica";

            public static string Quote_ThisTowerWouldBeCutInto0ImagesTheShaderTexturesAreFi => "This tower would be cut into 0 images the shader textures are fi";

            public static string Quote_ToX => "To x";

            public static string Quote_TooManyLedsFixTail => "Too many leds fix tail";

            public static string Quote_TooManyLedsThis => "Too many leds this";

            public static string Quote_TooManyLedsTitleTail => "Too many leds title tail";

            public static string Quote_U => " U";

            public static string Quote_UNIVERS => "univers";

            public static string Quote_Universe => "Universe";

            public static string Quote_UniverseIsAlreadyInUse => "Universe is already in use";

            public static string Quote_UniverseS => "Universe s";

            public static string Quote_UniverseStartsAtX => "Universe starts at x";

            public static string Quote_UniverseX => "Universe x";

            public static string Quote_UniverseX2 => "Universe x 2";

            public static string Quote_UniverseXBelongsTo => "Universe x belongs to";

            public static string Quote_UniverseXIsAlreadyPatchedByThisRig => "Universe x is already patched by this rig";

            public static string Quote_Unrecognized => "Unrecognized";

            public static string Quote_Use8Or16 => "Use 8 or 16";

            public static string Quote_UseAValueInThatRangeOrChooseADifferentOffset => "Use a value in that range or choose a different offset";

            public static string Quote_ValueOfTokenSpaceItShouldBe => "Value of token it should be";

            public static string Quote_WithoutPositionPieceDataHowItSHardToSayWhereAnLIsOrWhat => "Without position piece data how it s hard to say where an l is or what";

            public static string Quote_X => "X";

            public static string Quote_XX => "//";

            public static string Quote_Y => "Y";

            public static string Quote_Z => "Z";

            public static string ReturnErrorImportVox => "Return error import vox";

            public static string RevalidateSliceCount_TheLedsLieOn0PlanesButSThisRig => "The leds lie on 0 planes but s this rig";

            public static string UniverseOutsideTheUniverseRangeOfTS => "Universe outside the universe range of ts";
        }
    }
>>>>>>> h/start
}
