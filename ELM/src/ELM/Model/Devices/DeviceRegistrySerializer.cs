/*
 * Converts a device registry's gateways and devices to and from a compact XML payload that is
 * stored as gzip-compressed, base64-encoded text inside a model XML node. Write removes any
 * existing inventory element and then either reuses the registry's stored deferred blob or
 * rebuilds XML via buildInnerXml and Compress. Read decodes straight away through Decompress,
 * LoadXml and the readGateways/readDevices pair, while ReadDeferred only hands the raw text plus
 * its version and deviceCount attributes to the registry. Parsing is lenient: missing or
 * unparseable attributes fall back to defaults instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using Acn.Rdm;

namespace ELM.Model.Devices
{
    public static class DeviceRegistrySerializer
    {
        /// <summary>
        /// Written to the version attribute whenever the blob is rebuilt; a reused deferred blob
        /// keeps the version it was read with instead.
        /// </summary>
        public const int FormatVersion = 1;

        /// <summary>
        /// Used both as the wrapper element in the model node and as the root element of the
        /// compressed inner XML.
        /// </summary>
        public const string ElementName = "foundationInventory";

        public const string EncodingName = "gzip+base64";

        /// <summary>
        /// Builds the inner XML and compresses it; the gateway and device counts that buildInnerXml
        /// reports are not used here, so an empty registry still yields a non-empty blob.
        /// </summary>
        public static string Serialize(DeviceRegistry registry)
        {
            int gwCount;
            int devCount;
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            string innerXml = buildInnerXml(registry, out gwCount, out devCount);
            return Compress(innerXml);
        }

        /// <summary>
        /// Expects text produced by Serialize or Compress. Invalid base64 or non-gzip data throws
        /// before the registry is touched, because Clear runs only after Decompress succeeds.
        /// </summary>
        public static void Deserialize(string compressed, DeviceRegistry registry)
        {
            XmlDocument doc;
            XmlNode inventory;

            if (registry == null) throw new ArgumentNullException(nameof(registry));

            string inner = Decompress(compressed);

            // Cleared before parsing so loaded entries replace the old contents rather than
            // merging with them; if LoadXml then throws, the registry stays empty.
            registry.Clear();

            doc = new XmlDocument();
            doc.LoadXml(inner);

            // Looks for the inner root element; a document with a different root loads nothing and
            // leaves the registry cleared.
            inventory = XmlHelpers.getOptionalChild(doc, "foundationInventory");
            if (inventory == null) return;

            // Gateways are added before devices; devices refer to gateways only through their
            // gatewayKey attribute.
            readGateways(inventory, registry);
            readDevices(inventory, registry);
        }

        /// <summary>
        /// Null is treated as an empty string; even empty input yields a non-empty result, because
        /// gzip always writes a header.
        /// </summary>
        public static string Compress(string text)
        {
            if (text == null) text = "";

            byte[] raw = Encoding.UTF8.GetBytes(text);

            using (MemoryStream output = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed.
                // Disposing is what flushes the final compressed block and footer, so ToArray must
                // run after this inner using block ends or the data is cut short.
                using (GZipStream gz = new GZipStream(output, CompressionMode.Compress, leaveOpen: true))
                {
                    gz.Write(raw, 0, raw.Length);
                }

                return Convert.ToBase64String(output.ToArray());
            }
        }

        /// <summary>
        /// Null or empty input returns an empty string rather than throwing. Malformed base64
        /// raises FormatException from Convert, and data that is not gzip raises an exception from
        /// GZipStream while it is read.
        /// </summary>
        public static string Decompress(string compressed)
        {
            if (string.IsNullOrEmpty(compressed)) return "";

            byte[] bytes = Convert.FromBase64String(compressed);

            using (MemoryStream input = new MemoryStream(bytes))
            using (GZipStream gz = new GZipStream(input, CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gz, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Replaces the inventory element under modelNode. The old element is always removed first,
        /// so an empty registry leaves no inventory element at all rather than a stale one.
        /// </summary>
        public static void Write(XmlNode modelNode, DeviceRegistry registry)
        {
            XmlNode inventoryNode;
            string blob;
            int blobVersion;
            int blobGatewayCount;
            int blobDeviceCount;

            if (modelNode == null) throw new ArgumentNullException(nameof(modelNode));
            if (registry == null) throw new ArgumentNullException(nameof(registry));

            inventoryNode = XmlHelpers.getOptionalChild(modelNode, ElementName);
            if (inventoryNode != null) modelNode.RemoveChild(inventoryNode);

            // When nothing has changed since a deferred read, the stored blob text, version and
            // device count are written back unchanged, which avoids decompressing and re-encoding.
            // blobGatewayCount is assigned only in the else branch.
            if (!registry.IsDirty && registry.TryGetDeferredBlob(out string bytes, out int version, out int deviceCount))
            {
                blob = bytes;
                blobVersion = version;
                blobDeviceCount = deviceCount;
            }
            else
            {
                string inner = buildInnerXml(registry, out blobGatewayCount, out blobDeviceCount);
                // A registry with no gateways and no written devices produces no element. Devices
                // skipped by buildInnerXml do not count, so a registry holding only such devices
                // also writes nothing.
                if (blobGatewayCount == 0 && blobDeviceCount == 0) return;

                blob = Compress(inner);
                blobVersion = FormatVersion;
            }

            // The encoding, version and deviceCount attributes sit beside the blob text so that
            // ReadDeferred can record them without decompressing anything.
            XmlNode child = XmlHelpers.createChild(modelNode, ElementName);
            XmlHelpers.setAttribute(child, "encoding", EncodingName);
            XmlHelpers.setAttribute(child, "version", blobVersion);
            XmlHelpers.setAttribute(child, "deviceCount", blobDeviceCount);
            child.InnerText = blob;
        }

        /// <summary>
        /// Null arguments are ignored silently. A missing element resets the registry to empty; a
        /// corrupt payload is swallowed and leaves the registry cleared. In every case that reaches
        /// the end, the registry is marked clean afterwards.
        /// </summary>
        public static void Read(XmlNode modelNode, DeviceRegistry registry)
        {
            XmlNode node;

            if (modelNode == null || registry == null) return;

            node = XmlHelpers.getOptionalChild(modelNode, ElementName);
            if (node == null)
            {
                registry.ResetToEmpty();
                return;
            }

            try
            {
                // Any exception from Decompress, LoadXml or the read helpers lands in the catch
                // below.
                Deserialize(node.InnerText, registry);
            }
            catch
            {
                registry.Clear();
            }

            registry.MarkClean();
        }

        /// <summary>
        /// Stores the encoded text unparsed so it can be decoded later or written back by Write
        /// while the registry stays clean. A missing version attribute defaults to FormatVersion
        /// and a missing deviceCount defaults to 0.
        /// </summary>
        public static void ReadDeferred(XmlNode modelNode, DeviceRegistry registry)
        {
            XmlNode node;

            if (modelNode == null || registry == null) return;

            node = XmlHelpers.getOptionalChild(modelNode, ElementName);
            if (node == null)
            {
                registry.ResetToEmpty();
                return;
            }

            int version = XmlHelpers.getOptionalAttributeAsInt(node, "version", FormatVersion);
            int deviceCount = XmlHelpers.getOptionalAttributeAsInt(node, "deviceCount", 0);
            registry.SetDeferredBlob(node.InnerText, version, deviceCount);
        }

        /// <summary>
        /// gatewayCount counts every gateway in the snapshot. deviceCount counts only the devices
        /// actually written, so it can be lower than the number of devices in the snapshot.
        /// </summary>
        private static string buildInnerXml(DeviceRegistry registry, out int gatewayCount, out int deviceCount)
        {
            List<Gateway> gateways;
            List<Device> devices;
            // Serialization works from a snapshot taken from the registry, not from the registry's
            // live collections.
            registry.SnapshotForSerialization(out gateways, out devices);

            gatewayCount = gateways.Count;

            XmlDocument doc = new XmlDocument();
            // Built in a standalone document, so only the element's OuterXml is returned, with no
            // XML declaration.
            XmlNode root = doc.CreateElement("foundationInventory");
            doc.AppendChild(root);

            // The gateways and devices containers are always created, even when empty, so a reader
            // always finds both children.
            XmlNode gatewaysNode = XmlHelpers.createChild(root, "gateways");
            foreach (Gateway gw in gateways)
            {
                writeGateway(gatewaysNode, gw);
            }

            XmlNode devicesNode = XmlHelpers.createChild(root, "devices");
            int count = 0;
            foreach (Device d in devices)
            {
                // Devices whose manufacturer id equals 32752 are skipped and left out of the
                // count.
                if (32752 == d.Uid.ManufacturerId) continue;

                writeDevice(devicesNode, d);
                count++;
            }
            deviceCount = count;

            return root.OuterXml;
        }

        /// <summary>
        /// Writes one element per gateway with every field as an attribute. EstaCode is widened to
        /// int, the date uses the round-trip format, and port addresses are joined as a
        /// comma-separated list.
        /// </summary>
        private static void writeGateway(XmlNode parent, Gateway gw)
        {
            XmlNode node = XmlHelpers.createChild(parent, "gateway");
            XmlHelpers.setAttribute(node, "key", gw.Key);
            XmlHelpers.setAttribute(node, "ip", gw.Ip);
            XmlHelpers.setAttribute(node, "macAddress", gw.MacAddress);
            XmlHelpers.setAttribute(node, "shortName", gw.ShortName);
            XmlHelpers.setAttribute(node, "longName", gw.LongName);
            XmlHelpers.setAttribute(node, "estaCode", (int)gw.EstaCode);
            XmlHelpers.setAttribute(node, "oem", gw.Oem);
            XmlHelpers.setAttribute(node, "firmwareVersion", gw.FirmwareVersion);
            XmlHelpers.setAttribute(node, "portCount", gw.PortCount);
            XmlHelpers.setAttribute(node, "rdmCapable", gw.RdmCapable);
            XmlHelpers.setAttribute(node, "rdmDisabledPortCount", gw.RdmDisabledPortCount);
            XmlHelpers.setAttribute(node, "isOnline", gw.IsOnline);
            XmlHelpers.setAttribute(node, "lastSeenUtc", formatDate(gw.LastSeenUtc));
            XmlHelpers.setAttribute(node, "portAddresses", formatPortAddresses(gw.PortAddresses));
        }

        /// <summary>
        /// Joins values with commas in invariant culture, for example [1, 2, 3] becomes "1,2,3";
        /// null or empty gives "".
        /// </summary>
        private static string formatPortAddresses(IReadOnlyList<int> ports)
        {
            if (ports == null || ports.Count == 0) return "";

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < ports.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(ports[i].ToString(CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes each parameter as its integer value, so the list round-trips through parsePids by
        /// number rather than by name.
        /// </summary>
        private static string formatPids(IReadOnlyList<RdmParameters> pids)
        {
            if (pids == null || pids.Count == 0) return "";

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < pids.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(((int)pids[i]).ToString(CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Entries that do not parse are dropped rather than failing the whole list, for example
        /// "1,x,3" gives two entries. NumberStyles.Integer allows surrounding spaces, so "1, 2"
        /// still yields both.
        /// </summary>
        private static IReadOnlyList<RdmParameters> parsePids(string csv)
        {
            int value;
            if (string.IsNullOrEmpty(csv)) return Array.Empty<RdmParameters>();

            string[] parts = csv.Split(',');
            List<RdmParameters> result = new List<RdmParameters>(parts.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                if (int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    result.Add((RdmParameters)value);
                }
            }

            return result;
        }

        /// <summary>
        /// Same lenient rules as parsePids: empty input gives an empty array and bad entries are
        /// skipped.
        /// </summary>
        private static IReadOnlyList<int> parsePortAddresses(string csv)
        {
            int value;
            if (string.IsNullOrEmpty(csv)) return Array.Empty<int>();

            string[] parts = csv.Split(',');
            List<int> result = new List<int>(parts.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                if (int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    result.Add(value);
                }
            }

            return result;
        }

        /// <summary>
        /// Sensor fields are widened to int on write and narrowed back to short or byte in
        /// readSensors.
        /// </summary>
        private static void writeDevice(XmlNode parent, Device d)
        {
            XmlNode node = XmlHelpers.createChild(parent, "device");
            XmlHelpers.setAttribute(node, "uid", d.Uid.ToString());
            XmlHelpers.setAttribute(node, "gatewayKey", d.GatewayKey);
            XmlHelpers.setAttribute(node, "manufacturerLabel", d.ManufacturerLabel);
            XmlHelpers.setAttribute(node, "modelName", d.ModelName);

            XmlHelpers.setAttribute(node, "modelId", (int)d.ModelId);
            XmlHelpers.setAttribute(node, "label", d.Label);
            XmlHelpers.setAttribute(node, "personality", d.Personality);
            XmlHelpers.setAttribute(node, "personalityCount", d.PersonalityCount);
            XmlHelpers.setAttribute(node, "dmxAddress", d.DmxAddress);
            XmlHelpers.setAttribute(node, "dmxFootprint", d.DmxFootprint);
            XmlHelpers.setAttribute(node, "universe", d.Universe);
            XmlHelpers.setAttribute(node, "portStatus", d.Port);
            XmlHelpers.setAttribute(node, "presence", d.Presence.ToString());
            XmlHelpers.setAttribute(node, "lastSeenUtc", formatDate(d.LastSeenUtc));
            XmlHelpers.setAttribute(node, "softwareVersionId", d.SoftwareVersionId);
            XmlHelpers.setAttribute(node, "softwareVersion", d.SoftwareVersion);

            // Unsupported PIDs are written only when there are some, so on read an empty list and
            // an absent one look the same.
            if (d.UnsupportedPids != null && d.UnsupportedPids.Count > 0)
            {
                XmlHelpers.setAttribute(node, "unsupportedPids", formatPids(d.UnsupportedPids));
            }

            // Supported PIDs are written whenever the list is non-null, even when empty. That lets
            // readDevices tell "no list" (attribute missing) apart from "empty list" (attribute
            // present with an empty value).
            if (d.SupportedPids != null)
            {
                XmlHelpers.setAttribute(node, "supportedPids", formatPids(d.SupportedPids));
            }

            IReadOnlyList<SensorReading> sensors = d.Sensors;
            // The sensors element is omitted when there are no readings, so readSensors returns
            // null and existing sensor state is not replaced with an empty list.
            if (sensors != null && sensors.Count > 0)
            {
                XmlNode sensorsNode = XmlHelpers.createChild(node, "sensors");
                for (int i = 0; i < sensors.Count; i++)
                {
                    SensorReading s = sensors[i];
                    XmlNode sn = XmlHelpers.createChild(sensorsNode, "sensor");
                    XmlHelpers.setAttribute(sn, "index", (int)s.SensorNumber);
                    XmlHelpers.setAttribute(sn, "name", s.Name);
                    XmlHelpers.setAttribute(sn, "value", (int)s.Value);
                    XmlHelpers.setAttribute(sn, "lowest", (int)s.Lowest);
                    XmlHelpers.setAttribute(sn, "highest", (int)s.Highest);
                    XmlHelpers.setAttribute(sn, "unit", (int)s.Unit);
                    XmlHelpers.setAttribute(sn, "timestampUtc", formatDate(s.TimestampUtc));
                    XmlHelpers.setAttribute(sn, "rangeMin", (int)s.RangeMin);
                    XmlHelpers.setAttribute(sn, "rangeMax", (int)s.RangeMax);
                    XmlHelpers.setAttribute(sn, "normalMin", (int)s.NormalMin);
                    XmlHelpers.setAttribute(sn, "normalMax", (int)s.NormalMax);
                    XmlHelpers.setAttribute(sn, "prefix", (int)s.Prefix);
                }
            }
        }

        /// <summary>
        /// Reads only direct element children named gateway; whitespace, comments and other
        /// elements are skipped. Each gateway is added through AddOrUpdateGateway, one call per
        /// gateway.
        /// </summary>
        private static void readGateways(XmlNode inventory, DeviceRegistry registry)
        {
            XmlNode gatewaysNode = XmlHelpers.getOptionalChild(inventory, "gateways");
            if (gatewaysNode == null) return;

            foreach (XmlNode node in gatewaysNode.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element || node.Name != "gateway") continue;

                Gateway gw = new Gateway(attr(node, "key"));
                gw.Ip = attr(node, "ip");
                gw.MacAddress = attr(node, "macAddress");
                gw.ShortName = attr(node, "shortName");
                gw.LongName = attr(node, "longName");
                // A missing or out-of-range estaCode becomes 0 through parseUShort.
                gw.EstaCode = parseUShort(attr(node, "estaCode"));
                gw.Oem = parseInt(attr(node, "oem"));
                gw.FirmwareVersion = attr(node, "firmwareVersion");
                gw.PortCount = parseInt(attr(node, "portCount"));
                gw.RdmCapable = parseBool(attr(node, "rdmCapable"));
                gw.RdmDisabledPortCount = parseInt(attr(node, "rdmDisabledPortCount"));
                gw.LastSeenUtc = parseDate(attr(node, "lastSeenUtc"));
                gw.PortAddresses = parsePortAddresses(attr(node, "portAddresses"));
                registry.AddOrUpdateGateway(gw);
            }
        }

        /// <summary>
        /// Devices with a missing or unparseable uid are dropped. The rest are collected and handed
        /// to the registry in a single AddOrUpdateRange call after the loop.
        /// </summary>
        private static void readDevices(XmlNode inventory, DeviceRegistry registry)
        {
            XmlNode devicesNode = XmlHelpers.getOptionalChild(inventory, "devices");
            if (devicesNode == null) return;

            List<Device> batch = new List<Device>();

            foreach (XmlNode node in devicesNode.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element || node.Name != "device") continue;

                RdmUid uid;
                if (!RdmUid.TryParse(attr(node, "uid"), out uid)) continue;

                Device d = new Device(uid);
                d.GatewayKey = attr(node, "gatewayKey");
                d.ManufacturerLabel = attr(node, "manufacturerLabel");
                d.ModelName = attr(node, "modelName");

                d.ModelId = parseUShort(attr(node, "modelId"));
                d.Label = attr(node, "label");
                d.Personality = parseInt(attr(node, "personality"));
                d.PersonalityCount = parseInt(attr(node, "personalityCount"));
                d.DmxAddress = parseInt(attr(node, "dmxAddress"));
                d.DmxFootprint = parseInt(attr(node, "dmxFootprint"));
                // Universe and port default to -1 when absent or invalid, while the other numeric
                // fields default to 0 through parseInt.
                d.Universe = parseIntWithDefault(attr(node, "universe"), -1);
                d.Port = parseIntWithDefault(attr(node, "portStatus"), -1);
                d.Presence = parsePresence(attr(node, "presence"));
                d.LastSeenUtc = parseDate(attr(node, "lastSeenUtc"));
                d.SoftwareVersionId = parseInt(attr(node, "softwareVersionId"));
                d.SoftwareVersion = attr(node, "softwareVersion");

                IReadOnlyList<RdmParameters> unsupported =
                    parsePids(attr(node, "unsupportedPids"));
                // An empty parse result leaves UnsupportedPids at whatever the new Device starts
                // with instead of assigning an empty list.
                if (unsupported.Count > 0) d.UnsupportedPids = unsupported;

                // Checks for the attribute itself rather than using attr, because attr turns a
                // missing attribute into "", which would wrongly set an empty supported list.
                if (node.Attributes != null && node.Attributes["supportedPids"] != null)
                {
                    d.SetSupportedPids(parsePids(node.Attributes["supportedPids"].Value));
                }

                IReadOnlyList<SensorReading> sensors = readSensors(node);
                // Null means there was no sensors element, so UpdateSensors is not called.
                if (sensors != null) d.UpdateSensors(sensors);

                batch.Add(d);
            }

            registry.AddOrUpdateRange(batch);
        }

        /// <summary>
        /// Returns null when there is no sensors element, but an empty list when the element exists
        /// with no sensor children. Every rebuilt reading is flagged as having a value.
        /// </summary>
        private static IReadOnlyList<SensorReading> readSensors(XmlNode parent)
        {
            XmlNode sensorsNode = XmlHelpers.getOptionalChild(parent, "sensors");
            if (sensorsNode == null) return null;

            List<SensorReading> list = new List<SensorReading>();

            foreach (XmlNode node in sensorsNode.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element || node.Name != "sensor") continue;

                byte sensorNumber = (byte)parseInt(attr(node, "index"));
                string name = attr(node, "name");
                // Stored values that do not fit a short, or are missing, become 0 rather than
                // being clamped.
                short value = parseShort(attr(node, "value"));
                short lowest = parseShort(attr(node, "lowest"));
                short highest = parseShort(attr(node, "highest"));
                byte unit = (byte)parseInt(attr(node, "unit"));
                DateTime ts = parseDate(attr(node, "timestampUtc"));
                short rangeMin = parseShort(attr(node, "rangeMin"));
                short rangeMax = parseShort(attr(node, "rangeMax"));
                short normalMin = parseShort(attr(node, "normalMin"));
                short normalMax = parseShort(attr(node, "normalMax"));
                byte prefix = (byte)parseInt(attr(node, "prefix"));

                list.Add(new SensorReading(
                    sensorNumber, name, value, lowest, highest, unit, ts,
                    rangeMin, rangeMax, normalMin, normalMax, prefix, hasValue: true));
            }

            return list;
        }

        /// <summary>
        /// Missing attributes, and nodes with no attribute collection, both give "", which every
        /// parse helper turns into its default.
        /// </summary>
        private static string attr(XmlNode node, string name)
        {
            string value;

            if (node.Attributes == null) return "";

            XmlAttribute a = node.Attributes[name];
            if (a != null)
            {
                value = a.Value;
                return value;
            }

            return "";
        }

        /// <summary>
        /// Returns 0 for empty, non-numeric or out-of-range text, so a missing attribute and a
        /// stored 0 read back the same.
        /// </summary>
        private static int parseInt(string s)
        {
            int result;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) return 0;
            return result;
        }

        private static int parseIntWithDefault(string s, int defaultValue)
        {
            int result;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) return defaultValue;
            return result;
        }

        private static ushort parseUShort(string s)
        {
            ushort result;
            if (!ushort.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) return 0;
            return result;
        }

        private static short parseShort(string s)
        {
            short result;
            if (!short.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) return 0;
            return result;
        }

        /// <summary>
        /// bool.TryParse ignores case, so "True" and "true" both give true; anything unparseable
        /// gives false.
        /// </summary>
        private static bool parseBool(string s)
        {
            bool result;
            return bool.TryParse(s, out result) && result;
        }

        /// <summary>
        /// Matching ignores case, and text that matches no member, including "", gives
        /// DevicePresence.Unknown.
        /// </summary>
        private static DevicePresence parsePresence(string s)
        {
            DevicePresence presence;
            if (!Enum.TryParse(s, true, out presence)) return DevicePresence.Unknown;
            return presence;
        }

        /// <summary>
        /// The "o" round-trip format keeps fractional seconds and the DateTime Kind, so parseDate
        /// with RoundtripKind restores the same value.
        /// </summary>
        private static string formatDate(DateTime dt)
        {
            return dt.ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Empty or unparseable text gives default(DateTime), the same value that an unset date
        /// would hold.
        /// </summary>
        private static DateTime parseDate(string s)
        {
            if (string.IsNullOrEmpty(s)) return default(DateTime);

            DateTime result;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
                                  DateTimeStyles.RoundtripKind, out result))
            {
                return result;
            }

            return default(DateTime);
        }
    }
}
