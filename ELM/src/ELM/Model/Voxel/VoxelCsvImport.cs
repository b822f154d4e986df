using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Media.Media3D;

namespace ELM.Model.Voxel
{
	/// <summary>
	/// Imports an LED layout from a CSV file. One row is one LED; columns carry its position, its
	/// DMX output and its pixel format. Headers are matched by name, case-insensitively and in any
	/// order; blank lines and comment lines are skipped.
	///
	/// The columns x, y, z, protocol, universe, address, type and bits are required; strip, order
	/// and name are optional. Without a strip column, consecutive channels on one output form one
	/// strip; without an order column, patch order is row order.
	///
	/// Problems are collected and grouped by rule:
	///   - a missing required column, a short row, or a value that will not parse or is out of range — error;
	///   - one DMX channel used twice — error;
	///   - two rows with one strip and order — error;
	///   - more LEDs than can be handled — error;
	///   - a retired pixel type — warning;
	///   - two rows at one position — warning;
	///   - a strip whose patch order skips a number — warning;
	///   - one strip that mixes protocols — warning;
	///   - a large gap in a universe's patch — warning;
	///   - a flat rig — warning;
	///   - a universe already in use — warning;
	///   - many LEDs — warning;
	///   - a tower cut into more slices than is worth it — warning.
	/// </summary>
	public static class VoxelCsvImport
	{
		public const int MAX_SAMPLE_ROWS  = 5;
		public const int MAX_LEDS         = 200000;
		public const int WARN_LEDS        = 20000;
		public const int WARN_SLICES      = 48;
		private const int PATCH_GAP_THRESHOLD = 12;

		// Column names. Matching is case-insensitive.
		private const string COL_X        = "x";
		private const string COL_Y        = "y";
		private const string COL_Z        = "z";
		private const string COL_PROTOCOL = "protocol";
		private const string COL_UNIVERSE = "universe";
		private const string COL_ADDRESS  = "address";
		private const string COL_TYPE     = "type";
		private const string COL_BITS     = "bits";
		private const string COL_STRIP    = "strip";
		private const string COL_ORDER    = "order";
		private const string COL_NAME     = "name";

		/// <summary>The protocols a CSV may name, for the import dialog's hint.</summary>
		public static string acceptedProtocols ()
		{
			return "artnet, sacn, kinetv1, kinetv2";
		}

		/// <summary>The pixel types a CSV may name, for the import dialog's hint.</summary>
		public static string acceptedPixelTypes ()
		{
			return string.Join(", ", LIVE_TYPES.Select(a => a.ToString()));
		}

		/// <summary>
		/// Parses <paramref name="lines"/> and returns what it described — the LEDs, positioned and
		/// patched — and everything wrong with it.
		/// </summary>
		public static VoxelCsvResult parse (IEnumerable<string> lines, VoxelCsvOptions options = null)
		{
			options = options ?? new VoxelCsvOptions();

			VoxelCsvResult  result = new VoxelCsvResult();
			DiagnosticCollector diags  = new DiagnosticCollector();

			List<Record>    rows = tokenize(lines);
			if (rows.Count == 0)
			{
				diags.add(EVoxelCsvRule.NoRows, EVoxelCsvSeverity.Error, "",
					Strings.R.Quote_SpaceIsEmpty, Strings.R.ReturnErrorImportVox, null, countsRow: true);
				result.Diagnostics.AddRange(diags.build());
				return result;
			}

			// The first content row is the header.
			Record header = rows[0];
			Dictionary<string, int> columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

			for (int i = 0; i < header.Fields.Length; i++)
			{
				string name = (header.Fields[i] ?? "").Trim();
				if (name.Length == 0)
					continue;

				// With a duplicated header name, the first column wins; later copies are ignored
				// for reading but still count toward the row width.
				if (!columns.ContainsKey(name))
					columns[name] = i;

				if (!KNOWN_COLUMNS.Contains(name))
				{
					diags.add(EVoxelCsvRule.UnknownColumn, EVoxelCsvSeverity.Warning, name,
						Strings.R.Quote_Unrecognized + name + Strings.R.Quote_HeaderColumnIsIgnoredSpace,
						Strings.R.Quote_RenameTheColumnToXYZProtocolIfYouMeanedOneOfThemO, null, countsRow: false);
				}
			}

			// Aliases in KNOWN_COLUMNS only silence the unknown-column warning. A required name
			// must still be present under its own name.
			List<string> missing = REQUIRED_COLUMNS.Where(a => !columns.ContainsKey(a)).ToList();
			if (missing.Count > 0)
			{
				diags.add(EVoxelCsvRule.MissingColumn, EVoxelCsvSeverity.Error, "",
					missing.Count == 1
						? Strings.R.Quote_RequiredColumnXMissingSpace + missing[0] + Strings.R.Quote_DontHaveOutColumnExampleX
						: Strings.R.Quote_RequiredColumnsXXXAndYMissingSpace + string.Join(Strings.R.Quote_Comma, missing),
					Strings.R.Quote_WithoutPositionPieceDataHowItSHardToSayWhereAnLIsOrWhat, null, countsRow: false);
				result.Diagnostics.AddRange(diags.build());
				return result;
			}

			// Parse every row. A row that fails to parse is rejected and parsing continues.
			List<VoxelCsvLed> leds  = new List<VoxelCsvLed>(rows.Count - 1);
			int rejected = 0;

			for (int r = 1; r < rows.Count; r++)
			{
				VoxelCsvLed     led = parseRow(rows[r], columns, options, diags, out bool fatal);
				if (fatal || led == null)
				{
					rejected++;
					continue;
				}
				leds.Add(led);
			}

			result.RejectedRows = rejected;

			if (leds.Count == 0)
			{
				// If every row was rejected, the per-row errors already explain why; the no-data
				// error is added only when nothing else was reported.
				if (!diags.hasErrors)
					diags.add(EVoxelCsvRule.NoRows, EVoxelCsvSeverity.Error, "", Strings.R.Quote_SpaceHasHeaderButNotOneDataRowSpace, Strings.R.Quote_AddALineOfXValuesInUniversePerChannel, null, countsRow: false);

				result.Diagnostics.AddRange(diags.build());
				return result;
			}

			// Without a strip column, contiguous channels on one output are one strip.
			if (!columns.ContainsKey(COL_STRIP))
				inferStrips(leds);

			// Without an order column, patch order is row order.
			assignMissingOrder(leds, columns.ContainsKey(COL_ORDER));

			// Strips ordered, rows into patch order.
			leds = leds.OrderBy(a => a.Strip).ThenBy(a => a.Order).ThenBy(a => a.Line).ToList();

			// Positions moved to the origin and scaled.
			measureAndScale(leds, options, result);

			// Whole-file validation.
			validateOverlaps          (leds, diags);
			validateDuplicateStripOrder(leds, diags);
			validateCoincidentPositions(leds, diags);
			validateOrderGaps         (leds, diags);
			validateMixedProtocols    (leds, diags);
			validatePatchGaps         (leds, diags);
			validateFlatRig           (leds, result, diags);
			validateCollisions        (leds, options, diags);
			validateCount             (leds, diags);
			validateSliceCount        (leds, options, diags);

			result.Leds.AddRange(leds);
			result.Diagnostics.AddRange(diags.build());
			return result;
		}

