/*
 * Keeps the client's preferences, connection history, aliases and actions in static fields and
 * saves them as four XML files in a MisaDex folder under the user's documents directory. Save
 * writes each file through a fresh indented writer from SetupFileAndWriter. Load reads them back
 * through LoadDocument, which yields null for a missing or unparsable file, so that loader returns
 * and leaves the fields as they are. Colors and the font are written only when they differ from
 * their defaults, so LoadSettings first resets both from DefaultColorPrefs and DefaultFont.
 * Whatever those hold when it runs becomes the baseline.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.IO;

namespace MisaDex
{
    public static class Settings
    {
        public static string VersionNumber = "1.0.0";

        //************* Colors ***************
        public static Color[] DefaultColorPrefs = new Color[Enum.GetNames(typeof(MudColors)).Length];
        /// <summary>
        /// Sized from the MudColors name count; slot x pairs with the member whose value is x
        /// through Enum.GetName in SaveSettings and LoadSettings. LoadSettings overwrites the whole
        /// array from DefaultColorPrefs before applying stored colors.
        /// </summary>
        public static Color[] ColorPrefs = new Color[Enum.GetNames(typeof(MudColors)).Length];
        
        //************* Fonts ****************
        public const char DefaultCmdChar = '#';
        public const char DefaultCmdDelim = '|';
        /// <summary>
        /// Baseline for CurrentFont: LoadSettings resets CurrentFont to it, and SaveSettings omits
        /// the Font element while CurrentFont is this same object.
        /// </summary>
        public static Font DefaultFont;
        public static Font CurrentFont;
        /// <summary>
        /// Converts fonts to and from invariant-culture strings, so the stored Font element reads
        /// the same whatever the machine's locale.
        /// </summary>
        public static FontConverter fontConverter = new FontConverter();
        public static char CmdChar = DefaultCmdChar;
        public static char CmdDelim = DefaultCmdDelim;
        public static Font FixedSys;
        public static Font TextFont;

        /// <summary>
        /// Saved as R elements and reloaded up to MaxRecentMuds entries; loading appends to these
        /// lists rather than replacing their contents.
        /// </summary>
        public static List<MudEntry> RecentMuds = new List<MudEntry>();
        public static List<MudEntry> AllMuds = new List<MudEntry>();
        public static List<Alias> Aliases = new List<Alias>();
        public static List<Action> Actions = new List<Action>();

        //********* XML filenames *************
        public static string strExeName = "MisaDex.exe";
        /// <summary>
        /// Each name starts with a backslash because it is appended directly to strMisaDexFilePath,
        /// which has no trailing separator.
        /// </summary>
        public static string strSettingsFileName = @"\MisaDexSettings.xml";
        public static string strMudListsFileName = @"\MisaDexLists.xml";
        public static string strAliasesFileName = @"\MisaDexAliases.xml";
        public static string strActionsFileName = @"\MisaDexActions.xml";
        /// <summary>
        /// Root of all saved files, computed once when the class is first used.
        /// </summary>
        public static string strMisaDexFilePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\MisaDex";
        /// <summary>
        /// Static initializers run in textual order, so this and the next path must stay below
        /// strMisaDexFilePath to see its value rather than null.
        /// </summary>
        public static string strMisaDexFilesFolderPath = strMisaDexFilePath + @"\Files\";
        public static string strUpdateBatchFileNamePath = strMisaDexFilePath + @"\Update_MisaDex.bat";

        // Runtime Settings
        public static int AutoLogInterval = 0;
        public static bool CheckUpdateOnStartup = true;
        public static string LastHost = "game-server.example";
        public static string UpdateHost = "update-server.example";
        public static int LastJoinPort = 8500;
        public static int HistoryLength = 200;
        public static int ScrollBufferLength = 3000;
        public static bool EchoOn = true;
        public static bool ClearInput = true;
        public static bool HighlightInput = false;
        /// <summary>
        /// Caps how many R entries LoadMudLists reads; the check runs after each entry is added.
        /// </summary>
        public static int MaxRecentMuds = 5;
        public static int MaxMuds = 65000;

        // Window Size Settings
        public static int WindowLeft = -1;
        /// <summary>
        /// All four start at -1 and keep it unless a stored element of the same name parses as an
        /// int.
        /// </summary>
        public static int WindowTop = -1;
        public static int WindowHgt = -1;
        public static int WindowWid = -1;

        /// <summary>
        /// Prefix placed before every line that Print emits; PrintAliases and PrintActions do not
        /// use it.
        /// </summary>
        public static string sysmsg = ":: ";

        /// <summary>
        /// A header with the count, then each alias indented two spaces using its own ToString; an
        /// empty list gives only the header line, "Aliases: 0".
        /// </summary>
        public static string PrintAliases()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Aliases: " + Aliases.Count);
            foreach (Alias al in Aliases)
            {
                sb.AppendLine("  " + al.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same layout as PrintAliases, each line from Action.ToString, e.g. "  {k} now triggers
        /// {kill orc}".
        /// </summary>
        public static string PrintActions()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Actions: " + Actions.Count);
            foreach (Action ac in Actions)
            {
                sb.AppendLine("  " + ac.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every line carries the sysmsg prefix: numeric settings with units, each on/off flag,
        /// then aliases and actions with one space after the prefix. Colors, font, hosts and window
        /// size are not included.
        /// </summary>
        public static string Print()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(sysmsg + "Settings:");
            sb.AppendLine(sysmsg + "  AutoLog Interval: " + AutoLogInterval + " seconds");
            sb.AppendLine(sysmsg + "  History Length: " + HistoryLength + " commands");
            sb.AppendLine(sysmsg + "  Scroll Buffer Length: " + ScrollBufferLength + " lines");
            if (EchoOn)
            {
                sb.AppendLine(sysmsg + "  Echo is On");
            }
            else
            {
                sb.AppendLine(sysmsg + "  Echo is Off");
            }
            if (ClearInput)
            {
                sb.AppendLine(sysmsg + "  Clear Input is On");
            }
            else
            {
                sb.AppendLine(sysmsg + "  Clear Input is Off");
            }
            if (HighlightInput)
            {
                sb.AppendLine(sysmsg + "  Highlight Input is On");
            }
            else
            {
                sb.AppendLine(sysmsg + "  Highlight Input is Off");
            }

            sb.AppendLine(sysmsg + "Aliases: " + Aliases.Count);
            foreach (Alias al in Aliases)
            {
                sb.AppendLine(sysmsg + " " + al.ToString());
            }

            sb.AppendLine(sysmsg + "Actions: " + Actions.Count);
            foreach (Action ac in Actions)
            {
                sb.AppendLine(sysmsg + " " + ac.ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes the four files in sequence, each with its own writer; an exception in one stops
        /// the ones after it, while files already written stay on disk.
        /// </summary>
        public static void Save()
        {
            // Save XML files
            SaveSettings();
            SaveAliases();
            SaveActions();
            SaveMudLists();
        }

        /// <summary>
        /// Creates the folder if needed, then opens an indented XmlWriter on the folder path plus
        /// FileName; XmlWriter.Create replaces any existing file. The caller owns the writer and
        /// must Close it so the output is flushed.
        /// </summary>
        public static XmlWriter SetupFileAndWriter(string FileName)
        {        
            // Create the folder if it doesn't exist
            if (Directory.Exists(strMisaDexFilePath) == false)
            {
                Directory.CreateDirectory(strMisaDexFilePath);
            }

            // Setup the file
            string fullfilename = strMisaDexFilePath + FileName;
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            return XmlWriter.Create(fullfilename, settings);
        }

        public static void SaveSettings()
        {
            // Writes one Settings element whose children are named after the fields; booleans are
            // written through bool.ToString as "True" or "False", which bool.TryParse reads back.
            XmlWriter writer = SetupFileAndWriter(strSettingsFileName);

            // Save runtime settings
            writer.WriteStartDocument();

            writer.WriteStartElement("Settings");

            writer.WriteElementString("LastHost", LastHost);
            writer.WriteElementString("UpdateHost", UpdateHost);
            writer.WriteElementString("LastJoinPort", LastJoinPort.ToString());
            writer.WriteElementString("AutoLogInterval", AutoLogInterval.ToString());
            writer.WriteElementString("CheckUpdateOnStartup", CheckUpdateOnStartup.ToString());
            writer.WriteElementString("HistoryLength", HistoryLength.ToString());
            writer.WriteElementString("ScrollBufferLength", ScrollBufferLength.ToString());
            writer.WriteElementString("EchoOn", EchoOn.ToString());
            writer.WriteElementString("ClearInput", ClearInput.ToString());
            writer.WriteElementString("HighlightInput", HighlightInput.ToString());
            writer.WriteElementString("WindowLeft", WindowLeft.ToString());
            writer.WriteElementString("WindowTop", WindowTop.ToString());
            writer.WriteElementString("WindowHgt", WindowHgt.ToString());
            writer.WriteElementString("WindowWid", WindowWid.ToString());

            // Written only when changed, so a missing Font element means the default; LoadSettings
            // depends on resetting CurrentFont first.
            if (CurrentFont != DefaultFont)
            {
                writer.WriteElementString("Font", fontConverter.ConvertToInvariantString(CurrentFont));
            }

            // Only colors that differ from their defaults are written, each named after its
            // MudColors member with the ARGB value as a signed integer, e.g. opaque red 0xFFFF0000
            // becomes -65536.
            for (int x = 0; x < ColorPrefs.Length; x++)
            {
                if (ColorPrefs[x] != DefaultColorPrefs[x])
                {
                    writer.WriteElementString(Enum.GetName(typeof(MudColors), x), ColorPrefs[x].ToArgb().ToString());
                }
            }

            writer.WriteEndElement();

            writer.WriteEndDocument();
            // Close ends the document and flushes the buffered output to the file.
            writer.Close();
        }

        /// <summary>
        /// Recent entries become R and all entries become M inside one MudLists root, each holding
        /// host H and port P. LoadMudLists finds them by tag name anywhere in the document, so the
        /// order of the two groups does not matter on reload.
        /// </summary>
        public static void SaveMudLists()
        {
            XmlWriter writer = SetupFileAndWriter(strMudListsFileName);

            writer.WriteStartDocument();

            writer.WriteStartElement("MudLists");

            foreach (MudEntry m in RecentMuds)
            {
                writer.WriteStartElement("R");
                writer.WriteElementString("H", m.Hostname);
                writer.WriteElementString("P", m.Port.ToString());
                writer.WriteEndElement();
            }

            foreach (MudEntry m in AllMuds)
            {
                writer.WriteStartElement("M");
                writer.WriteElementString("H", m.Hostname);
                writer.WriteElementString("P", m.Port.ToString());
                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            writer.WriteEndDocument();
            writer.Close();
        }

        /// <summary>
        /// Each alias becomes an Al element with C for the command and A for the action, the names
        /// LoadAliases switches on.
        /// </summary>
        public static void SaveAliases()
        {
            XmlWriter writer = SetupFileAndWriter(strAliasesFileName);

            writer.WriteStartDocument();

            writer.WriteStartElement("Aliases");

            foreach (Alias al in Aliases)
            {
                writer.WriteStartElement("Al");
                writer.WriteElementString("C", al.CmdString);
                writer.WriteElementString("A", al.ActionString);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            writer.WriteEndDocument();
            writer.Close();
        }

        /// <summary>
        /// Same shape as SaveAliases but with Ac elements, which LoadActions looks for.
        /// </summary>
        public static void SaveActions()
        {
            XmlWriter writer = SetupFileAndWriter(strActionsFileName);

            writer.WriteStartDocument();

            writer.WriteStartElement("Actions");

            foreach (Action ac in Actions)
            {
                writer.WriteStartElement("Ac");
                writer.WriteElementString("C", ac.CmdString);
                writer.WriteElementString("A", ac.ActionString);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();

            writer.WriteEndDocument();
            writer.Close();
        }

        /// <summary>
        /// Each loader handles a missing file on its own, so any subset of the four files may
        /// exist.
        /// </summary>
        public static void Load()
        {
            // Load all of the Settings from saved XML files
            LoadSettings();
            LoadMudLists();
            LoadAliases();
            LoadActions();
        }

        /// <summary>
        /// Returns null both when the file is absent and when it fails to parse, so callers cannot
        /// tell the two apart and treat either as nothing to load.
        /// </summary>
        public static XmlDocument LoadDocument(string FileName)
        {
            string DocPath = strMisaDexFilePath + FileName;
            if (File.Exists(DocPath) == false)
                return null;
            XmlDocument doc = new XmlDocument();
            // With no resolver, the parser does not fetch external resources such as a DTD or
            // external entities named in the file.
            doc.XmlResolver = null;
            try
            {
                doc.Load(DocPath);
            }
            catch
            {
                return null;
            }
            return doc;
        }

        /// <summary>
        /// Other fields are not reset here: they keep their current values when their element is
        /// missing or its text does not parse.
        /// </summary>
        public static void LoadSettings()
        {
            // Copy the Default Color Preferences
            Array.Copy(DefaultColorPrefs, ColorPrefs, ColorPrefs.Length);
            CurrentFont = DefaultFont;

            // Load the Settings document
            XmlDocument settings = LoadDocument(strSettingsFileName);
            if (settings == null)
            {
                return;
            }

            // Get the List of Nodes in the Document
            XmlNodeList nodeLst = settings.GetElementsByTagName("Settings");
            // GetElementsByTagName returns an empty list rather than null; with no Settings
            // element the values held are kept.
            if (nodeLst.Count == 0)
            {
                return;
            }

            // Only the first Settings element is read, and only its direct children are matched by
            // name.
            XmlNode root = nodeLst.Item(0);
            int TempInt = 0;
            bool TempBool = false;

            foreach (XmlNode node in root.ChildNodes)
            {
                // Each child name is compared with every MudColors name; a match sets that slot
                // from the stored ARGB integer, and text that is not an integer leaves the default
                // in place.
                for (int x = 0; x < Enum.GetNames(typeof(MudColors)).Length; x++)
                {
                    if (node.Name == Enum.GetName(typeof(MudColors), x))
                    {
                        if (int.TryParse(node.InnerText, out TempInt))
                        {
                            ColorPrefs[x] = Color.FromArgb(TempInt);
                        }
                    }
                }

                // Unknown element names are skipped; numbers and booleans go through TryParse, so
                // bad text keeps the current value instead of throwing.
                switch (node.Name)
                {
                    case "LastJoinPort":
                        if (int.TryParse(node.InnerText, out TempInt))
                        {
                            LastJoinPort = TempInt;
                        }
                        break;
                    case "LastHost":
                        LastHost = node.InnerText;
                        break;
                    case "UpdateHost":
                        UpdateHost = node.InnerText;
                        break;
                    case "AutoLogInterval":
                        if (int.TryParse(node.InnerText, out TempInt))
                        {
                            AutoLogInterval = TempInt;
                        }
                        break;
                    case "CheckUpdateOnStartup":
                        if (bool.TryParse(node.InnerText, out TempBool))
                        {
                            CheckUpdateOnStartup = TempBool;
                        }
                        break;
                    case "HistoryLength":
                        if (int.TryParse(node.InnerText, out TempInt))
                        {
                            HistoryLength = TempInt;
                        }
                        break;
                    case "ScrollBufferLength":
                        if (int.TryParse(node.InnerText, out TempInt))
                        {
                            ScrollBufferLength = TempInt;
                        }
                        break;
                    case "EchoOn":
                        if (bool.TryParse(node.InnerText, out TempBool))
                        {
                            EchoOn = TempBool;
                        }
                        break;
                    case "ClearInput":
                        if (bool.TryParse(node.InnerText, out TempBool))
                        {
                            ClearInput = TempBool;
                        }
                        break;
                    case "HighlightInput":
                        if (bool.TryParse(node.InnerText, out TempBool))
                        {
                            HighlightInput = TempBool;
                        }
                        break;
                    case "WindowLeft":
                        if (int.TryParse(node.InnerText, out TempInt))
                        {
                            WindowLeft = TempInt;
                        }
                        break;
                    case "WindowTop":
                        if (int.TryParse(node.InnerText, out TempInt))
                        {
                            WindowTop = TempInt;
                        }
                        break;
                    case "WindowHgt":
                        if (int.TryParse(node.InnerText, out TempInt))
                        {
                            WindowHgt = TempInt;
                        }
                        break;
                    case "WindowWid":
                        if (int.TryParse(node.InnerText, out TempInt))
                        {
                            WindowWid = TempInt;
                        }
                        break;

                    // A failed conversion, or one that does not yield a Font, falls back to
                    // DefaultFont rather than keeping an earlier value.
                    case "Font":
                        try
                        {
                            Font newFont;
                            newFont = fontConverter.ConvertFromInvariantString(node.InnerText) as Font;
                            if (newFont != null)
                            {
                                CurrentFont = newFont;
                            }
                            else
                            {
                                CurrentFont = DefaultFont;
                            }
                        }
                        catch
                        {
                            CurrentFont = DefaultFont;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Each MudEntry is added to its list before its children are read, so an R or M element
        /// without H or P still yields an entry with that member unset. Ports use int.Parse, so
        /// non-numeric P text throws out of this method.
        /// </summary>
        public static void LoadMudLists()
        {
            // Load the mud lists document
            XmlDocument settings = LoadDocument(strMudListsFileName);
            if (settings == null)
            {
                return;
            }

            // Parse all of the recently accessed mud entries
            XmlNodeList nodeLst = settings.GetElementsByTagName("R");
            foreach (XmlNode rootnode in nodeLst)
            {
                MudEntry m = new MudEntry();
                RecentMuds.Add(m);

                foreach (XmlNode node in rootnode.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "H":
                            m.Hostname = node.InnerText;
                            break;
                        case "P":
                            m.Port = int.Parse(node.InnerText);
                            break;
                    }
                }
                // Checked after adding, so entries already in the list count too: if RecentMuds
                // holds 5 before loading, the first R element is still added and the loop stops at
                // 6.
                if (RecentMuds.Count >= MaxRecentMuds)
                    break;
            }

            // Parse all mud entries
            nodeLst = settings.GetElementsByTagName("M");
            foreach (XmlNode rootnode in nodeLst)
            {
                MudEntry m = new MudEntry();
                AllMuds.Add(m);

                foreach (XmlNode node in rootnode.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "H":
                            m.Hostname = node.InnerText;
                            break;
                        case "P":
                            m.Port = int.Parse(node.InnerText);
                            break;
                    }
                }
                // As with the recent list, at most MaxMuds entries are read, e.g. 65000 with the
                // default.
                if (AllMuds.Count >= MaxMuds)
                    break;
            }
        }

        /// <summary>
        /// Adds one Alias per Al element anywhere in the document; its C and A children set the
        /// command and action, and a missing child leaves that member unset.
        /// </summary>
        public static void LoadAliases()
        {
            // Load the Aliases document
            XmlDocument aliases = LoadDocument(strAliasesFileName);
            if (aliases == null)
            {
                return;
            }

            // Get the List of Nodes in the Document
            XmlNodeList rootNodeLst = aliases.GetElementsByTagName("Al");
            if (rootNodeLst == null)
            {
                return;
            }

            // Read all of the Nodes and add an alias for each
            foreach (XmlNode rootnode in rootNodeLst)
            {
                Alias NewAlias = new Alias();
                Aliases.Add(NewAlias);
                foreach (XmlNode node in rootnode.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "C": // The Alias Command
                            NewAlias.CmdString = node.InnerText;
                            break;
                        case "A": // The Alias Action
                            NewAlias.ActionString = node.InnerText;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Works like LoadAliases for Ac elements, using Action's empty constructor, so a missing C
        /// or A leaves CmdString or ActionString null.
        /// </summary>
        public static void LoadActions()
        {
            // Load the Actions document
            XmlDocument actions = LoadDocument(strActionsFileName);
            if (actions == null)
            {
                return;
            }

            // Get the List of Nodes in the Document
            XmlNodeList rootNodeLst = actions.GetElementsByTagName("Ac");
            if (rootNodeLst == null)
            {
                return;
            }

            // Read all of the Nodes and add an action for each
            foreach (XmlNode rootnode in rootNodeLst)
            {
                Action NewAction = new Action();
                Actions.Add(NewAction);
                foreach (XmlNode node in rootnode.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "C": // The Action Command
                            NewAction.CmdString = node.InnerText;
                            break;
                        case "A": // The Action Commands
                            NewAction.ActionString = node.InnerText;
                            break;
                    }
                }
            }
        }
    }
}
