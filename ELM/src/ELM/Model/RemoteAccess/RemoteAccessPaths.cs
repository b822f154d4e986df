/*
 * Builds the remote access paths under a Service folder in the data directory, recomputing each
 * one on every read; nothing here creates a folder or file.
 */
using System.IO;
using ELM.Model.Diagnostics;

namespace ELM.Model.RemoteAccess;

public static class RemoteAccessPaths
{
    /// <summary>
    /// Only a file name, not combined with any directory.
    /// </summary>
    public const string UserStoreFileName = "ServiceUsers.json";

    public static string ServiceDirectory
    {
        get { return Path.Combine(SystemInfo.getDataDirectory(), "Service"); }
    }

    public static string AuditDirectory
    {
        get { return Path.Combine(ServiceDirectory, "Audit"); }
    }

    public static string AlertDirectory
    {
        get { return Path.Combine(ServiceDirectory, "Alerts"); }
    }

    public static string HistoryDirectory
    {
        get { return Path.Combine(ServiceDirectory, "History"); }
    }

    public static string ConfigFile
    {
        get { return Path.Combine(ServiceDirectory, "RemoteAccess.json"); }
    }
}