		// ---------------------------------------------------------------- rows

		/// <summary>
		/// Parses one row. Returns null and sets <paramref name="fatal"/> when the row cannot be
		/// built; the reason is recorded in <paramref name="diags"/>.
		/// </summary>
		private static VoxelCsvLed parseRow (Record rec, Dictionary<string, int> columns,
		                                     VoxelCsvOptions options, DiagnosticCollector diags, out bool fatal)
		{
			fatal = true;

			string field (string name)
			{
				int index;
				if (!columns.TryGetValue(name, out index))
					return "";
				return (rec.Fields[index] ?? "").Trim();
			}

			// The width is set by the rightmost header column, including unknown ones, so a row
			// must reach it even when the unknown cell is never read.
			int width = columns.Values.Max() + 1;
			if (rec.Fields.Length < width)
			{
				diags.add(EVoxelCsvRule.MalformedRow, EVoxelCsvSeverity.Error, "", Strings.R.Quote_RowOfEfieldsNDonTFillThe6ColumnsTheHeaderNamed, Strings.R.Quote_EmptyThatCellsDefaultSpace, Strings.R.Quote_RowPrefix + rec.Line + Strings.R.Quote_OpsColonSpaceRow + rec.Fields.Length + Strings.R.Quote_OfAreHeaderCells + width + Strings.R.Quote_OfATheseAreCE, countsRow: true);
				return null;
			}

			VoxelCsvLed led = new VoxelCsvLed { Line = rec.Line };

			// Coordinates.
			double x, y, z;
			if (!tryCoord(field(COL_X), out x) || !tryCoord(field(COL_Y), out y) || !tryCoord(field(COL_Z), out z))
			{
				// The failing axis is found again by reparsing, in the same x, y, z order the
				// condition short-circuits in.
				string bad = !tryCoord(field(COL_X), out _) ? COL_X : !tryCoord(field(COL_Y), out _) ? COL_Y : COL_Z;
				string token  = field(bad);
				diags.add(EVoxelCsvRule.BadNumber, EVoxelCsvSeverity.Error, bad,
					Strings.R.Quote_Quote + bad + Strings.R.Quote_ValueOfTokenSpaceItShouldBe,
					Strings.R.Quote_CheckResultReadItAsX02nUnitsToTheRightA,
					Strings.R.Quote_RowPrefix + rec.Line + Strings.R.Quote_OpsColonSpaceRow + bad + Strings.R.Quote_HasTheValueOfTokenSpace + token + Strings.R.Quote_ACommaNotAMeasureAsDotsPosition, countsRow: true);
				return null;
			}
			led.Position = new Point3D(x, y, z);

			// DMX output.
			string protoToken = field(COL_PROTOCOL);
			StripFixture.EDMXUniverseType protocol;
			// Dashes are removed before the lookup so hyphenated spellings match the same table
			// entries.
			if (!PROTOCOLS.TryGetValue(protoToken.Replace(Strings.R.Quote_Dash, "", StringComparison.Ordinal), out protocol))
			{
				diags.add(EVoxelCsvRule.UnknownProtocol, EVoxelCsvSeverity.Error, protoToken,
					Strings.R.Quote_Quote + protoToken + Strings.R.Quote_Protocol,
					Strings.R.Quote_ProtocolMustBeOneOf + acceptedProtocols() + Strings.R.Quote_HowItsWrittenOnTheNodeOnTheController,
					Strings.R.Quote_RowPrefix + rec.Line + Strings.R.Quote_OpsColonSpaceUnrecognized + protoToken + Strings.R.Quote_ACommaNotAMeasureAsDotsPosition, countsRow: true);
				return null;
			}
			led.Protocol = protocol;

			string typeToken = field(COL_TYPE);
			StripFixture.ELEDType ledType;
			bool legacy;
			if (!tryPixelType(typeToken, out ledType, out legacy))
			{
				diags.add(EVoxelCsvRule.UnknownPixelType, EVoxelCsvSeverity.Error, typeToken,
					Strings.R.Quote_Quote + typeToken + Strings.R.Quote_PixelType,
					Strings.R.Quote_ItMustBeOneOfTheFixturesList + acceptedPixelTypes() + Strings.R.Quote_HowItsWrittenOnTheNodeOnTheController,
					Strings.R.Quote_RowPrefix + rec.Line + Strings.R.Quote_OpsColonSpaceUnrecognizedPixelType + typeToken + Strings.R.Quote_ACommaNotAMeasureAsDotsPosition, countsRow: true);
				return null;
			}
			if (legacy)
			{
				diags.add(EVoxelCsvRule.RetiredPixelType, EVoxelCsvSeverity.Warning, typeToken,
					Strings.R.Quote_Quote + ledType + Strings.R.Quote_IsARetiredFormat, Strings.R.Quote_ASingleWhiteChannynessIsStoredAsRgbW, null, countsRow: true);
			}
			led.LedType = ledType;

			string bitsToken = field(COL_BITS);
			StripFixture.EBitDepth bits;
			if (!tryBitDepth(bitsToken, out bits))
			{
				diags.add(EVoxelCsvRule.UnknownBitDepth, EVoxelCsvSeverity.Error, bitsToken,
					Strings.R.Quote_Quote + bitsToken + Strings.R.Quote_BitDepth,
					Strings.R.Quote_Use8Or16,
					Strings.R.Quote_RowPrefix + rec.Line + Strings.R.Quote_OpsColonSpaceUnrecognizedBitDepth + bitsToken + Strings.R.Quote_ACommaNotAMeasureAsDotsPosition, countsRow: true);
				return null;
			}
			led.BitDepth = bits;
			led.Channels = DMXPatcher.nbChannelsFor(ledType, bits);

			string universeToken = field(COL_UNIVERSE);
			int universe;
			if (!int.TryParse(universeToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out universe))
			{
				diags.add(EVoxelCsvRule.BadNumber, EVoxelCsvSeverity.Error, COL_UNIVERSE,
					Strings.R.Quote_Universe,
					Strings.R.Quote_TheUniverseAsTheApplicationShowsIt,
					Strings.R.Quote_RowPrefix + rec.Line + Strings.R.Quote_OpsColonSpaceUnrecognizedUniverse + universeToken + Strings.R.Quote_ACommaNotAMeasureAsDotsPosition, countsRow: true);
				return null;
			}

			// Universes are validated and stored relative to the protocol's floor. For example,
			// with an sACN offset of 1, display universe 1 becomes internal 0, and the accepted
			// range is 1..32768.
			int floor  = universeFloor(protocol, options.AcnUniverseDisplayOffset);
			int ceiling = floor + 32768 - 1;
			if (universe < floor || universe > ceiling)
			{
				diags.add(EVoxelCsvRule.UniverseOutOfRange, EVoxelCsvSeverity.Error, protocol.ToString(),
					displayName(protocol) + Strings.R.UniverseOutsideTheUniverseRangeOfTS + floor + Strings.R.Quote_ToX + ceiling,
					floor != 0
						? displayName(protocol) + Strings.R.Quote_UniverseStartsAtX + floor + Strings.R.Quote_UseAValueInThatRangeOrChooseADifferentOffset
						: Strings.R.Quote_ArtnetUniversesRunFrom0The32767NoOffsetApplies,
					Strings.R.Quote_RowPrefix + rec.Line + Strings.R.Quote_OpsColonSpaceUniverseSNIsXOutside + universe, countsRow: true);
				return null;
			}

			led.DisplayUniverse    = universe;
			// Overlap and collision checks work on this zero-based value; messages show
			// DisplayUniverse.
			led.InternalUniverse   = universe - floor;

			// DMX address.
			string addressToken = field(COL_ADDRESS);
			int address;
			if (!int.TryParse(addressToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out address))
			{
				diags.add(EVoxelCsvRule.BadNumber, EVoxelCsvSeverity.Error, COL_ADDRESS,
					Strings.R.Quote_DmxAddress,
					Strings.R.Quote_ThereIsNoZeroTheFirstChannelIsAddress1Applica,
					Strings.R.Quote_RowPrefix + rec.Line + Strings.R.Quote_OpsColonSpaceUnrecognizedAddress + addressToken + Strings.R.Quote_ACommaNotAMeasureAsDotsPosition, countsRow: true);
				return null;
			}
			if (address < 1 || address > 512)
			{
				diags.add(EVoxelCsvRule.AddressOutOfRange, EVoxelCsvSeverity.Error, "",
					Strings.R.Quote_DmxAddressXIsNotInARange1_MustBeBetween1And512 + 512, Strings.R.Quote_TheListHasAGapInNumberingOrTheAddressIsWrong,
					Strings.R.Quote_RowPrefix + rec.Line + Strings.R.Quote_OpsColonSpaceDmxAddressXNnot + address, countsRow: true);
				return null;
			}
			// The LED needs Channels consecutive slots starting at address. For example, a
			// 4-channel type at address 509 uses 509..512 and fits; at 510 it would need 513 and
			// is rejected. The last usable address is 512 - Channels + 1.
			if (address - 1 + led.Channels > 512)
			{
				diags.add(EVoxelCsvRule.PatchOverrunsUniverse, EVoxelCsvSeverity.Error, ledType.ToString(),
					Strings.R.Quote_ChannelsRunPastTheUniverse,
					ledType + Strings.R.Quote_LedTypeBitsSeparator + bitsLabel(bits) + Strings.R.Quote_DataIsX + led.Channels + Strings.R.Quote_ChannelsSpace + Strings.R.Quote_LastUsableAddressIs + (512 - led.Channels + 1) + Strings.R.Quote_HowItsWrittenOnTheNodeOnTheController,
					Strings.R.Quote_RowPrefix + rec.Line + Strings.R.Quote_OpsColonSpaceRow + displayName(protocol) + Strings.R.Quote_UniverseX + universe + Strings.R.Quote_AddressX + address + Strings.R.Quote_OpsColonSpaceRow + Strings.R.Quote_ExtendsPastChannelY + ledType + Strings.R.Quote_Needs + led.Channels + Strings.R.Quote_ChannelsClose, countsRow: true);
				return null;
			}
			led.Address = address;

			// Optional columns.
			if (columns.ContainsKey(COL_STRIP))
			{
				// An unparsable strip or order cell is silently left at its default rather than
				// rejecting the row.
				int strip;
				if (int.TryParse(field(COL_STRIP), NumberStyles.Integer, CultureInfo.InvariantCulture, out strip))
					led.Strip = strip;
			}
			if (columns.ContainsKey(COL_ORDER))
			{
				int order;
				if (int.TryParse(field(COL_ORDER), NumberStyles.Integer, CultureInfo.InvariantCulture, out order))
					led.Order = order;
			}

			led.Name = field(COL_NAME);

			fatal = false;
			return led;
		}

