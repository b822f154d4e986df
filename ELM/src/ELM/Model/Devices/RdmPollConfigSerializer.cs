/*
 * Encodes an RdmPollConfigStore as an XML fragment, gzip-compresses and base64-encodes it, and
 * stores that text in a child element of a workspace model node, with encoding, version and count
 * attributes. Write, Read and ReadDeferred work at the model level, while Serialize, Deserialize,
 * Compress and Decompress handle the encoding. Deserialize puts the parsed values into the store
 * through SetMaterializedConfig, which is also how the store decodes a deferred blob. Write checks
 * the store's dirty flag to decide whether a cached blob can be copied through unchanged.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace ELM.Model.Devices;

/// <summary>
/// Versioned, gzip+base64-compressed XML representation of <see cref="RdmPollConfig"/> for
/// persistence inside a workspace model.
/// 
/// Read materializes the rdmPoll element straight away; ReadDeferred only hands the compressed
/// blob to the store, which materializes it on first use. A model without an rdmPoll element
/// resets the store to empty.
/// 
/// Write reuses an unchanged deferred blob as it is. Otherwise it writes nothing for a default
/// configuration, so stale values do not survive on disk, and a fresh rdmPoll blob for a
/// non-default one.
/// </summary>
public static class RdmPollConfigSerializer
{
    public const int FormatVersion = 1;
    public const string ElementName = "rdmPoll";
    public const string EncodingName = "gzip+base64";

    public static string Serialize(RdmPollConfigStore store)
    {
        if (store == null) throw new ArgumentNullException(nameof(store));
        // The count from buildInnerXml is thrown away, and unlike Write, this returns a blob even
        // for a default configuration.
        return Compress(buildInnerXml(store, out _));
    }

    public static void Deserialize(string compressed, RdmPollConfigStore store)
    {
        if (store == null) throw new ArgumentNullException(nameof(store));

        // An empty blob decompresses to an empty string, which LoadXml rejects with an exception
        // that callers must catch.
        string inner = Decompress(compressed);
        RdmPollConfig config = new();
        XmlDocument doc = new();
        doc.LoadXml(inner);
        XmlNode? configNode = XmlHelpers.getOptionalChild(doc, ElementName);
        if (configNode != null)
        {
            // Each missing attribute falls back to the same default RdmPollConfig uses, so a
            // sparse element still yields a complete configuration.
            config.Enabled = XmlHelpers.getOptionalAttributeAsBool(configNode, "enabled", false);
            config.ScheduledPollingEnabled = XmlHelpers.getOptionalAttributeAsBool(configNode, "scheduledPollingEnabled", false);
            config.IntervalSeconds = XmlHelpers.getOptionalAttributeAsInt(configNode, "intervalSeconds", RdmPollConfig.DefaultIntervalSeconds);
            config.MonitoringWindowEnabled = XmlHelpers.getOptionalAttributeAsBool(configNode, "monitoringWindowEnabled", false);
            config.WindowStartMinutes = XmlHelpers.getOptionalAttributeAsInt(configNode, "windowStartMinutes", RdmPollConfig.DefaultWindowStartMinutes);
            config.WindowEndMinutes = XmlHelpers.getOptionalAttributeAsInt(configNode, "windowEndMinutes", RdmPollConfig.DefaultWindowEndMinutes);
            config.RediscoverWhileMonitoring = XmlHelpers.getOptionalAttributeAsBool(configNode, "rediscoverWhileMonitoring", false);
            config.HoldOutputWhileMonitoring = XmlHelpers.getOptionalAttributeAsBool(configNode, "holdOutputWhileMonitoring", false);
            config.CancelQueuedOnStop = XmlHelpers.getOptionalAttributeAsBool(configNode, "cancelQueuedOnStop", true);
        }

        // This replaces the config without changing the dirty flag, and Read clears that flag
        // afterwards through MarkClean.
        store.SetMaterializedConfig(config);
    }

    public static string Compress(string text)
    {
        text ??= "";
        byte[] raw = Encoding.UTF8.GetBytes(text);

        using MemoryStream ms = new();
        // The gzip stream must be disposed before ms.ToArray runs, so that its final block and
        // footer are flushed. leaveOpen keeps ms usable for that read.
        using (GZipStream gz = new(ms, CompressionMode.Compress, leaveOpen: true))
            gz.Write(raw, 0, raw.Length);

        return Convert.ToBase64String(ms.ToArray());
    }

    public static string Decompress(string compressed)
    {
        // Null or empty input returns an empty string instead of throwing a base64 format error.
        if (string.IsNullOrEmpty(compressed)) return "";

        using MemoryStream ms = new(Convert.FromBase64String(compressed));
        using GZipStream gz = new(ms, CompressionMode.Decompress);
        using StreamReader sr = new(gz, Encoding.UTF8);

        return sr.ReadToEnd();
    }

    public static void Write(XmlNode modelNode, RdmPollConfigStore store)
    {
        if (modelNode == null) throw new ArgumentNullException(nameof(modelNode));
        if (store == null) throw new ArgumentNullException(nameof(store));

        // The old element is removed first, so the early return for a default configuration leaves
        // the model with no rdmPoll element at all.
        XmlNode? existing = XmlHelpers.getOptionalChild(modelNode, ElementName);
        if (existing != null)
            modelNode.RemoveChild(existing);

        string blob;
        int version, count;

        // TryGetDeferredBlob succeeds only while the store has not been materialized. A clean,
        // still-undecoded blob is copied through with its stored version and count, without being
        // decoded.
        if (!store.IsDirty && store.TryGetDeferredBlob(out string? cachedBlob, out int cachedVersion, out int cachedCount))
        {
            blob = cachedBlob!;
            version = cachedVersion;
            count = cachedCount;
        }
        else
        {
            RdmPollConfig snap = store.Snapshot();
            if (snap.IsDefault)
            {
                return;
            }
            // Count is always 1 here, because a default snapshot has already returned above.
            blob = Compress(buildInnerXml(store, out count));
            version = FormatVersion;
        }

        XmlNode n = XmlHelpers.createChild(modelNode, ElementName);
        XmlHelpers.setAttribute(n, "encoding", EncodingName);
        XmlHelpers.setAttribute(n, "version", version);
        XmlHelpers.setAttribute(n, "count", count);
        n.InnerText = blob;
    }

    public static void Read(XmlNode modelNode, RdmPollConfigStore store)
    {
        // Null arguments are ignored here, whereas Write throws on them.
        if (modelNode == null || store == null) return;

        XmlNode? n = XmlHelpers.getOptionalChild(modelNode, ElementName);
        if (n == null)
        {
            store.ResetToEmpty();
            return;
        }

        try
        {
            Deserialize(n.InnerText, store);
        }
        catch
        {
            // An undecodable blob falls back to defaults instead of failing the whole model load.
            store.SetMaterializedConfig(new RdmPollConfig());
        }

        store.MarkClean();
    }

    public static void ReadDeferred(XmlNode modelNode, RdmPollConfigStore store)
    {
        if (modelNode == null || store == null) return;

        XmlNode? n = XmlHelpers.getOptionalChild(modelNode, ElementName);
        if (n == null)
        {
            store.ResetToEmpty();
            return;
        }

        // A missing version is taken as the current format and a missing count as 0. Write only
        // passes these values through and never checks them.
        int version = XmlHelpers.getOptionalAttributeAsInt(n, "version", FormatVersion);
        int count = XmlHelpers.getOptionalAttributeAsInt(n, "count", 0);

        store.SetDeferredBlob(n.InnerText, version, count);
    }

    private static string buildInnerXml(RdmPollConfigStore store, out int count)
    {
        RdmPollConfig cfg = store.Snapshot();
        // A configuration that differs from the defaults in any field, for example IntervalSeconds
        // = 60, gives a count of 1. An all-default one gives 0.
        count = cfg.IsDefault ? 0 : 1;
        XmlDocument doc = new();
        XmlNode root = doc.CreateElement(ElementName);
        doc.AppendChild(root);
        XmlHelpers.setAttribute(root, "enabled", cfg.Enabled);
        XmlHelpers.setAttribute(root, "scheduledPollingEnabled", cfg.ScheduledPollingEnabled);
        XmlHelpers.setAttribute(root, "intervalSeconds", cfg.IntervalSeconds);
        XmlHelpers.setAttribute(root, "monitoringWindowEnabled", cfg.MonitoringWindowEnabled);
        XmlHelpers.setAttribute(root, "windowStartMinutes", cfg.WindowStartMinutes);
        XmlHelpers.setAttribute(root, "windowEndMinutes", cfg.WindowEndMinutes);
        XmlHelpers.setAttribute(root, "rediscoverWhileMonitoring", cfg.RediscoverWhileMonitoring);
        XmlHelpers.setAttribute(root, "holdOutputWhileMonitoring", cfg.HoldOutputWhileMonitoring);
        XmlHelpers.setAttribute(root, "cancelQueuedOnStop", cfg.CancelQueuedOnStop);

        // Only the rdmPoll element's own markup is returned, and Deserialize finds it again as the
        // document's child.
        return root.OuterXml;
    }

}
