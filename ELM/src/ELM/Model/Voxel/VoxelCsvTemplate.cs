/*
 * Builds the example stage as CSV text: a '#' comment block, a column header, then one row per LED
 * of a SIDE×SIDE×SIDE grid. Rows run x, then z, then y, so each (x, z) pair becomes one strip of
 * SIDE LEDs along y. One universe and one address counter run across all strips, so the patch
 * stays consecutive from the first LED to the last. Numbers use the invariant culture so the
 * output does not depend on the machine's locale.
 */
using System.Globalization;
using System.Text;

namespace ELM.Model.Voxel;

/// <summary>
/// The shipped example / editing template: a 4×4×4 cube as a CSV that
/// imports cleanly back into the app.
/// </summary>
public static class VoxelCsvTemplate
{
	public const string SUGGESTED_FILE_NAME = "elm-3d-stage-template.csv";

	private const int SIDE = 4;
	private const double SPAN = 100;
	/// <summary>
	/// Written as-is to the universe and address columns, which the header describes as 1-based.
	/// </summary>
	private const int START_UNIVERSE = 32;
	private const int START_ADDRESS = 1;

	/// <summary>
	/// The shipped example: the cube as SIDE×SIDE strips of SIDE RGB 8-bit LEDs,
	/// addressed consecutively and moved to the next universe before an LED
	/// would cross channel 512. The header comments spell out the column
	/// meanings; the column header follows them.
	/// </summary>
	public static string build()
	{
		var sb = new StringBuilder();
		appendHeaderComment(sb);
		sb.AppendLine("x,y,z,protocol,universe,address,internalNumber,countingNumber,fixtureId");

		// Divides by SIDE-1 so the last LED sits exactly at SPAN: 100/3 gives positions 0, 33.333,
		// 66.667 and 100.
		var span = SPAN / (SIDE - 1);
		// Channel count per LED comes from the patcher, so the wrap test and the address step
		// match how the app patches.
		var nbCh = DMXPatcher.nbChannelsFor(StripFixture.ELEDType.RGB, StripFixture.EBitDepth.Bit8);
		var stripNumber = 0;
		var universe = START_UNIVERSE;
		var address = START_ADDRESS;

		for (var x = 0; x < SIDE; x++)
		{
			for (var z = 0; z < SIDE; z++)
			{
				stripNumber++;
				// For example, x=0, z=0 gives "VA1" and x=3, z=3 gives "VD4".
				var id = "V" + ((char)('A' + x)) + (z + 1).ToString(CultureInfo.InvariantCulture);
				for (var y = 0; y < SIDE; y++)
				{
					// The LED's last channel is address-1+nbCh. With a three-channel LED at
					// address 511, that is 513, so the LED moves to the next universe at address 1
					// rather than being split.
					if (address - 1 + nbCh > 512) { universe++; address = 1; }
					// Column order must match the header: the strip label, then the 1-based
					// position y+1, then the id.
					sb.Append(num(x * span)).Append(',')
					  .Append(num(y * span)).Append(',')
					  .Append(num(z * span)).Append(',')
					  .Append("**4,").Append(universe.ToString(CultureInfo.InvariantCulture)).Append(',')
					  .Append(address.ToString(CultureInfo.InvariantCulture)).Append(',')
					  .Append("elm-cube-").Append(stripNumber.ToString(CultureInfo.InvariantCulture)).Append(',')
					  .Append((y + 1).ToString(CultureInfo.InvariantCulture)).Append(',')
					  .Append(id).AppendLine();
					// Advances only after the row is written, so the next LED starts right after
					// this one's channels.
					address += nbCh;
				}
			}
		}
		return sb.ToString();
	}

	/// <summary>
	/// The comment block above the CSV's column header.
	/// </summary>
	private static void appendHeaderComment(StringBuilder sb)
	{
		sb.AppendLine("# ELM — 3D stage template (a.k.a. “voxel” board, historical)");
		sb.AppendLine("#");
		sb.AppendLine("# One LED per row. The file imports back into the app via the same button.");
		sb.AppendLine("#");
		sb.AppendLine("# Columns: x, y, z, protocol, universe, address, internalNumber, countingNumber, fixtureId.");
		sb.AppendLine("# The authoritative per-LED DMX patch is the protocol + universe + address columns.");
		sb.AppendLine("#");
		sb.AppendLine("# protocol : single-byte code the App emits rows in — accepted codes:");
		sb.AppendLine("#   (a code missing from this list won't be recognised by the decoder)");
		// The code list comes from the importer, so the header always shows what the decoder
		// accepts.
		sb.AppendLine("#   " + VoxelCsvImport.acceptedProtocols());
		sb.AppendLine("# universe : 1-based DMX universe (Art-Net/sACN numbering), same as the app's UI");
		sb.AppendLine("# address  : 1-based channel within that universe (DMX convention).");
		sb.AppendLine("#   An LED never crosses channel " + 512.ToString(CultureInfo.InvariantCulture) + "; it starts the next universe at address 1.");
		sb.AppendLine("#   Colour layout is implied by bit depth — RGB8 byte order is R,G,B in the");
		sb.AppendLine("#   leading bytes; the trailing byte (the placeholder in *8 codes) is reserved");
		sb.AppendLine("#   and not used for colour. Future protocols may be");
		sb.AppendLine("#   appended (any name not already taken for another bit-depth / colour-layout");
		sb.AppendLine("#   combo).");
		sb.AppendLine("# internalNumber : consecutive run 1..N — the internal bookkeeping number");
		sb.AppendLine("# countingNumber : per LED, its position within the strip");
		sb.AppendLine("# fixtureId : the strip's name");
		sb.AppendLine("# Lines starting with # are comments; the first line after them is the column header.");
		sb.AppendLine("# To write another strip by hand, add one row per LED with consecutive addresses");
		sb.AppendLine("#   (each LED takes as many channels as its protocol needs).");
		sb.AppendLine("# Import: countingNumber is skipped.");
		sb.AppendLine("#");
		sb.AppendLine("# Real CSVs exported from the app import the same way; this template works too.");
		sb.AppendLine("#");
		var side = SIDE.ToString(CultureInfo.InvariantCulture);
		// With SIDE 4 this reads "4×4×4 cube, 16 strips of 4 LEDs."
		sb.AppendLine("# Template: " + side + "×" + side + "×" + side + " cube, "
			+ (SIDE * SIDE).ToString(CultureInfo.InvariantCulture) + " strips of " + side + " LEDs.");
		sb.AppendLine("#");
	}

	/// <summary>
	/// Prints at most three decimals and drops trailing zeros, so 33.3333 becomes "33.333" and 100
	/// stays "100".
	/// </summary>
	private static string num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