		// ---------------------------------------------------------------- inference and numbering

		/// <summary>
		/// Strips a file that has no <c>strip</c> column: a run of LEDs on one output, at
		/// consecutive addresses, is one strip.
		/// </summary>
		private static void inferStrips (List<VoxelCsvLed> leds)
		{
			int strip = 1;
			VoxelCsvLed previous = null;

			foreach (VoxelCsvLed led in leds)
			{
				if (previous != null)
				{
					// The strip continues only if this row starts right after the previous one's
					// last channel. For example, an RGB row at 1 (3 channels) continues into 4.
					// Any other address, universe or protocol starts a new strip.
					bool continues = led.Protocol == previous.Protocol
					                 && led.DisplayUniverse == previous.DisplayUniverse
					                 && led.Address == previous.Address + previous.Channels;
					if (!continues)
						strip++;
				}
				led.Strip      = strip;
				previous       = led;
			}
		}

		/// <summary>Numbers each LED's position along its strip, in the order the file listed it.</summary>
		private static void assignMissingOrder (List<VoxelCsvLed> leds, bool hasOrderColumn)
		{
			Dictionary<int, int> nextOnStrip = new Dictionary<int, int>();

			foreach (VoxelCsvLed led in leds)
			{
				// A parsed order of 0 or less counts as missing and is numbered. Numbering
				// continues from a per-strip counter that ignores explicit orders, so mixed files
				// can produce duplicates; those are reported afterwards.
				if (hasOrderColumn && led.Order > 0)
					continue;

				int index;
				nextOnStrip.TryGetValue(led.Strip, out index);
				index++;
				led.Order             = index;
				nextOnStrip[led.Strip] = index;
			}
		}

