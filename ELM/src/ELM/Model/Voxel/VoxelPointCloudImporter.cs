/*
 * Reads 3D points from text lines in CSV, PLY or OBJ layout and returns them as a list.
 * formatFromExtension picks the format from a file path, and parse sends the lines to the matching
 * parser. Each parser filters and splits lines, then passes the tokens to tryPoint, which needs
 * three parsable coordinates starting at a given offset. Lines that yield no point are skipped
 * without any error, so an unreadable file gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media.Media3D;

namespace ELM.Model.Voxel;

/// <summary>
/// Point-cloud coordinate parsers (CSV, PLY, OBJ) for LED Map.
/// </summary>
public static class VoxelPointCloudImporter
{
    public enum EFormat
    {
        csv,
        ply,
        obj,
    }

    public static EFormat formatFromExtension(string path)
    {
        // Lower-casing makes the check case-insensitive. Any other extension, or none at all,
        // falls through to CSV.
        string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
        if (ext == ".ply") return EFormat.ply;
        if (ext == ".obj") return EFormat.obj;
        return EFormat.csv;
    }

    public static List<Point3D> parse(EFormat format, IEnumerable<string> lines)
    {
        switch (format)
        {
            case EFormat.ply: return parsePly(lines);
            case EFormat.obj: return parseObj(lines);
            default: return parseCsv(lines);
        }
    }

    public static List<Point3D> parseCsv(IEnumerable<string> lines)
    {
        var points = new List<Point3D>();

        foreach (var raw in lines)
        {
            var line = raw?.Trim();
            if (string.IsNullOrEmpty(line)) continue;
            if (line.StartsWith("#", StringComparison.Ordinal)) continue;
            if (line.StartsWith("//", StringComparison.Ordinal)) continue;

            // A semicolon or tab anywhere in the line stops commas from acting as separators. So
            // "1,5;2,5;3" keeps "1,5" as one token for the decimal-comma fallback, while "1,2,3"
            // splits on commas.
            char[] seps = line.IndexOf(';', StringComparison.Ordinal) >= 0
                || line.IndexOf('\t', StringComparison.Ordinal) >= 0
                ? new[] { ';', '\t', ' ' }
                : new[] { ',', ' ' };

            var parts = line.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            // Only the first three tokens are used; any extra columns are ignored.
            if (tryPoint(parts, 0, out var p))
                points.Add(p);
        }

        return points;
    }

    public static List<Point3D> parsePly(IEnumerable<string> lines)
    {
        var points = new List<Point3D>();
        bool inHeader = true;
        // If there is no element vertex line, vertexCount stays -1 and every line after the header
        // is tried.
        int vertexCount = -1;
        int read = 0;

        foreach (var raw in lines)
        {
            var line = raw?.Trim();
            if (line == null) continue;

            if (inHeader)
            {
                if (line.StartsWith("element vertex", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 3)
                        int.TryParse(parts[2], out vertexCount);
                }
                else if (line.Equals("end_header", StringComparison.OrdinalIgnoreCase))
                {
                    inHeader = false;
                }
                continue;
            }

            // Stops after vertexCount parsed points, so lines after the vertex block are not read
            // as points. Lines that fail to parse do not count toward the limit.
            if (vertexCount >= 0 && read >= vertexCount) break;

            var fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (tryPoint(fields, 0, out var p))
            {
                points.Add(p);
                read++;
            }
        }

        return points;
    }

    public static List<Point3D> parseObj(IEnumerable<string> lines)
    {
        var points = new List<Point3D>();

        foreach (var raw in lines)
        {
            var line = raw?.Trim();
            if (line == null) continue;
            // The trailing space admits only plain vertex lines, so "vn" and "vt" lines are
            // excluded. A "v" followed by a tab is also excluded.
            if (!line.StartsWith("v ", StringComparison.Ordinal)) continue;

            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Offset 1 skips the leading "v" token, and any fourth value after the coordinates is
            // ignored.
            if (tryPoint(parts, 1, out var p))
                points.Add(p);
        }

        return points;
    }

    private static bool tryPoint(string[] parts, int offset, out Point3D point)
    {
        point = default;
        if (parts == null || parts.Length < offset + 3) return false;

        if (tryParseCoord(parts[offset], out double x)
            && tryParseCoord(parts[offset + 1], out double y)
            && tryParseCoord(parts[offset + 2], out double z))
        {
            point = new Point3D(x, y, z);
            return true;
        }

        return false;
    }

    private static bool tryParseCoord(string token, out double value)
    {
        if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return true;

        // Decimal comma fallback.
        if (token != null && token.IndexOf(',', StringComparison.Ordinal) >= 0
            && double.TryParse(token.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return true;

        value = 0;
        return false;
    }
}
