using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace ELM.View
{ 
    /// <summary>
    /// Process-wide singleton that holds the strings of the active locale. Lookup keys are always
    /// stored lowercased, so ids are matched case-insensitively.
    /// </summary>
    public partial class Localizer : ObservableObject
    {
        private static readonly Localizer m_instance = new Localizer();

        public const string DEFAULT_LOCALE = "English";

        /// <summary>
        /// Keys of the obfuscator's numbered string table, whose data is not in the tree: each holds
        /// its own name as text and decodes nothing.
        /// </summary>
        public const string A0008 = nameof(A0008);
        public const string A0022 = nameof(A0022);

        public static Localizer Instance
        {
            get { return m_instance; }
        }

        /// <summary>
        /// The key stands for its own default text.
        /// </summary>
        public static string T(string id)
        {
            return T(id, id);
        }

        public static string T(string id, string defaultValue)
        {
            return Instance.localize(id, defaultValue);
        }

        public static string T(string id, string defaultValue, object param1)
        {
            try
            {
                // A translated format string with placeholders that don't fit the arguments throws
                // FormatException. The raw defaultValue is returned then, without the arguments
                // filled in.
                return string.Format(CultureInfo.CurrentCulture, Instance.localize(id, defaultValue), param1);
            }
            catch (FormatException)
            {
                return defaultValue;   // can happen when localization is not properly loaded
            }
        }

        public static string T(string id, string defaultValue, object param1, object param2)
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, Instance.localize(id, defaultValue), param1, param2);
            }
            catch (FormatException)
            {
                return defaultValue;   // can happen when localization is not properly loaded
            }
        }

        public static string T(string id, string defaultValue, object param1, object param2, object param3)
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, Instance.localize(id, defaultValue), param1, param2, param3);
            }
            catch (FormatException)
            {
                return defaultValue;   // can happen when localization is not properly loaded
            }
        }

        public static string T(string id, string defaultValue, object param1, object param2, object param3, object param4)
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, Instance.localize(id, defaultValue), param1, param2, param3, param4);
            }
            catch (FormatException)
            {
                return defaultValue;   // can happen when localization is not properly loaded
            }
        }

        public static string T(string id, string defaultValue, object param1, object param2, object param3, object param4, object param5)
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, Instance.localize(id, defaultValue), param1, param2, param3, param4, param5);
            }
            catch (FormatException)
            {
                return defaultValue;   // can happen when localization is not properly loaded
            }
        }

        public static string doneTitle(string id, string defaultValue)
        {
            // The result reads as "<Done>: <text>", with a colon. errorTitle uses only a space.
            return Instance.localize("Done_Title", "Done") + ": "+ Instance.localize(id, defaultValue);
        }

        /// <summary>
        /// A name shown within its group, read as "<group>: <name>" like doneTitle.
        /// </summary>
        public static string TransName(string groupId, string nameId)
        {
            return Instance.localize(groupId, groupId) + ": " + Instance.localize(nameId, nameId);
        }

        public static string errorTitle(string id, string defaultValue)
        {
            return Instance.localize("Error_Title", "Error") + " "+ Instance.localize(id, defaultValue);
        }

        private string localize(string id, string? defaultValue = null)
        {
            // if 'defaultValue' is null, it means that the id must be properly localized (id is not expected to get the default value).

            rememberRequestedId(id, defaultValue);

            // Every loader and setStringIfNotExists lowercases ids before storing them, so the id
            // must be lowercased here too, or lookups would miss.
            if (m_strings.TryGetValue(id.ToLowerInvariant(), out var localizedString))
            {
                return localizedString;
            }

            // The caller's default is returned when the id is missing, which may be null. A loaded
            // file can set the debug flag so that the id itself is shown instead.
            if (!ShowIdWhenNotFound)
            {
                // Return the 'defaultValue', maybe null. For certain, it is better that calling code will not throw or behave unnaturally
                return defaultValue;
            }

            return id;
        }

        /// <summary>
        /// Set that so each localize "id" that is not found will be returned as the id itself
        /// </summary>
        private bool ShowIdWhenNotFound { get; set; } 

        public ELM.Model.EventHandling.ApplicationEventHandler EventHandler { get; set; }

        public event EventHandler<string> LocaleChanged;

        public StringLocalizerConverter Converter = new StringLocalizerConverter();

        public string Locale
        {
            get { return m_locale; }
            set
            {                
                // Setting the same locale again skips the reload and the events.
                if (m_locale == value) return;

                try
                {
                    // The file is loaded before m_locale is assigned. If loading throws, the
                    // locale name stays unchanged and no change notifications are raised.
                    // ShowIdWhenNotFound is read from the file before the version check, though,
                    // so it can already have changed.
                    loadXLIFFFile(value);
                    m_locale = value;

                    // when property value changes - MVVM:
                    OnPropertyChanged(nameof(Locale));
                    // LocalizedLocaleName is looked up through the newly loaded strings, so it has
                    // to be refreshed together with Locale.
                    OnPropertyChanged(nameof(LocalizedLocaleName));
                   
                    LocaleChanged?.Invoke(this, m_locale);
                }
                catch (Exception e)
                {
                    // Load failures are reported through EventHandler and never thrown to the
                    // caller. With no handler set, they pass silently.
                    EventHandler?.onError("Localization", e);
                }

            }// set
        }

        public string getLocalizedLocaleName(string locale)
        {
            // When no "Locale_" entry exists, the raw locale name is shown.
            return T("Locale_" + locale, locale);
        }

        public string LocalizedLocaleName => getLocalizedLocaleName(m_locale);

        public string[] Locales
        {
            get
            {
                try
                {
                    // Sorting matters because selectLocaleForCulture takes the first match from
                    // this list. When several file names contain the culture text, the first in
                    // sorted order wins.
                    var locales = Directory.EnumerateFiles(LocalesDirectory, "*.xliff")
                                           .Select(a => Path.GetFileNameWithoutExtension(a))
                                           .OrderBy(a => a).ToArray();

                    // An empty Locales directory still yields one entry, so the list is never
                    // empty.
                    if (!locales.Any()) return ["English"];

                    return locales;
                }
                catch (Exception ex)
                {
                    EventHandler?.onError("Locales", ex);
                    return ["English"];
                }
            }
        }

        /// <summary>
        /// Sets 'Locale' property to the best matching available locale against given culture.
        /// </summary>
        public void selectLocaleForCulture(CultureInfo culture)
        {
            try
            {
                var locales = Locales;

                // cond. #1 - try to find locale, where native name contains given culture's native name
                var foundLocale = locales.FirstOrDefault(a => a.IndexOf(culture.NativeName,StringComparison.OrdinalIgnoreCase) != -1);

                // cond. #2 - try to find locale, where it's matching the computer's locale
                if (foundLocale == null)
                {
                    // example: culture.Name = "it-IT" - this matches locale "Italian (Italy)" in the default localization
                    foundLocale = locales.FirstOrDefault(a => a.IndexOf(culture.Name, StringComparison.OrdinalIgnoreCase) != -1);
                }

                // cond. #3 - try to find locale by three-letter locale name
                if (foundLocale == null)
                {
                    // The leading "(" means the language code must follow an opening parenthesis
                    // in the file name. This keeps a short code from matching letters inside an
                    // ordinary word.
                    foundLocale = locales.FirstOrDefault(a => a.IndexOf($"({culture.ThreeLetterISOLanguageName}", StringComparison.OrdinalIgnoreCase) != -1);
                }

                // cond. #4 - try to find locale by two-letter locale name
                if (foundLocale == null)
                {
                    // Two-letter codes come last because they are the loosest test.
                    foundLocale = locales.FirstOrDefault(a => a.IndexOf($"({culture.TwoLetterISOLanguageName}", StringComparison.OrdinalIgnoreCase) != -1);
                }

                // finally, if none of the above conditions matched, we then use very basic
                // fallback of "English" standard locale.
                Locale = foundLocale ?? "English";
            }
            catch (Exception e)
            {
                EventHandler?.onError("Locale:" + culture.Name, e);                
            }
        }

        private string LocalesDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Locales");

        public bool RememberRequestedIds { get; set; }

        public void rememberRequestedId(string id, string? defaultValue)
        {
            // Ids are recorded only while recording is on and a default is given. A null default
            // marks an id that must always be translated, so it is never collected.
            if (!RememberRequestedIds || defaultValue == null) return;

            // Keys are lowercased here. A later call with the same id overwrites the stored
            // default.
            m_requestedIdsWithDefaults[id.ToLowerInvariant()] = defaultValue;
        }

        public void saveRequestedIdsXLIFFv2()
        {
            var xmlDocument = new XmlDocument();
            var xmlXliff = xmlDocument.createChild("xliff");
            xmlXliff.setAttribute("version", "2.0");
            xmlXliff.setAttribute("xmlns", "urn:oasis:names:tc:xliff:document:2.0");
            xmlXliff.setAttribute("srcLang", "en");

            var xmlFile = xmlXliff.createChild("file");
            xmlFile.setAttribute("id", "f1");

            foreach (var reqIdAndDefaultValue in m_requestedIdsWithDefaults.OrderBy(a => a.Key))
            {
                var xmlUnit = xmlFile.createChild("unit");
                xmlUnit.setAttribute("id", reqIdAndDefaultValue.Key);

                var xmlMapping = xmlUnit.createChild("mtc:segment");
                xmlMapping.createChild("source").InnerText = reqIdAndDefaultValue.Value;
            }

            // The relative file name makes this write into the current working directory.
            xmlDocument.Save("AllUsedIdsByApplication.xml");
        }


        public void saveRequestedIdsXLIFFv12()
        {
            // IMPORTANT note:
            // Setting version 'Source' to 1.2 reqires 'target-language'. There is no datatype='plaintext' but 'text-only'. 
            // Empty element <target/> appears really empty with no '\n'    

            if (!Directory.Exists(@"..\..\..\..\Y_NET_PROJECTS"))
            {
                // cannot find source code to check for localized strings
                return;
            }

            // Scanning fills m_requestedIdsWithDefaults, so it must run before the units are
            // written.
            scanSourceCode(@"..\..\..\..\Y_NET_PROJECTS");

            var xmlDocument = new XmlDocument();
            var xmlXliff = xmlDocument.createChild("xliff");
            xmlXliff.setAttribute("xmlns:ns0", "urn:oasis:names:tc:xliff:document:1.2");
            xmlXliff.setAttribute("version", "1.2");

            // The declaration is inserted before the root, so it ends up first in the saved file.
            var decl = xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDocument.InsertBefore(decl, xmlXliff);

            var xmlFile = xmlXliff.createChild("file");
            xmlFile.setAttribute("datatype", "xml");
            xmlFile.setAttribute("original", "messages.xlf");
            xmlFile.setAttribute("source-language", "en");
            xmlFile.setAttribute("target-language", "en-us");

            var xmlTransUnits = xmlFile.createChild("body").createChild("group");
            xmlTransUnits.setAttribute("approved", "yes");

            // write those items that are not localized yet
            foreach (var reqIdAndDefaultValue in m_requestedIdsWithDefaults.Where(a => !m_strings.ContainsKey(a.Key.ToLowerInvariant())).OrderBy(a => a.Key))
            {
                var xmlTransUnit = xmlTransUnits.createChild("trans-unit");
                xmlTransUnit.setAttribute("id", reqIdAndDefaultValue.Key);

                xmlTransUnit.createChild("source").InnerText = reqIdAndDefaultValue.Value;

                if (m_strings.TryGetValue(reqIdAndDefaultValue.Key, out var value))
                {
                    xmlTransUnit.createChild("target").InnerText = value;
                }
            }

            xmlDocument.Save("messages.xlf");
        }

        private void loadXLIFFFile(string locale)
        {
            try
            {
                string filename = Path.Combine(LocalesDirectory, locale + ".xliff");
                if (!File.Exists(filename))
                {
                    // "No_Localization" needs no file and gives an empty table. It returns before
                    // setDefaultStrings, so in this mode even the connection messages fall back to
                    // the caller's defaults.
                    if (locale == "No_Localization")
                    {
                        m_strings = [];
                        return;
                    }

                    throw new Exception("Localizer: Not found: " + filename);
                }

                var document = new XmlDocument();
                document.Load(filename);

                // each value MUST have mandatory 'id' and text value

                // XLIFF v1.2
                // xliff source=EN form, with 'File' and 'Trans-unit' nodes
                // method is based upon: https://helpx.adobe.com/experience-manager/6-3/sites/developing/using/xliff-file-structure.html
                var xmlFile = document.getMandatoryChild("xliff");

                // can be used to debug the localization - shows the text Id instead of the default string
                ShowIdWhenNotFound = xmlFile.getOptionalAttributeAsBool("show_id_not_found", false);

                var versionString = xmlFile.getMandatoryAttributeAsString("version");

                if (versionString == "2.0")
                {
                    // xliff version='2.0': contains 'file' nodes, where each of them contains 'unit' nodes
                    loadXLIFFv2File(xmlFile);
                }
                else if (versionString == "1.2")
                {
                    // xliff version='1.2': contains 'file' nodes, where each of them contains 'body' node, each contains 'trans-unit' nodes
                    loadXLIFFv12File(xmlFile);
                }
                else
                {
                    throw new Exception("Unsupported version of XLIFF (" + versionString + ") -> only 2.0 and 2.1 are supported");
                }

                // Ensure default strings are always available - this fixes issues when application code is newer than localization files
                setDefaultStrings();
            }
            catch (Exception ex)
            {
                // Any failure is wrapped with the locale name. The Locale setter catches it, so
                // the previous locale stays active.
                throw new Exception("Could not open the locale file: " + locale, ex);
            }
        }

        /// <summary>
        /// Sets default strings that should always be available, even if missing from localization files.
        /// This ensures critical error messages work even with outdated translations.
        /// </summary>
        private void setDefaultStrings()
        {
            // Connection error messages - these are critical and should always work
            setStringIfNotExists("Couldnt_Start_Connection", "Couldn't start a connection.");
            setStringIfNotExists("Couldnt_Start_Connection_Text", 
                "Couldn't start a connection. Please check your network interfaces configuration (Common Setup > Network) and whether the selected ones are running and plugged in. Restart the software please.");
            setStringIfNotExists("Couldnt_Start_Connection_ArtNet_Conflict_Text", 
                "Couldn't start the connection.\n\nPossible causes:\n" +
                "1. Port 6454 (ArtNet port) is already in use by another application\n" +
                "2. Windows Firewall is blocking ArtNet communication\n" +
                "3. Network interface is not properly configured\n\n" +
                "Please check Common Setup > Network and ensure the selected interfaces are running and plugged in. Restart the software please.");
            setStringIfNotExists("Firewall_Blocking_ArtNet", "Windows Firewall may be blocking ArtNet...");
            setStringIfNotExists("Firewall_Blocking_ArtNet_Text", "Windows Firewall may be blocking ArtNet communication. Please allow the application in the firewall settings.");
            setStringIfNotExists("Firewall_Check_Failed", "Unable to check Windows Firewall status...");
            setStringIfNotExists("Firewall_Check_Failed_Text", "Unable to check Windows Firewall status. Please verify the firewall settings manually.");
            setStringIfNotExists("Port_6454_In_Use_Title", "Port 6454 is in use");
            setStringIfNotExists("Port_6454_In_Use", "Port 6454 (ArtNet) is already in use by another application. Please close any other applications using this port and restart ELM.");
        }

        /// <summary>
        /// Sets a string value only if the key doesn't already exist in m_strings.
        /// Keys are normalized to lowercase for consistent lookup.
        /// </summary>
        private void setStringIfNotExists(string key, string value)
        {
            // An existing translation is never overwritten. Only ids missing from the file get the
            // built-in English text.
            if (!m_strings.ContainsKey(key.ToLowerInvariant()))
            {
                m_strings[key.ToLowerInvariant()] = value;
            }
        }

        private void loadXLIFFv2File(XmlNode onlyFile)
        {
            // Strings are collected into a new dictionary and swapped in only at the end. A parse
            // error partway through therefore leaves the previous locale's strings in place.
            var strings = new Dictionary<string, string>();

            foreach (XmlNode smallFile in onlyFile.ChildNodes)
            {
                if (string.Equals(smallFile.Name, "file", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (XmlNode mapping in smallFile.ChildNodes)
                    {
                        if (string.Equals(mapping.Name, "unit", StringComparison.InvariantCultureIgnoreCase))
                        {
                            string id = mapping.getMandatoryAttributeAsString("id").ToLowerInvariant();

                            // The mandatory lookup governs what happens when the element is
                            // missing. The null check only matters if that helper returns null
                            // rather than throwing.
                            var match = mapping.getMandatoryChild("mtc:match");

                            if (match != null)
                            {
                                // target is not present in the file when english is used; this is why 'OptionalChild'
                                // is requested here.
                                var target = match.getOptionalChild("mtc:target");
                                // An empty or missing target is not stored, so the id falls
                                // through to the caller's default. Source-language files without
                                // targets rely on this.
                                if (target != null && !string.IsNullOrEmpty(target.InnerText))
                                {
                                    strings[id] = target.InnerText;
                                }

                                // collect defaults only in special cases, otherwise, there is no need to waste memory
                                if (RememberRequestedIds)
                                {
                                    var source = mapping.getOptionalChild("mtc:source");
                                    if (source != null)
                                    {
                                        // Recording reads the source text even for units that have
                                        // no target, so the collected defaults cover untranslated
                                        // ids as well.
                                        m_requestedIdsWithDefaults[id] = source.InnerText;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            m_strings = strings;
        }

        private void loadXLIFFv12File(XmlNode xmlXliff)
        {
            var strings = new Dictionary<string, string>();

            foreach (XmlNode mapping in xmlXliff.ChildNodes)
            {
                if (string.Equals(mapping.Name, "file", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (XmlNode body in mapping.ChildNodes)
                    {
                        if (string.Equals(body.Name, "body", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // In version 1.2 only trans-units nested inside a group element are
                            // read. Units placed directly under body are ignored.
                            foreach (XmlNode group in body.ChildNodes)
                            {
                                if (string.Equals(group.Name, "group", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    foreach (XmlNode transUnit in group.ChildNodes)
                                    {
                                        if (string.Equals(transUnit.Name, "trans-unit", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            string id = transUnit.getMandatoryAttributeAsString("id").ToLowerInvariant();
                                            var target = transUnit.getOptionalChild("target");
                                            if (target != null && !string.IsNullOrEmpty(target.InnerText))
                                            {
                                                strings[id] = target.InnerText;
                                            }

                                            // collect defaults only in special cases, otherwise, there is no need to waste memory
                                            if (RememberRequestedIds)
                                            {
                                                var source = transUnit.getOptionalChild("source");
                                                if (source != null)
                                                {
                                                    m_requestedIdsWithDefaults[id] = source.InnerText;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Same swap as in the 2.0 loader: the old table stays until parsing has fully
            // succeeded.
            m_strings = strings;
        }

        public void scanSourceCode(string rootPath)
        {
            // standard localized messages in ApplicationEventMessage
            m_requestedIdsWithDefaults["Wrong_localized_text_used"] = "Wrong localized text used: {0}";
            m_requestedIdsWithDefaults["No_loc_text_used"] = "No localized text used: {0}";

            // Every .cs file under the root is read, including subfolders. Each pattern's results
            // overwrite earlier keys, so when an id appears more than once, the last file and
            // pattern seen decide the default.
            foreach (var file in Directory.EnumerateFiles(rootPath, "*.cs", SearchOption.AllDirectories))
            {
                // StreamReader detects a byte order mark and otherwise reads the file as UTF-8.
                string contents = readTextFile(file);

                // localize("...")
                foreach ((string, string) locText in scanTextForLocalizePrefix(contents, "localize(\""))
                {
                    string id = locText.Item1;
                    string defaultValue = locText.Item2;

                    m_requestedIdsWithDefaults[id] = defaultValue;
                }

                // Localizer.localize("...")
                foreach ((string, string) locText in scanTextForLocalizePrefix(contents, "Localizer.localize(\""))
                {
                    string id = locText.Item1;
                    string defaultValue = locText.Item2;

                    m_requestedIdsWithDefaults[id] = defaultValue;
                }

                // T("...")
                foreach ((string, string) locText in scanTextForLocalizePrefix(contents, "T(\""))
                {
                    string id = locText.Item1;
                    string defaultValue = locText.Item2;

                    m_requestedIdsWithDefaults[id] = defaultValue;
                }

                // Localizer.T("...")
                foreach ((string, string) locText in scanTextForLocalizePrefix(contents, "Localizer.T(\""))
                {
                    string id = locText.Item1;
                    string defaultValue = locText.Item2;

                    m_requestedIdsWithDefaults[id] = defaultValue;
                }

                // ShowConfirmDialog(...)
                foreach ((string, string) locText in scanTextForShowConfirmMessage(contents))
                {
                    string id = locText.Item1;
                    string defaultValue = locText.Item2;

                    m_requestedIdsWithDefaults[id] = defaultValue;
                }

                // ShowConfirmDialogWithCancel(...)
                foreach ((string, string) locText in scanTextForShowConfirmMessageWithCancel(contents))
                {
                    string id = locText.Item1;
                    string defaultValue = locText.Item2;

                    m_requestedIdsWithDefaults[id] = defaultValue;
                }
            }
        }

        private string readTextFile(string path)
        {
            using (var sr = new StreamReader(path))
            {
                return sr.ReadToEnd();
            }
        }

        IEnumerable<(string, string)> scanTextForLocalizePrefix(string text, string prefix)
        {
            int from = 0;

            while (from < text.Length)
            {
                from = text.IndexOf(prefix, from, StringComparison.Ordinal);
                if (from == -1) break;

                // terminating ')' is not necessary for sub-method call (method call with '(') - can be e.g. LocalizedClass.Method( ..
                // so we first try to find '"' and next ')' which is the next one terminating first quoted string
                // confirmed: the text does not necessarily starts with 'localize', but can be window-name.localize

                int endPos = text.IndexOf(')', from + prefix.Length);
                // With no ')' after the last prefix, there is nothing more to parse, so scanning
                // stops.
                if (endPos == -1) break;

                // extract first quoted (between '"') and second quoted
                // e.g. Id, default_value
                // e.g. Localizer.T("Couldnt_Start_Connection", "Couldn't start a connection. Please...

                string blk = text.Substring(from + prefix.Length, endPos - from - prefix.Length);
                    
                // has only 2 '"', 4 '"' in total
                if (blk.Count(a => a == '"') != 4 ) { from = endPos + 1; continue; }

                int firstQuot = blk.IndexOf('"', StringComparison.Ordinal);
                int secondQuot = blk.IndexOf('"', firstQuot + 1);
                int thirdQuot = blk.IndexOf('"', secondQuot + 1);
                int fourthQuot = blk.IndexOf('"', thirdQuot + 1);

                yield return (blk.Substring(firstQuot + 1, secondQuot - firstQuot - 1), blk.Substring(thirdQuot + 1, fourthQuot - thirdQuot - 1));

                // Scanning continues after the ')' so the same call is not found again.
                from = endPos + 1;
            }
        }

        IEnumerable<(string, string)> scanTextForShowConfirmMessage(string text)
        {            
            string prefix = "ShowConfirmDialog(";

            int from = 0;

            while (from < text.Length)
            {
                from = text.IndexOf(prefix, from, StringComparison.Ordinal);
                if (from == -1) break;

                // terminating ')' is not necessary for sub-method call (method call with '(') - can be e.g. LocalizedClass.Method( ..
                // so we first try to find '"' and next ')' which is the next one terminating first quoted string
                // confirmed: the text does not necessarily starts with 'localize', but can be window-name.localize

                int endPos = text.IndexOf(')', from + prefix.Length);
                if (endPos == -1) break;

                // extract first quoted (between '"') and second quoted
                // e.g. Id, default_value
                // e.g. Localizer.T("Couldnt_Start_Connection", "Couldn't start a connection. Please...

                string blk = text.Substring(from + prefix.Length, endPos - from - prefix.Length);

                // has 8 '"' in total
                if (blk.Count(a => a == '"') != 8) { from = endPos + 1; continue; }

                // get the first:
                int firstQuot = blk.IndexOf('"', StringComparison.Ordinal);
                int secondQuot = blk.IndexOf('"', firstQuot + 1);

                string title = blk.Substring(firstQuot + 1, secondQuot - firstQuot - 1);

                // get the second:
                int thirdQuot = blk.IndexOf('"', secondQuot + 1);
                int fourthQuot = blk.IndexOf('"', thirdQuot + 1);

                string text1 = blk.Substring(thirdQuot + 1, fourthQuot - thirdQuot - 1);

                // All keys are built from the first literal plus a suffix. The two "_Title"
                // results share one key, and in scanSourceCode the later one overwrites the
                // earlier.
                yield return (title + "_Title", text1);

                // get the third and the fourth:
                int fifthQuot = blk.IndexOf('"', fourthQuot + 1);
                int sixthQuot = blk.IndexOf('"', fifthQuot + 1);
                int seventhQuot = blk.IndexOf('"', sixthQuot + 1);
                int eightQuot = blk.IndexOf('"', seventhQuot + 1);

                string text2 = blk.Substring(fifthQuot + 1, sixthQuot - fifthQuot - 1);

                yield return (title + "_Title", text2);

                string text3 = blk.Substring(seventhQuot + 1, eightQuot - seventhQuot - 1);

                yield return (title + "_Text", text3);

                // Resuming after ')' also means a second dialog call inside the same parentheses
                // would be skipped.
                from = endPos + 1;
            }
        }

        IEnumerable<(string, string)> scanTextForShowConfirmMessageWithCancel(string text)
        {
            string prefix = "ShowConfirmDialogWithCancel(";

            int from = 0;

            while (from < text.Length)
            {
                from = text.IndexOf(prefix, from, StringComparison.Ordinal);
                if (from == -1) break;

                // terminating ')' is not necessary for sub-method call (method call with '(') - can be e.g. LocalizedClass.Method( ..
                // so we first try to find '"' and next ')' which is the next one terminating first quoted string
                // confirmed: the text does not necessarily starts with 'localize', but can be window-name.localize

                int endPos = text.IndexOf(')', from + prefix.Length);
                if (endPos == -1) break;

                // extract first quoted (between '"') and second quoted
                // e.g. Id, default_value
                // e.g. Localizer.T("Couldnt_Start_Connection", "Couldn't start a connection. Please...

                string blk = text.Substring(from + prefix.Length, endPos - from - prefix.Length);

                // has 10 '"' in total
                if (blk.Count(a => a == '"') != 10) { from = endPos + 1; continue; }

                // get the first:
                int firstQuot = blk.IndexOf('"', StringComparison.Ordinal);
                int secondQuot = blk.IndexOf('"', firstQuot + 1);

                string title = blk.Substring(firstQuot + 1, secondQuot - firstQuot - 1);

                // get the second:
                int thirdQuot = blk.IndexOf('"', secondQuot + 1);
                int fourthQuot = blk.IndexOf('"', thirdQuot + 1);

                string text1 = blk.Substring(thirdQuot + 1, fourthQuot - thirdQuot - 1);

                yield return (title + "_Title", text1);

                // get the third and the fourth:
                int fifthQuot = blk.IndexOf('"', fourthQuot + 1);
                int sixthQuot = blk.IndexOf('"', fifthQuot + 1);
                int seventhQuot = blk.IndexOf('"', sixthQuot + 1);
                int eightQuot = blk.IndexOf('"', seventhQuot + 1);

                string text2 = blk.Substring(fifthQuot + 1, sixthQuot - fifthQuot - 1);

                yield return (title + "_Title", text2);

                string text4 = blk.Substring(seventhQuot + 1, eightQuot - seventhQuot - 1);

                yield return (title + "_Text", text4);

                // get the fifth:
                int ninthQuot = blk.IndexOf('"', eightQuot + 1);
                int tenthQuot = blk.IndexOf('"', ninthQuot + 1);

                string text3 = blk.Substring(ninthQuot + 1, tenthQuot - ninthQuot - 1);

                // This is the third result under the "_Title" key. Because scanSourceCode assigns
                // in order, this last literal is the one kept for that key.
                yield return (title + "_Title", text3);

                from = endPos + 1;
            }
        }



        /// <summary>
        /// Keys are always lowercased. The dictionary is replaced as a whole on each locale load,
        /// never merged.
        /// </summary>
        private Dictionary<string, string> m_strings = [];
        /// <summary>
        /// Filled by runtime lookups, by loaders while recording is on, and by scanSourceCode.
        /// Entries added by scanning keep the case of the id as written in the source, while the
        /// other two paths store lowercased keys.
        /// </summary>
        private Dictionary<string, string> m_requestedIdsWithDefaults = [];

        private string m_locale = "";
    }
}