		// ---------------------------------------------------------------- scaling and reporting

		private static void measureAndScale (List<VoxelCsvLed> leds, VoxelCsvOptions options, VoxelCsvResult result)
		{
			double  minX =  double.MaxValue;
			double  minY =  double.MaxValue;
			double  minZ =  double.MaxValue;
			double  maxX = double.MinValue;
			double  maxY = double.MinValue;
			double  maxZ = double.MinValue;

			foreach (VoxelCsvLed led in leds)
			{
				Point3D p = led.Position;
				if (p.X < minX) minX = p.X;
				if (p.X > maxX) maxX = p.X;
				if (p.Y < minY) minY = p.Y;
				if (p.Y > maxY) maxY = p.Y;
				if (p.Z < minZ) minZ = p.Z;
				if (p.Z > maxZ) maxZ = p.Z;
			}

			// Max with 0 guards the empty case, where min is MaxValue and max is MinValue. parse
			// only calls this with at least one LED.
			double  sx = System.Math.Max(0d, maxX - minX);
			double  sy = System.Math.Max(0d, maxY - minY);
			double  sz = System.Math.Max(0d, maxZ - minZ);

			result.SourceExtents = new Vector3D(sx, sy, sz);

			double  longest = System.Math.Max(sx, System.Math.Max(sy, sz));

			double  scale;
			if (options.ScaleMode == EVoxelCsvScaleMode.Multiplier)
				scale = options.Multiplier > 0d ? options.Multiplier : 1d;
			else
				scale = longest > 0d && options.FitSize > 0d ? options.FitSize / longest : 1d;

			result.Scale = scale;

			foreach (VoxelCsvLed led in leds)
			{
				led.Position = new Point3D((led.Position.X - minX) * scale,
				                           (led.Position.Y - minY) * scale,
				                           (led.Position.Z - minZ) * scale);
			}

			result.Bounds = new Rect3D(0d, 0d, 0d, sx * scale, sy * scale, sz * scale);
		}

		// ---------------------------------------------------------------- validation

		/// <summary>Two channels may not claim the same DMX address.</summary>
		private static void validateOverlaps (List<VoxelCsvLed> leds, DiagnosticCollector diags)
		{
			// Keyed on the internal universe, not the display value, so two spellings of one sACN
			// universe under different offsets still collide.
			Dictionary<(StripFixture.EDMXUniverseType Protocol, int Internal), int[]> claimed =
				new Dictionary<(StripFixture.EDMXUniverseType, int), int[]>();

			// Walking in file order makes the earlier row the owner and the later row the one
			// reported, whatever the strip sort did to the list.
			foreach (VoxelCsvLed led in leds.OrderBy(a => a.Line))
			{
				var     key    = (led.Protocol, led.InternalUniverse);
				int[]   owners;
				if (!claimed.TryGetValue(key, out owners))
				{
					// Index 0 is never used, so the array holds channels 1..512 directly; a value
					// of 0 means unclaimed, which works because line numbers start at 1.
					owners = new int[513];					// 1-based
					claimed[key] = owners;
				}

				int     first  = led.Address;
				int     last   = led.Address + led.Channels - 1;

				int otherLine = 0;
				int conflict  = 0;
				for (int channel = first; channel <= last; channel++)
				{
					if (owners[channel] != 0)
					{
						otherLine = owners[channel];
						conflict  = channel;
						break;
					}
				}

				if (otherLine != 0)
				{
					diags.add(EVoxelCsvRule.OverlappingAddresses, EVoxelCsvSeverity.Error,
						led.Protocol + Strings.R.Quote_U + led.DisplayUniverse,
						Strings.R.Quote_DmxChannelsOverlapOn + displayName(led.Protocol) + Strings.R.Quote_UniverseX2 + led.DisplayUniverse,
						Strings.R.Quote_EitherMoveOneOfThemOrChangeItsAddressWhicheverYou + conflict + Strings.R.Quote_OverlapFixTail,
						Strings.R.Quote_OverlapLine + led.Line + Strings.R.Quote_OverlapSeparator + displayName(led.Protocol) + Strings.R.Quote_OverlapUniverse + led.DisplayUniverse + Strings.R.Quote_OverlapAddress + led.Address + Strings.R.Quote_OverlapSeparator + Strings.R.Quote_OverlapType + led.LedType + Strings.R.Quote_OverlapChannels + first + Strings.R.Quote_OverlapDash + last + Strings.R.Quote_OverlapAlreadyUsedByLine + otherLine, countsRow: true);
				}

				// Only unclaimed channels are taken, so the first row to claim a channel keeps it
				// and later overlaps keep pointing at that row.
				for (int channel = first; channel <= last; channel++)
				{
					if (owners[channel] == 0)
						owners[channel] = led.Line;
				}
			}
		}

		/// <summary>
		/// Two rows that claim one place along one strip.
		/// </summary>
		private static void validateDuplicateStripOrder (List<VoxelCsvLed> leds, DiagnosticCollector diags)
		{
			Dictionary<(int Strip, int Order), int> seen = new Dictionary<(int, int), int>();

			foreach (VoxelCsvLed led in leds.OrderBy(a => a.Line))
			{
				var key = (led.Strip, led.Order);
				int earlier;
				if (seen.TryGetValue(key, out earlier))
				{
					diags.add(EVoxelCsvRule.DuplicateStripOrder, EVoxelCsvSeverity.Error, "",
						Strings.R.Quote_DuplicateOrderValue,
						Strings.R.Quote_GiveOneOfTheRowsADifferentOrderThisManyNumbersIn,
						Strings.R.Quote_DuplicateLine + led.Line + Strings.R.Quote_DuplicateStrip + led.Strip + Strings.R.Quote_DuplicateOrder + led.Order + Strings.R.Quote_OpsColonSpaceXStripSOrderdDIsAlsoLedOnLineYOne + earlier, countsRow: true);
				}
				else
				{
					seen[key] = led.Line;
				}
			}
		}

