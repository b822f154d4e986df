/*
 * Stores a DeviceAssignmentTable inside an XML model node as one child element. The element's text
 * is a gzip-compressed, base64-encoded inner XML document that has one row element per assignment.
 * Write snapshots the table, builds the inner XML and compresses it. Read reverses this: it
 * decompresses, parses the rows into snapshots and hands them to LoadSnapshot. Compress and
 * Decompress undo each other for any string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace ELM.Model.Devices.DeviceManager
{
 public static class DeviceAssignmentTableSerializer
 {
  public const int FormatVersion = 1;
  public const string ElementName = "deviceAssignments";
  public const string EncodingName = "gzip+base64";

  public static void Write(XmlNode modelNode, DeviceAssignmentTable table)
  {
   if (modelNode == null || table == null)
   {
    return;
   }

   // Any existing element is removed first, so that writing again replaces the stored table
   // instead of adding a second copy.
   var stale = XmlHelpers.getOptionalChild(modelNode, ElementName);
   if (stale != null)
   {
    modelNode.RemoveChild(stale);
   }

   var rows = table.Snapshot();
   // An empty table leaves no element behind, and Read treats a missing element as an empty table.
   if (rows.Count == 0)
   {
    return;
   }

   var child = XmlHelpers.createChild(modelNode, ElementName);
   // These attributes are written for the record; Read uses only the element's text.
   XmlHelpers.setAttribute(child, "encoding", EncodingName);
   XmlHelpers.setAttribute(child, "version", FormatVersion);
   XmlHelpers.setAttribute(child, "count", rows.Count);
   child.InnerText = Compress(BuildInnerXml(rows));
  }

  public static void Read(XmlNode modelNode, DeviceAssignmentTable table)
  {
   if (modelNode == null || table == null)
   {
    return;
   }

   var child = XmlHelpers.getOptionalChild(modelNode, ElementName);
   if (child == null)
   {
    table.Clear();
    return;
   }

   try
   {
    // Any failure in base64 decoding, in gzip or in XML parsing empties the table, so a damaged
    // element never leaves a partly loaded table.
    table.LoadSnapshot(Parse(Decompress(child.InnerText)));
   } catch
   {
    table.Clear();
   }
  }

  private static string BuildInnerXml(IReadOnlyList<AssignmentSnapshot> rows)
  {
   var doc = new XmlDocument();
   var root = doc.CreateElement("table");
   doc.AppendChild(root);
   foreach (var row in rows)
   {
    var child = XmlHelpers.createChild(root, "row");
    XmlHelpers.setAttribute(child, "mac", row.Mac ?? "");
    XmlHelpers.setAttribute(child, "position", row.Position);
    XmlHelpers.setAttribute(child, "label", row.Label ?? "");
    XmlHelpers.setAttribute(child, "zone", row.Zone ?? "");
   }

   return root.OuterXml;
  }
  /// <summary>
  /// Rows without a mac attribute are skipped, and a missing or unparsable position becomes 0,
  /// which Ordered sorts last. MAC validity is checked later by LoadSnapshot.
  /// </summary>
  private static List<AssignmentSnapshot> Parse(string inner)
  {
   var rows = new List<AssignmentSnapshot>();
   if (string.IsNullOrEmpty(inner))
   {
    return rows;
   }

   var doc = new XmlDocument();
   doc.LoadXml(inner);
   var table = XmlHelpers.getOptionalChild(doc, "table");
   if (table == null)
   {
    return rows;
   }

   foreach (XmlNode child in table.ChildNodes)
   {
    if (child.NodeType != XmlNodeType.Element || child.Name != "row")
    {
     continue;
    }

    var mac = child.Attributes?["mac"]?.Value ?? "";
    if (mac.Length == 0)
    {
     continue;
    }

    var position = int.TryParse(child.Attributes?["position"]?.Value, out var p) ? p : 0;
    var label = child.Attributes?["label"]?.Value ?? "";
    var zone = child.Attributes?["zone"]?.Value ?? "";
    rows.Add(new AssignmentSnapshot(mac, position, label, zone));
   }

   return rows;
  }
  public static string Compress(string text)
  {
   var bytes = Encoding.UTF8.GetBytes(text ?? "");
   using (var ms = new MemoryStream())
   {
    // leaveOpen keeps the memory stream alive when the gzip stream is disposed. The gzip stream
    // must be closed before ToArray so that its final block is written.
    using (var gz = new GZipStream(ms, CompressionMode.Compress, leaveOpen: true))
    {
     gz.Write(bytes, 0, bytes.Length);
    }

    return Convert.ToBase64String(ms.ToArray());
   }
  }
  /// <summary>
  /// Null or empty input gives an empty string. Text that is not valid base64 throws, and Read
  /// catches that.
  /// </summary>
  public static string Decompress(string compressed)
  {
   if (string.IsNullOrEmpty(compressed))
   {
    return "";
   }

   var raw = Convert.FromBase64String(compressed);
   using (var ms = new MemoryStream(raw))
   using (var gz = new GZipStream(ms, CompressionMode.Decompress))
   using (var reader = new StreamReader(gz, Encoding.UTF8))
   {
    return reader.ReadToEnd();
   }
  }
 }
}
