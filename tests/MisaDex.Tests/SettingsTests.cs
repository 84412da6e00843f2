/*
 * Tests the static Settings class: a full round trip through the XML files, Load's handling of
 * missing or bad files, the list limits in LoadMudLists, the Print output and Action.Check. Each
 * test points Settings at its own empty temp folder with emptied lists before it runs.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace MisaDex.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this initializer gives every test its own
        /// folder.
        /// </summary>
        string dir = TestHelpers.UseTempSettingsFolder();

        void WriteFile(string name, string xml)
        {
            File.WriteAllText(Path.Combine(dir, name), xml);
        }

        [Fact]
        public void SaveThenLoadRoundTripsEverything()
        {
            Settings.LastHost = "mud.example";
            Settings.LastJoinPort = 4000;
            Settings.EchoOn = false;
            Settings.WindowWid = 640;
            Settings.ColorPrefs[(int)MudColors.Text] = Color.Red;
            Settings.CurrentFont = new Font(FontFamily.GenericMonospace, 12f);
            Settings.RecentMuds.Add(new MudEntry { Hostname = "recent.example", Port = 23 });
            Settings.AllMuds.Add(new MudEntry { Hostname = "all.example", Port = 7777 });
            Settings.Aliases.Add(new Alias { CmdString = "n", ActionString = "north" });
            Settings.Actions.Add(new Action("You are hungry.", "eat bread"));
            Settings.Save();

            // The lists are emptied and the values changed, so the asserts below pass only if Load
            // read them back from the files.
            Settings.RecentMuds.Clear();
            Settings.AllMuds.Clear();
            Settings.Aliases.Clear();
            Settings.Actions.Clear();
            Settings.LastHost = "";
            Settings.LastJoinPort = 0;
            Settings.EchoOn = true;
            Settings.WindowWid = -1;
            Settings.Load();

            Assert.Equal("mud.example", Settings.LastHost);
            Assert.Equal(4000, Settings.LastJoinPort);
            Assert.False(Settings.EchoOn);
            Assert.Equal(640, Settings.WindowWid);
            // The colours are compared by ToArgb, because Color equality also compares whether a
            // colour is named, and a loaded colour may not be.
            Assert.Equal(Color.Red.ToArgb(), Settings.ColorPrefs[(int)MudColors.Text].ToArgb());
            Assert.Equal(12f, Settings.CurrentFont.Size);
            Assert.Equal("recent.example:23", Settings.RecentMuds.Select(m => m.Hostname + ":" + m.Port).Single());
            Assert.Equal("all.example:7777", Settings.AllMuds.Select(m => m.Hostname + ":" + m.Port).Single());
            Assert.Equal("{n} now aliases {north}", Settings.Aliases.Single().ToString());
            Assert.Equal("{You are hungry.} now triggers {eat bread}", Settings.Actions.Single().ToString());
        }

        [Fact]
        public void LoadKeepsHeldValuesForMalformedMissingOrRootlessFiles()
        {
            // These are the held values; with no files at all, Load leaves them as they are.
            Settings.HistoryLength = 123;
            Settings.CheckUpdateOnStartup = false;
            Settings.Load(); // no files at all
            Assert.Equal(123, Settings.HistoryLength);

            // Values that cannot be parsed, such as "lots" and "maybe", leave the held 123 and
            // false.
            WriteFile("MisaDexSettings.xml", "<Settings><HistoryLength>lots</HistoryLength><CheckUpdateOnStartup>maybe</CheckUpdateOnStartup></Settings>");
            Settings.Load();
            Assert.Equal(123, Settings.HistoryLength);
            Assert.False(Settings.CheckUpdateOnStartup);

            // A root other than Settings is ignored.
            WriteFile("MisaDexSettings.xml", "<Options><HistoryLength>5</HistoryLength></Options>");
            Settings.Load();
            Assert.Equal(123, Settings.HistoryLength);

            // A missing end tag makes the XML malformed; Load ignores the file instead of
            // throwing.
            WriteFile("MisaDexSettings.xml", "<Settings><HistoryLength>5</HistoryLength>");
            Settings.Load();
            Assert.Equal(123, Settings.HistoryLength);
        }

        [Fact]
        public void LoadMudListsStopsAtBothLimits()
        {
            // The limits are static, so the finally block restores them for other tests.
            int maxRecent = Settings.MaxRecentMuds, maxMuds = Settings.MaxMuds;
            try
            {
                Settings.MaxRecentMuds = 2;
                Settings.MaxMuds = 3;
                string entry = "<H>h</H><P>1</P>";
                // Four R entries against a limit of 2, and five M entries against a limit of 3:
                // loading stops at 2 and 3.
                WriteFile("MisaDexLists.xml", "<MudLists>" + string.Concat(Enumerable.Repeat("<R>" + entry + "</R>", 4))
                    + string.Concat(Enumerable.Repeat("<M>" + entry + "</M>", 5)) + "</MudLists>");
                Settings.LoadMudLists();
                Assert.Equal(2, Settings.RecentMuds.Count);
                Assert.Equal(3, Settings.AllMuds.Count);
            }
            finally
            {
                Settings.MaxRecentMuds = maxRecent;
                Settings.MaxMuds = maxMuds;
            }
        }

        [Fact]
        public void PrintReportsSettingsAliasesAndActions()
        {
            Settings.EchoOn = true;
            Settings.ClearInput = false;
            Settings.Aliases.Add(new Alias { CmdString = "k", ActionString = "kill" });
            Settings.Actions.Add(new Action("hello", "wave"));

            // Print starts each line with "::"; PrintAliases and PrintActions use no prefix and
            // indent each entry by two spaces.
            string print = Settings.Print();
            Assert.Contains(":: Settings:", print);
            Assert.Contains("::   Echo is On", print);
            Assert.Contains("::   Clear Input is Off", print);
            Assert.Contains(":: Aliases: 1", print);
            Assert.Contains("::  {k} now aliases {kill}", print);
            Assert.Contains("::  {hello} now triggers {wave}", print);

            // Removing \r lets the comparison hold whether lines end in \r\n or \n.
            Assert.Equal("Aliases: 1\n  {k} now aliases {kill}\n", Settings.PrintAliases().Replace("\r", ""));
            Assert.Equal("Actions: 1\n  {hello} now triggers {wave}\n", Settings.PrintActions().Replace("\r", ""));
        }

        [Fact]
        public void ActionCheckMatchesTheWholeTextCaseSensitively()
        {
            Action action = new Action("You are hungry.", "eat bread");
            // Only the exact text matches: a change of case, extra text after it or a part of it
            // all fail.
            Assert.True(action.Check("You are hungry."));
            Assert.False(action.Check("you are hungry."));
            Assert.False(action.Check("You are hungry. Very."));
            Assert.False(action.Check("hungry"));
        }
    }
}