		/// <summary>
		/// LEDs piled onto one coordinate draw on top of each other. Warning, not error: both are
		/// still patched.
		/// </summary>
		private static void validateCoincidentPositions (List<VoxelCsvLed> leds, DiagnosticCollector diags)
		{
			// Exact double equality is used, so positions that differ by rounding are not counted
			// as coincident.
			Dictionary<(double, double, double), int> seen = new Dictionary<(double, double, double), int>();

			foreach (VoxelCsvLed led in leds.OrderBy(a => a.Line))
			{
				var key = (led.Position.X, led.Position.Y, led.Position.Z);
				int earlier;
				if (seen.TryGetValue(key, out earlier))
				{
					diags.add(EVoxelCsvRule.CoincidentPositions, EVoxelCsvSeverity.Warning, "",
						Strings.R.Quote_PositionRepeated,
						Strings.R.Quote_SortTheValuesYouDeliberatelyListedTheSameOneTwice,
						Strings.R.Quote_CoincidentLine + led.Line + Strings.R.Quote_BothAtXupSpace + fmt(led.Position.X) + Strings.R.Quote_SpaceySpace + fmt(led.Position.Y) + Strings.R.Quote_SpaceySpace + fmt(led.Position.Z) + Strings.R.Quote_CoincidentClose + Strings.R.Quote_AlsoListedOnLineUThisLedIsPatched + earlier, countsRow: true);
				}
				else
				{
					seen[key] = led.Line;
				}
			}
		}

		/// <summary>
		/// A strip whose patch order skips a number. Reported once per strip, at the first gap.
		/// </summary>
		private static void validateOrderGaps (List<VoxelCsvLed> leds, DiagnosticCollector diags)
		{
			foreach (IGrouping<int, VoxelCsvLed> strip in leds.GroupBy(a => a.Strip))
			{
				List<VoxelCsvLed> inOrder = strip.OrderBy(a => a.Order).ToList();

				for (int i = 1; i < inOrder.Count; i++)
				{
					// Because sorting is by Order, duplicates (equal neighbours) are not gaps
					// here; they are reported by validateDuplicateStripOrder.
					if (inOrder[i].Order > inOrder[i - 1].Order + 1)
					{
						diags.add(EVoxelCsvRule.OrderGap, EVoxelCsvSeverity.Warning, "",
							Strings.R.Quote_PatchOrderSkipsANumber,
							Strings.R.Quote_GiveTheLedsOnItCleanSequentialNumbersFromSo,
							Strings.R.Quote_OrderGapStrip + strip.Key + Strings.R.Quote_OrderGapJumpsFrom + inOrder[i - 1].Order + Strings.R.Quote_OrderGapTo + inOrder[i].Order, countsRow: true);
						break;
					}
				}
			}
		}

		/// <summary>
		/// One strip is one output type — Artnet, sACN or a KiNet. A strip that lists two
		/// protocols is likely two strips that were given one number.
		/// </summary>
		private static void validateMixedProtocols (List<VoxelCsvLed> leds, DiagnosticCollector diags)
		{
			foreach (IGrouping<int, VoxelCsvLed> strip in leds.GroupBy(a => a.Strip))
			{
				List<StripFixture.EDMXUniverseType> protocols = strip.Select(a => a.Protocol).Distinct().ToList();
				if (protocols.Count > 1)
				{
					diags.add(EVoxelCsvRule.MixedProtocolsOnRun, EVoxelCsvSeverity.Warning, "",
						Strings.R.Quote_OneStripMixesTwoProtocols,
						Strings.R.Quote_GiveThem2CUnlessTheyReallyAreOneContinuousRunIn,
						Strings.R.Quote_MixedStrip + strip.Key + Strings.R.Quote_MixedUses + string.Join(Strings.R.Quote_SpaceavsKSpace, protocols.Select(displayName)), countsRow: true);
				}
			}
		}

		/// <summary>
		/// Within one universe, more than <see cref="PATCH_GAP_THRESHOLD"/> unused channels between
		/// patched ones.
		/// </summary>
		private static void validatePatchGaps (List<VoxelCsvLed> leds, DiagnosticCollector diags)
		{
			// The display universe is part of the key only so the message can show it; within one
			// parse, internal and display map one to one per protocol.
			foreach (IGrouping<(StripFixture.EDMXUniverseType, int, int), VoxelCsvLed> universe in leds.GroupBy(a => (a.Protocol, a.InternalUniverse, a.DisplayUniverse)))
			{
				List<(int First, int Last)> extents = universe.Select(a => (a.Address, a.Address + a.Channels - 1)).OrderBy(a => a.Item1).ToList();
				// reachedTo is the first channel after everything patched so far. It starts at the
				// lowest address, so unused channels below the first LED never count as a gap.
				int reachedTo = extents[0].Item1;

				foreach ((int First, int Last) in extents)
				{
					// A gap is reported only when more than PATCH_GAP_THRESHOLD channels sit
					// unused. For example, with reachedTo 10 and the next run at 23, channels
					// 10..22 (13 of them) are reported, while a run starting at 22 is not.
					if (First > reachedTo + PATCH_GAP_THRESHOLD)
					{
						diags.add(EVoxelCsvRule.PatchGap, EVoxelCsvSeverity.Warning, "",
							Strings.R.Quote_PatchHasALargeGap,
							Strings.R.Quote_ChannelsXYXLeaveHoleBetweenTheRunsBeforeAnSoTheDesignerMos,
							displayName(universe.Key.Item1) + Strings.R.Quote_UniverseS + universe.Key.Item3 + Strings.R.Quote_PatchGapColon + Strings.R.Quote_PatchGapChannels + reachedTo + Strings.R.Quote_PatchGapDash + (First - 1) + Strings.R.Quote_PatchGapUnused, countsRow: true);
					}
					// Max keeps an overlapping or nested earlier run from pulling the reach back.
					reachedTo = System.Math.Max(reachedTo, Last + 1);
				}
			}
		}

		/// <summary>The layout has no depth along at least one axis.</summary>
		private static void validateFlatRig (List<VoxelCsvLed> leds, VoxelCsvResult result, DiagnosticCollector diags)
		{
			if (leds.Count < 2)
				return;

			Vector3D extents = result.SourceExtents;
			// If all three extents are zero, every LED shares one point; that is reported by the
			// coincident-position check, not here.
			if (extents.X <= 0 && extents.Y <= 0 && extents.Z <= 0)
				return;

			// At least one zero extent: the LEDs lie on a plane or a line.
			int flatCount = (extents.X == 0 ? 1 : 0) + (extents.Y == 0 ? 1 : 0) + (extents.Z == 0 ? 1 : 0);
			if (flatCount < 1)
				return;

			// Only the first flat axis, in x, y, z order, is named, even when the rig is a line.
			string flatAxis = extents.X == 0 ? Strings.R.Quote_X : extents.Y == 0 ? Strings.R.Quote_Y : Strings.R.Quote_Z;

			diags.add(EVoxelCsvRule.RigIsFlat, EVoxelCsvSeverity.Warning, "",
				Strings.R.Quote_RigIsFlatOnOnePlane,
				Strings.R.Quote_TheLedsListAreNotFormedIntoAVolumeAxisXHolds + flatAxis + Strings.R.Quote_IsAIsInTheArtnetLedWallPosition, null, countsRow: false);
		}

