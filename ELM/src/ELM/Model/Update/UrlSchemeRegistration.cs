using System;
using System.IO;
using Microsoft.Win32;

namespace ELM.Model.Update;

/// <summary>
/// The per-user registration of ELM's custom URL scheme. Registered on every
/// launch (<see cref="EnsureRegisteredForCurrentUser"/>): self-healing, and
/// path-agnostic, so an install anywhere on disk keeps working.
///
/// Last-writer-wins for non-preview builds. A preview build follows the
/// non-clobber rule (<see cref="ShouldRegister"/>): it only claims the scheme
/// when it is free or dangling — never over a registration whose target exe
/// still exists.
/// </summary>
public static class UrlSchemeRegistration
{
    /// <summary>
    /// This is a relative path. Writes go under HKCU, and reads of ClassesRoot see the merged HKCU
    /// and HKLM view.
    /// </summary>
    private const string KeyPath = @"Software\Classes\elm";

    /// <summary>
    /// The <c>shell\open\command</c> template for the given ELM executable, quotes
    /// included.
    /// </summary>
    public static string CommandFor(string exePath)
    {
        // The exe path is quoted so that spaces in an install path do not split it, and "%1" is
        // quoted so the whole link arrives as one argument.
        return "\"" + exePath + "\" \"%1\"";
    }

    /// <summary>
    /// (Re)writes the scheme registration in HKCU when <see cref="ShouldRegister"/>
    /// says so. Returns whether it was written.
    /// Never throws: registration is best-effort (an unregistered scheme only
    /// means a refused deep link, never a broken app).
    /// </summary>
    public static bool EnsureRegisteredForCurrentUser(string exePath)
    {
        if (string.IsNullOrEmpty(exePath))
        {
            return false;
        }

        // The current command is read from the merged ClassesRoot view, so a machine-wide
        // registration also counts as existing. A read failure leaves it null, which means absent.
        string current = null;
        try
        {
            using RegistryKey existing = Registry.ClassesRoot.OpenSubKey(KeyPath + @"\shell\open\command");
            current = existing?.GetValue(string.Empty) as string;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
        }

        if (!ShouldRegister(
            isPreview: Constants.IS_PREVIEW,
            registeredCommand: current,
            exePath: exePath,
            fileExists: File.Exists))
        {
            return false;
        }

        // The registry is written only after the claim rule approves. Its result becomes the
        // return value and is false on access or IO errors.
        return RegisterForCurrentUser(exePath);
    }

    /// <summary>
    /// The preview non-clobber claim rule: nothing is written when the
    /// registration already points here; non-preview builds always claim;
    /// a preview build claims the scheme only when no resolvable registration
    /// exists or the one present points at a missing executable. Pure over
    /// the passed state.
    /// </summary>
    public static bool ShouldRegister(
        bool isPreview,
        string registeredCommand,
        string exePath,
        Func<string, bool> fileExists)
    {
        // This check comes first, so a correct registration is never rewritten, even by a preview
        // build.
        if (!NeedsRepair(registeredCommand, exePath))
        {
            return false; // already points here — nothing to (re)write
        }

        if (!isPreview)
        {
            return true;
        }

        string registeredExe = ExePathOf(registeredCommand);
        // A command of unexpected shape has no extractable exe, so it counts as free and a preview
        // build overwrites it.
        return registeredExe is null || !fileExists(registeredExe);
    }

    /// <summary>
    /// Idempotent remove: deletes the per-user scheme
    /// registration ONLY if it currently points at <paramref name="exePath"/> —
    /// a leftover from a different ELM build's registration must survive. Never
    /// throws.
    /// </summary>
    public static void UnregisterForCurrentUser(string exePath)
    {
        if (string.IsNullOrEmpty(exePath))
        {
            return;
        }

        try
        {
            using RegistryKey open = Registry.CurrentUser.OpenSubKey(KeyPath + @"\shell\open\command");
            string existing = open?.GetValue(string.Empty) as string;
            // The command is compared exactly, without trimming, so a registration with
            // surrounding whitespace, or one owned by another build, is left alone.
            if (!string.Equals(existing, CommandFor(exePath), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // This removes the entire scheme key, including DefaultIcon, and not just the command.
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
        }
    }

    /// <summary>Whether an absent or stale registration must be (re)written.</summary>
    public static bool NeedsRepair(string registeredCommand, string exePath)
    {
        // The trim plus case-insensitive compare means a path that differs only in letter case is
        // not rewritten.
        return !string.Equals(registeredCommand?.Trim(), CommandFor(exePath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The executable path quoted by a well-formed
    /// <c>"&lt;exe&gt;" "%1"</c> command, or null when the command isn't of
    /// that shape.
    /// </summary>
    internal static string ExePathOf(string command)
    {
        string trimmed = command?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed[0] != '"')
        {
            return null;
        }

        int closing = trimmed.IndexOf('"', 1);
        // closing <= 1 rejects an empty quoted path (""), and a missing closing quote (-1) also
        // returns null.
        return closing <= 1 ? null : trimmed[1..closing];
    }

    private static bool RegisterForCurrentUser(string exePath)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue(string.Empty, "URL:" + Constants.PRODUCT_LABEL + " Protocol");
            // An empty "URL Protocol" value is what marks this key as a URL scheme for the shell.
            key.SetValue("URL Protocol", string.Empty);

            using RegistryKey icon = key.CreateSubKey(@"DefaultIcon");
            // The ",0" suffix selects the first icon resource in the executable.
            icon.SetValue(string.Empty, "\"" + exePath + "\",0");
            using RegistryKey open = key.CreateSubKey(@"shell\open\command");
            open.SetValue(string.Empty, CommandFor(exePath));
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return false;
        }
    }
}
