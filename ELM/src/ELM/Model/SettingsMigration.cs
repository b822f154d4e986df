using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ELM.Model.Diagnostics;

namespace ELM.Model
{
    /// <summary>
    /// One-time in-place rename of saved user.config XML after the brand changed from
    /// TalmeZa (legacy data) to ELM, so that legacy user.config files keep their values.
    /// </summary>
    public static class SettingsMigration
    {
        private const string LegacyElementName = "TalmeZa.Properties.Settings";
        private const string NewElementName = "ELM.Properties.Settings";

        private static readonly object s_lock = new object();
        private static bool s_done;

        /// <summary>
        /// Scans the ELM and TalmeZa folders under Local and Roaming AppData for user.config files
        /// that still contain the legacy settings element and renames it so that
        /// ELM.Properties.Settings.Default.* keeps the previous values. Files are overwritten in place.
        /// </summary>
        public static void MigrateUserConfigsInPlace()
        {
            // The flag is set before any work, so a second or concurrent call returns at once even
            // if the first run fails or is still running.
            lock (s_lock)
            {
                if (s_done)
                {
                    return;
                }
                s_done = true;
            }

            // Every failure is only logged, so startup continues with whatever settings load.
            try
            {
                int touched = 0;
                int scanned = 0;

                foreach (string file in EnumerateCandidateUserConfigs())
                {
                    scanned++;
                    try
                    {
                        if (MigrateOneFile(file))
                        {
                            touched++;
                            SafeLog("[SettingsMigration] rewrote " + file + " from " + LegacyElementName + " to " + NewElementName);
                        }
                    }
                    catch (Exception ex)
                    {
                        SafeLog("[SettingsMigration] could not migrate " + file + ": " + ex.Message);
                    }
                }

                SafeLog($"[SettingsMigration] scanned {scanned} user.config files, rewrote {touched}");
            }
            catch (Exception ex)
            {
                SafeLog("[SettingsMigration] MigrateUserConfigsInPlace error: " + ex.Message);
            }
        }

        /// <summary>
        /// Enumerates user.config paths under the per-user roots.
        /// No cap on directory depth or size is imposed.
        /// </summary>
        private static IEnumerable<string> EnumerateCandidateUserConfigs()
        {
            var roots = new List<string>();

            // Local roots are listed before roaming ones; both the new and legacy folder names are
            // scanned under each.
            TryAddCompanyRoots(roots, Environment.SpecialFolder.LocalApplicationData);
            TryAddCompanyRoots(roots, Environment.SpecialFolder.ApplicationData);

            foreach (string root in roots)
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    continue;
                }
                string[] files;
                try
                {
                    // A whole-tree listing is taken per root, so one unreadable root is skipped
                    // without stopping the others.
                    files = Directory.GetFiles(root, "user.config", SearchOption.AllDirectories);
                }
                catch (Exception ex)
                {
                    SafeLog("[SettingsMigration] skipping " + root + ": " + ex.Message);
                    continue;
                }
                // Files are yielded lazily, so each root is listed only when the caller reaches
                // it.
                foreach (string f in files)
                {
                    yield return f;
                }
            }
        }

        private static void TryAddCompanyRoots(List<string> roots, Environment.SpecialFolder folder)
        {
            string parent;
            try
            {
                parent = Environment.GetFolderPath(folder);
            }
            catch
            {
                return;
            }
            if (string.IsNullOrEmpty(parent))
            {
                return;
            }
            foreach (string sub in new[] { "ELM", "TalmeZa" })
            {
                string cand = Path.Combine(parent, sub);
                if (Directory.Exists(cand))
                {
                    roots.Add(cand);
                }
            }
        }

        /// <summary>
        /// Returns true when the document was rewritten and should now be considered migrated.
        /// Only touches elements whose name is exactly TalmeZa.Properties.Settings;
        /// a file that already has ELM.Properties.Settings is left alone.
        /// </summary>
        private static bool MigrateOneFile(string path)
        {
            // Whitespace is preserved so the rewritten file keeps its layout apart from the
            // renamed element.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(path);

            // If any new-name element exists the file counts as already migrated and is left
            // unchanged, even if legacy elements remain beside it.
            var newNodes = doc.GetElementsByTagName(NewElementName);
            if (newNodes.Count > 0)
            {
                return false;
            }

            var legacyNodes = doc.GetElementsByTagName(LegacyElementName);
            if (legacyNodes.Count == 0)
            {
                return false;
            }

            bool rewroteResults = false;

            // Collect first: GetElementsByTagName's live collection does not support
            // calling ReplaceChild while iterating, so take a snapshot, then replace.
            var snapshot = new List<XmlElement>();
            foreach (XmlElement el in legacyNodes)
            {
                snapshot.Add(el);
            }

            foreach (XmlElement el in snapshot)
            {
                XmlNode parent = el.ParentNode;
                if (parent == null)
                {
                    continue;
                }

                // CreateElement takes the name without a namespace; the name contains no prefix,
                // so it is a plain local name.
                var replacement = doc.CreateElement(NewElementName);

                // Attributes are cloned rather than moved, because an attribute still owned by the
                // old element cannot be attached to another.
                foreach (XmlAttribute a in el.Attributes)
                {
                    replacement.SetAttributeNode((XmlAttribute)a.CloneNode(deep: true));
                }

                while (el.FirstChild != null)
                {
                    // An XmlNode may only be in one place at a time, so AppendChild
                    // transfers the node out of 'el' as we drain it.
                    replacement.AppendChild(el.FirstChild);
                }

                // Replacing at the same position keeps the sibling order within the parent.
                parent.ReplaceChild(replacement, el);
                rewroteResults = true;
            }

            // The section's declaration is renamed too; an element with no declaration of its own
            // name makes the configuration system refuse the whole file.
            foreach (XmlElement section in doc.GetElementsByTagName("section"))
            {
                if (section.GetAttribute("name") == LegacyElementName)
                {
                    section.SetAttribute("name", NewElementName);
                }
            }

            // The file is written only when something changed, so untouched files keep their
            // timestamps.
            if (rewroteResults)
            {
                doc.Save(path);
            }

            return rewroteResults;
        }

        /// <summary>
        /// All logging in the migration goes through here so a failing logger cannot abort a run.
        /// </summary>
        private static void SafeLog(string message)
        {
            try
            {
                Log.Info(message);
            }
            catch
            {
                // Logging must never break the migration path
            }
        }
    }
}