		/// <summary>
		/// A universe this file patches that is already in use, as reported by the options.
		/// </summary>
		private static void validateCollisions (List<VoxelCsvLed> leds, VoxelCsvOptions options, DiagnosticCollector diags)
		{
			if (options.UniversesInUse == null || options.UniversesInUse.Count == 0)
				return;

			foreach ((StripFixture.EDMXUniverseType Protocol, int Internal, int Display) used in leds.Select(a => (a.Protocol, a.InternalUniverse, a.DisplayUniverse)).Distinct())
			{
				if (!options.UniversesInUse.Contains((used.Protocol, used.Internal)))
					continue;

				string stage = options.StageNameForUniverse?.Invoke(used.Protocol, used.Internal);

				diags.add(EVoxelCsvRule.CollidesWithStage, EVoxelCsvSeverity.Warning, "",
					displayName(used.Protocol) + Strings.R.Quote_CollisionUniverse + used.Display + Strings.R.Quote_UniverseIsAlreadyInUse,
					string.IsNullOrEmpty(stage)
						? Strings.R.Quote_UniverseXIsAlreadyPatchedByThisRig
						: Strings.R.Quote_UniverseXBelongsTo + stage + Strings.R.Quote_BothWillWriteToTheSameDmxChannels, null, countsRow: false);
			}
		}

		private static void validateCount (List<VoxelCsvLed> leds, DiagnosticCollector diags)
		{
			if (leds.Count > MAX_LEDS)
			{
				diags.add(EVoxelCsvRule.TooManyLeds, EVoxelCsvSeverity.Error, "",
					Strings.R.Quote_TooManyLedsThis + leds.Count.ToString(Strings.R.Quote_CountFormat) + Strings.R.Quote_TooManyLedsTitleTail,
					Strings.R.Quote_EveryLedIsRenderedAsAnInstanceOfTheSameTriangleThat + MAX_LEDS.ToString(Strings.R.Quote_CountFormat) + Strings.R.Quote_TooManyLedsFixTail, null, countsRow: false);
			}
			else if (leds.Count > WARN_LEDS)
			{
				diags.add(EVoxelCsvRule.ManyLeds, EVoxelCsvSeverity.Warning, "",
					Strings.R.Quote_LedsVeryLarge + leds.Count.ToString(Strings.R.Quote_CountFormat) + Strings.R.Quote_LedsVeryLargeTail,
					Strings.R.Quote_DrawingItLooksComplicatedOnlyThePlacementWorksBu, null, countsRow: false);
			}
		}

		/// <summary>
		/// The slice count a file needs: an explicit choice wins, the auto fit is derived. Exposed so
		/// the import dialog can colour the number box without duplicating the rule.
		/// </summary>
		public static int effectiveSliceCount (IReadOnlyList<VoxelCsvLed> leds, EVoxelAxis axis, int? chosenSliceCount)
		{
			if (!chosenSliceCount.HasValue)
				return VoxelSlicer.suggestSliceCount(positionsOf(leds), axis);
			// An explicit choice below 1 is raised to 1; only a null choice asks the slicer for a
			// suggestion.
			return System.Math.Max(1, chosenSliceCount.Value);
		}

		private static void validateSliceCount (List<VoxelCsvLed> leds, VoxelCsvOptions options, DiagnosticCollector diags)
		{
			VoxelCsvDiagnostic warning = sliceCountWarning(leds, options.Axis, options.SliceCount);
			if (warning == null)
				return;

			diags.add(warning.Rule, warning.Severity, "", warning.Title, warning.Fix, null, countsRow: false);
		}

		/// <summary>
		/// Re-runs the slice-count warning against a result that is already built — the import
		/// dialog's number box calls this when its value changes, so the parse is not repeated.
		/// </summary>
		public static void revalidateSliceCount (VoxelCsvResult result, EVoxelAxis axis, int? chosenSliceCount)
		{
			if (result == null)
				return;

			// Whatever the last choice produced, out first.
			result.Diagnostics.RemoveAll(a => a.Rule == EVoxelCsvRule.ManySlices);

			if (result.Leds.Count == 0)
				return;

			VoxelCsvDiagnostic warning = sliceCountWarning(result.Leds, axis, chosenSliceCount);
			if (warning != null)
				result.Diagnostics.Add(warning);
		}

		private static VoxelCsvDiagnostic sliceCountWarning (IReadOnlyList<VoxelCsvLed> leds, EVoxelAxis axis, int? chosenSliceCount)
		{
			int effective = effectiveSliceCount(leds, axis, chosenSliceCount);

			if (effective <= WARN_SLICES)
				return null;

			string fix = Strings.R.Quote_AndTheTextureStopsScalingFromThereEachExtraImag;

			// More distinct depths than slices.
			int depths = VoxelSlicer.distinctDepthCount(positionsOf(leds), axis);
			// The note about depths is added only when there are more distinct depths along the
			// axis than slices.
			if (depths > effective)
				fix = Strings.R.RevalidateSliceCount_TheLedsLieOn0PlanesButSThisRig + depths + Strings.R.Quote_PlanesButOnly + effective + Strings.R.Quote_SlicesSpace + fix;

			return new VoxelCsvDiagnostic {
				Rule     = EVoxelCsvRule.ManySlices,
				Severity = EVoxelCsvSeverity.Warning,
				Title    = Strings.R.Quote_ThisTowerWouldBeCutInto0ImagesTheShaderTexturesAreFi + effective + Strings.R.Quote_ImagesTail,
				Fix      = fix
			};
		}

		private static List<Point3D> positionsOf (IReadOnlyList<VoxelCsvLed> leds)
		{
			List<Point3D>   points = new List<Point3D>(leds != null ? leds.Count : 0);
			if (leds != null)
			{
				foreach (VoxelCsvLed led in leds)
					points.Add(led.Position);
			}
			return points;
		}

		// ---------------------------------------------------------------- value parsing

