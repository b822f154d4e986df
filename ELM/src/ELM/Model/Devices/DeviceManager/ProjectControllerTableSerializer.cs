/*
 * Saves and restores the Device Manager project sheet inside a model XML node. Write builds a
 * small <pc> document with one <c> element per controller and one <out> child per output. It
 * compresses that document with the device assignment table's compression and stores it as the
 * text of a single projectControllers child, tagged with encoding, format version and count. Read
 * reverses this: it decompresses the text, parses it back into ProjectController objects and
 * refills the table, which it clears first. The Attr and Int helpers turn missing or unparseable
 * attributes into null, and Parse maps those to defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace ELM.Model.Devices.DeviceManager;

/// <summary>
/// Persists the Device Manager project sheet — the controller names/positions, their
/// fixture models + design refs, and every output's universes and pixel settings.
/// Gzipped/base64 blob under the model node, same compression as the device
/// assignment table.
/// </summary>
public static class ProjectControllerTableSerializer
{
    // Format history:
    //   1 — each controller <c> holds its outputs <out> (number, universes, pixel settings).
    public const int FormatVersion = 1;
    public const string ElementName = "projectControllers";
    public const string EncodingName = "gzip+base64";

    public static void Write ( XmlNode modelNode, ProjectControllerTable table )
    {
        // A null node or table makes the call a no-op, so any stored element stays as it was.
        if ( modelNode == null || table == null ) return;
        // The old element is removed before anything else, so a save never leaves two copies, and
        // saving an empty table deletes the stored sheet rather than leaving a stale one.
        var old = XmlHelpers.getOptionalChild ( modelNode, ElementName );
        if ( old != null ) modelNode.RemoveChild ( old );
        // An empty table stores no element at all, which Read turns back into an empty sheet.
        if ( table.Count == 0 ) return;

        var node = XmlHelpers.createChild ( modelNode, ElementName );
        XmlHelpers.setAttribute ( node, "encoding", EncodingName );
        XmlHelpers.setAttribute ( node, "formatVersion", FormatVersion );
        XmlHelpers.setAttribute ( node, "count", table.Count );
        // The whole controller XML becomes the element's compressed text, so the element itself
        // has no child elements.
        node.InnerText = DeviceAssignmentTableSerializer.Compress ( BuildInnerXml ( table.Controllers ) );
    }

    public static void Read ( XmlNode modelNode, ProjectControllerTable table )
    {
        if ( modelNode == null || table == null ) return;
        // Clearing first means a missing element or a failed parse leaves the table empty rather
        // than still holding earlier controllers.
        table.Clear ();
        var node = XmlHelpers.getOptionalChild ( modelNode, ElementName );
        if ( node == null ) return;
        // Parse builds the complete list before AddRange runs, so an exception from decompression,
        // LoadXml or parsing adds nothing to the table.
        try { table.AddRange ( Parse ( DeviceAssignmentTableSerializer.Decompress ( node.InnerText ) ) ); }
        catch { table.Clear (); } // corrupt blob → empty sheet, never a crash
    }

    // ---- internals ----------------------------------------------------

    private static string BuildInnerXml ( IEnumerable<ProjectController> controllers )
    {
        var doc = new XmlDocument ();
        XmlNode root = doc.CreateElement ( "pc" );
        doc.AppendChild ( root );

        foreach (var c in controllers)
        {
            XmlNode cn = XmlHelpers.createChild ( root, "c" );
            XmlHelpers.setAttribute ( cn, "id",     c.Id );
            XmlHelpers.setAttribute ( cn, "pos",    c.Position );
            XmlHelpers.setAttribute ( cn, "name",   c.Name );
            XmlHelpers.setAttribute ( cn, "model",  c.Model ?? "" );
            XmlHelpers.setAttribute ( cn, "sku",    c.Sku ?? "" );
            XmlHelpers.setAttribute ( cn, "design", c.DesignRef ?? "" );
            XmlHelpers.setAttribute ( cn, "show",     c.ShowName ?? "" );
            XmlHelpers.setAttribute ( cn, "protocol", c.Protocol.ToString () );
            // Ports and universes-per-port are written only when set, so Int returns null for them
            // on read and the unset state survives a round trip.
            if ( c.Ports.HasValue ) XmlHelpers.setAttribute ( cn, "ports", c.Ports.Value );
            if ( c.UniversesPerPort.HasValue ) XmlHelpers.setAttribute ( cn, "uppp", c.UniversesPerPort.Value );
            XmlHelpers.setAttribute ( cn, "link", c.LinkedMac ?? "" );
            XmlHelpers.setAttribute ( cn, "ip",   c.AssignedIp ?? "" );
            // Stored as "1" or "0"; Parse treats only "1" as done, so a missing or other value
            // reads back as false.
            XmlHelpers.setAttribute ( cn, "done", c.MarkedDone ? "1" : "0" );

            foreach (var pt in c.Outputs)
            {
                XmlNode pn = XmlHelpers.createChild ( cn, "out" );
                XmlHelpers.setAttribute ( pn, "n", pt.Output );
                // Invariant-culture formatting keeps the comma list locale-independent, e.g.
                // universes [3, 4, 5] are written as "3,4,5".
                XmlHelpers.setAttribute ( pn, "univs", string.Join ( ",", pt.Universes.Select ( u => u.ToString ( CultureInfo.InvariantCulture ) ) ) );
                XmlHelpers.setAttribute ( pn, "pixels",     pt.PixelCount );
                XmlHelpers.setAttribute ( pn, "strings",    pt.StringCount );
                XmlHelpers.setAttribute ( pn, "pixelorder", pt.ChannelOrder ?? "" );
                XmlHelpers.setAttribute ( pn, "bitdepth",   pt.BitDepth );
                XmlHelpers.setAttribute ( pn, "pixelic",    pt.PixelIc ?? "" );
            }
        }
        // OuterXml of the root element carries no XML declaration, only the <pc> element and its
        // children.
        return root.OuterXml;
    }

    private static List<ProjectController> Parse ( string xml )
    {
        var list = new List<ProjectController> ();
        // An empty decompressed string yields an empty list instead of reaching LoadXml, which
        // would throw on it.
        if ( string.IsNullOrEmpty ( xml ) ) return list;

        var doc = new XmlDocument ();
        doc.LoadXml ( xml );
        var root = XmlHelpers.getOptionalChild ( doc, "pc" );
        if ( root == null ) return list;

        foreach (XmlNode cn in root.ChildNodes)
        {
            // Whitespace, comment and unknown child nodes are skipped, so only <c> elements become
            // controllers.
            if ( cn.NodeType != XmlNodeType.Element || cn.Name != "c" ) continue;

            var pts = new List<ProjectControllerOutput> ();
            foreach ( XmlNode pn in cn.ChildNodes )
            {
                if ( pn.NodeType != XmlNodeType.Element || pn.Name != "out" ) continue;
                // Empty, non-numeric and negative entries are dropped: "1,,x,-2,7" gives [1, 7].
                var univs = (Attr ( pn, "univs" ) ?? "")
                    .Split ( new[] { ',' }, StringSplitOptions.RemoveEmptyEntries )
                    .Select ( s => int.TryParse ( s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var u ) ? u : -1 )
                    .Where ( u => u >= 0 ).ToList ();
                // Missing or non-numeric numbers become 0, while pixelorder and pixelic stay null
                // when the attribute is absent.
                pts.Add ( new ProjectControllerOutput (
                    Int ( pn, "n" ) ?? 0, univs, Int ( pn, "pixels" ) ?? 0, Int ( pn, "strings" ) ?? 0,
                    Attr ( pn, "pixelorder" ), Int ( pn, "bitdepth" ) ?? 0, Attr ( pn, "pixelic" ) ) );
            }

            // Missing name, id and text attributes become "", position defaults to 0, and protocol
            // is read back by enum name, falling back to the enum's default when the name is
            // missing or unknown.
            var pc = new ProjectController ( Attr ( cn, "name" ) ?? "", Int ( cn, "pos" ) ?? 0, Attr ( cn, "id" ) ?? "", pts )
            {
                Model    = Attr ( cn, "model" ) ?? "",
                Sku      = Attr ( cn, "sku" ) ?? "",
                DesignRef = Attr ( cn, "design" ) ?? "",
                ShowName = Attr ( cn, "show" ) ?? "",
                Protocol = Enum.TryParse < StripFixture.EDMXUniverseType > ( Attr ( cn, "protocol" ), out var p )
                    ? p : default ( StripFixture.EDMXUniverseType ),
                Ports            = Int ( cn, "ports" ),
                UniversesPerPort = Int ( cn, "uppp" ),
                LinkedMac   = DeviceAssignmentTable.NormalizeMac ( Attr ( cn, "link" ) ),
                AssignedIp  = Attr ( cn, "ip" ) ?? "",
                MarkedDone  = (Attr ( cn, "done" ) ?? "0") == "1",
            };
            list.Add ( pc );
        }
        return list;
    }

    /// <summary>
    /// Null when the node has no attribute collection or lacks the named attribute.
    /// </summary>
    private static string? Attr ( XmlNode n, string name ) => n.Attributes?[name]?.Value;

    /// <summary>
    /// int.TryParse fails on null, so an absent attribute and a non-numeric one both give null.
    /// </summary>
    private static int? Int ( XmlNode n, string name ) =>
        int.TryParse ( Attr ( n, name ), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v ) ? v : null;
}