		/// <summary>
		/// One pixel type, by name, case-insensitively: the live types first, then the retired ones.
		/// </summary>
		public static bool tryPixelType (string token, out StripFixture.ELEDType type, out bool retired)
		{
			type    = StripFixture.ELEDType.RGB;
			retired = false;

			// On failure, type is left at RGB and retired at false; callers must check the return
			// value.
			if (string.IsNullOrWhiteSpace(token))
				return false;

			token = token.Trim();

			// Live types are checked first, so a name that appeared in both lists would never be
			// flagged as retired.
			foreach (StripFixture.ELEDType live in LIVE_TYPES)
			{
				if (string.Equals(live.ToString(), token, StringComparison.OrdinalIgnoreCase))
				{
					type    = live;
					return true;
				}
			}

			foreach (StripFixture.ELEDType legacy in RETIRED_TYPES)
			{
				if (string.Equals(legacy.ToString(), token, StringComparison.OrdinalIgnoreCase))
				{
					type    = legacy;
					retired = true;
					return true;
				}
			}

			return false;
		}

		/// <summary>A bit depth: 8-bit or 16-bit, each in two accepted spellings.</summary>
		public static bool tryBitDepth (string token, out StripFixture.EBitDepth bits)
		{
			bits = StripFixture.EBitDepth.Bit8;

			if (string.IsNullOrWhiteSpace(token))
				return false;

			token = token.Trim();

			// The numeric spelling is compared exactly; only the word form ignores case.
			if (token.Equals(Strings.R.Quote_8_1) || token.Equals(Strings.R.Quote_BIT8, StringComparison.OrdinalIgnoreCase))
			{
				bits = StripFixture.EBitDepth.Bit8;
				return true;
			}
			if (token.Equals(Strings.R.Quote_16_1) || token.Equals(Strings.R.Quote_BIT16, StringComparison.OrdinalIgnoreCase))
			{
				bits = StripFixture.EBitDepth.Bit16;
				return true;
			}

			return false;
		}

		/// <summary>
		/// The lowest universe number a display value may carry. sACN's depends on the
		/// application's offset preference.
		/// </summary>
		public static int universeFloor (StripFixture.EDMXUniverseType protocol, int acnDisplayOffset)
		{
			switch (protocol)
			{
				case StripFixture.EDMXUniverseType.ArtNet:    return 0;
				case StripFixture.EDMXUniverseType.sACN:      return acnDisplayOffset;
				case StripFixture.EDMXUniverseType.KiNetV1:
				case StripFixture.EDMXUniverseType.KiNetV2:   return 1;
				// Any protocol not listed here is treated as zero-based.
				default:                          return 0;
			}
		}

		/// <summary>The protocol as the application names it.</summary>
		public static string displayName (StripFixture.EDMXUniverseType protocol)
		{
			switch (protocol)
			{
				case StripFixture.EDMXUniverseType.ArtNet:    return Strings.R.Quote_ArtnetDns;
				case StripFixture.EDMXUniverseType.sACN:      return Strings.R.Quote_SacnE131;
				case StripFixture.EDMXUniverseType.KiNetV1:   return Strings.R.Quote_KiNetV1;
				case StripFixture.EDMXUniverseType.KiNetV2:   return Strings.R.Quote_KiNetV2;
			}
			return protocol.ToString();
		}

		private static string bitsLabel (StripFixture.EBitDepth bits)
		{
			return bits == StripFixture.EBitDepth.Bit16 ? Strings.R.Quote_16 : Strings.R.Quote_8;
		}

		private static string fmt (double value)
		{
			return value.ToString(Strings.R.Quote_0001, CultureInfo.InvariantCulture);
		}

		private static bool tryCoord (string token, out double value)
		{
			value = 0d;

			if (string.IsNullOrWhiteSpace(token))
				return false;

			token = token.Trim();

			if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
				return isUsable(value);

			// A comma for the decimal point: read it as a dot.
			if (token.IndexOf(',', StringComparison.Ordinal) >= 0 &&
			    double.TryParse(token.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
			{
				return isUsable(value);
			}

			value = 0d;
			return false;
		}

		private static bool isUsable (double value)
		{
			// NaN and infinity parse successfully but would poison the extents and the scale, so
			// they count as bad numbers.
			return !double.IsNaN(value) && !double.IsInfinity(value);
		}

		// ---------------------------------------------------------------- tokenizing

		private sealed class Record
		{
			public int      Line;
			public string[] Fields;
		}

		/// <summary>
		/// Collects problems, one diagnostic per rule and key; each occurrence adds to its count and,
		/// up to <see cref="MAX_SAMPLE_ROWS"/>, its sample rows.
		/// </summary>
		private sealed class DiagnosticCollector
		{
			private readonly Dictionary<(EVoxelCsvRule, string), VoxelCsvDiagnostic> m_groups = new Dictionary<(EVoxelCsvRule, string), VoxelCsvDiagnostic>();
			private readonly List<VoxelCsvDiagnostic> m_order = new List<VoxelCsvDiagnostic>();

			public bool hasErrors { get; private set; }

			public void add (EVoxelCsvRule rule, EVoxelCsvSeverity severity, string key, string title, string fix, string row, bool countsRow = true)
			{
				// A null key joins the empty-key group, so keyless rules collapse into one
				// diagnostic per rule.
				var group = (rule, key ?? "");
				VoxelCsvDiagnostic diagnostic;
				if (!m_groups.TryGetValue(group, out diagnostic))
				{
					// Severity, title and fix come from the first occurrence; later adds only bump
					// the count and samples.
					diagnostic = new VoxelCsvDiagnostic { Rule = rule, Severity = severity, Title = title, Fix = fix };
					m_groups[group] = diagnostic;
					m_order.Add(diagnostic);
				}

				if (countsRow)
					diagnostic.AffectedRows++;

				if (row != null && diagnostic.Rows.Count < MAX_SAMPLE_ROWS)
					diagnostic.Rows.Add(row);

				if (severity == EVoxelCsvSeverity.Error)
					hasErrors = true;
			}

			/// <summary>The diagnostics, errors first, otherwise in the order they were first seen.</summary>
			public List<VoxelCsvDiagnostic> build ()
			{
				// OrderByDescending is a stable sort, so the first-seen order is kept within
				// errors and within warnings.
				return m_order.OrderByDescending(a => a.IsError).ToList();
			}
		}

		/// <summary>The file's lines, minus blanks and whole-line comments, each cut into fields.</summary>
		private static List<Record> tokenize (IEnumerable<string> lines)
		{
			List<Record>    records = new List<Record>();
			char            delimiter = '\0';
			int             number = 0;

			foreach (string raw in (lines ?? Enumerable.Empty<string>()))
			{
				number++;
				string      text = raw ?? "";

				// Byte order mark off the first line only.
				if (number == 1 && text.Length > 0 && text[0] == '\uFEFF')
					text = text.Substring(1);

				string      trimmed = text.Trim();
				if (trimmed.Length == 0)
					continue;
				if (trimmed.StartsWith(Strings.R.Quote_XX, StringComparison.Ordinal) || trimmed.StartsWith(Strings.R.Quote_74162, StringComparison.Ordinal))
					continue;

				// The delimiter is sniffed once, from the first kept line (the header), and used
				// for every row after it.
				if (delimiter == '\0')
					delimiter = sniffDelimiter(text);

				records.Add(new Record {
					Line   = number,
					Fields = splitLine(text, delimiter)
				});
			}

			return records;
		}

		/// <summary>The delimiter the first line uses, by which occurs most.</summary>
		private static char sniffDelimiter (string line)
		{
			int commas    = line.Count(a => a == ',');
			int semicolons = line.Count(a => a == ';');
			int tabs      = line.Count(a => a == '\t');

			// On a tie, semicolon beats tab, which beats comma; a line with none of them falls
			// back to comma.
			if (semicolons >= commas && semicolons >= tabs && semicolons > 0)
				return ';';
			if (tabs >= commas && tabs > 0)
				return '\t';

			return ',';
		}

		private static string[] splitLine (string line, char delimiter)
		{
			List<string>    fields = new List<string>();
			StringBuilder   cell = new StringBuilder();
			bool            quoted = false;

			for (int i = 0; i < line.Length; i++)
			{
				char       c = line[i];

				if (quoted)
				{
					if (c == '"')
					{
						// "" is a quote character inside a quoted field.
						if (i + 1 < line.Length && line[i + 1] == '"')
						{
							cell.Append('"');
							i++;
						}
						else
						{
							quoted = false;
						}
					}
					else
					{
						cell.Append(c);
					}
					continue;
				}

				// A quote opens quoting anywhere in a cell, not only at its start, and the quote
				// itself is dropped.
				if (c == '"')
				{
					quoted = true;
					continue;
				}

				if (c == delimiter)
				{
					fields.Add(cell.ToString());
					cell.Clear();
					continue;
				}

				cell.Append(c);
			}

			// The last cell is always added, so an empty line yields one empty field and a
			// trailing delimiter yields an empty last field.
			fields.Add(cell.ToString());
			return fields.ToArray();
		}

		// ---------------------------------------------------------------- tables

		private static readonly string[] REQUIRED_COLUMNS = { COL_X, COL_Y, COL_Z, COL_PROTOCOL, COL_UNIVERSE, COL_ADDRESS, COL_TYPE, COL_BITS };

		private static readonly HashSet<string> KNOWN_COLUMNS = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			COL_X, COL_Y, COL_Z, COL_PROTOCOL, COL_UNIVERSE, COL_ADDRESS, COL_TYPE, COL_BITS,
			COL_STRIP, COL_ORDER, COL_NAME,
			Strings.R.Quote_POS1,
			Strings.R.Quote_POS2,
			Strings.R.Quote_POS3,
			Strings.R.Quote_NETWORK,
			Strings.R.Quote_UNIVERS,
			Strings.R.Quote_ADDR,
			Strings.R.Quote_COLOR,
			Strings.R.Quote_BIT
		};

		/// <summary>The pixel types a file may name.</summary>
		public static readonly StripFixture.ELEDType[] LIVE_TYPES = {
			StripFixture.ELEDType.RGB,     StripFixture.ELEDType.RBG,     StripFixture.ELEDType.BGR,
			StripFixture.ELEDType.BRG,     StripFixture.ELEDType.GRB,     StripFixture.ELEDType.GBR,
			StripFixture.ELEDType.RGBW,    StripFixture.ELEDType.RGBWmax, StripFixture.ELEDType.RBGW,
			StripFixture.ELEDType.GRBW,    StripFixture.ELEDType.WRGB,    StripFixture.ELEDType.WBGR,
			StripFixture.ELEDType.RGBA,    StripFixture.ELEDType.RGBWA,   StripFixture.ELEDType.RGBAW,
			StripFixture.ELEDType.WhiteSingle, StripFixture.ELEDType.WhiteDual, StripFixture.ELEDType.WhiteTriple
		};

		/// <summary>
		/// Retired pixel types, still accepted with a warning.
		/// </summary>
		public static readonly StripFixture.ELEDType[] RETIRED_TYPES = {
			StripFixture.ELEDType.White,   StripFixture.ELEDType.WhiteCool, StripFixture.ELEDType.WhiteNeutral,
			StripFixture.ELEDType.WhiteWarm, StripFixture.ELEDType.WWA,      StripFixture.ELEDType.WAW,
			StripFixture.ELEDType.AWW
		};

		/// <summary>Protocol names this file format accepts, matched case-insensitively.</summary>
		private static readonly Dictionary<string, StripFixture.EDMXUniverseType> PROTOCOLS = new Dictionary<string, StripFixture.EDMXUniverseType>(StringComparer.OrdinalIgnoreCase)
		{
			{ Strings.R.Quote_Artnet,           StripFixture.EDMXUniverseType.ArtNet },
			{ Strings.R.Quote_ARTNET,           StripFixture.EDMXUniverseType.ArtNet },
			{ Strings.R.Quote_ArtNet,           StripFixture.EDMXUniverseType.ArtNet },
			{ Strings.R.Quote_SACN,             StripFixture.EDMXUniverseType.sACN },
			{ Strings.R.Quote_E131,            StripFixture.EDMXUniverseType.sACN },
			{ Strings.R.Quote_E131Sacn,         StripFixture.EDMXUniverseType.sACN },
			{ Strings.R.Quote_SacnAlias,        StripFixture.EDMXUniverseType.sACN },
			{ Strings.R.Quote_KINETV1,          StripFixture.EDMXUniverseType.KiNetV1 },
			{ Strings.R.Quote_KINET1,           StripFixture.EDMXUniverseType.KiNetV1 },
			{ Strings.R.Quote_KINETV2,          StripFixture.EDMXUniverseType.KiNetV2 },
			{ Strings.R.Quote_KINET2,           StripFixture.EDMXUniverseType.KiNetV2 }
		};
	}
}
