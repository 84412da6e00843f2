/*
 * Checks that Form1 takes its bounds from MisaDexSettings.xml when shown, and that closing writes
 * the new bounds back and creates the lists, aliases and actions files.
 */
using System.Drawing;
using System.IO;
using System.Xml;
using Xunit;

namespace MisaDex.Tests
{
    public class Form1Tests
    {
        [Fact]
        public void WindowTakesSavedBoundsAndClosingSavesThemWithAllFiles()
        {
            string dir = TestHelpers.UseTempSettingsFolder();
            // CheckUpdateOnStartup is False so that Form1_Load starts no update check.
            File.WriteAllText(Path.Combine(dir, "MisaDexSettings.xml"),
                "<Settings><WindowLeft>40</WindowLeft><WindowTop>50</WindowTop><WindowWid>500</WindowWid>" +
                "<WindowHgt>400</WindowHgt><CheckUpdateOnStartup>False</CheckUpdateOnStartup></Settings>");

            Form1 form = new Form1();
            // Show raises Load, which reads the file written above.
            form.Show();
            Assert.Equal(new Rectangle(40, 50, 500, 400), form.Bounds);

            form.Bounds = new Rectangle(60, 70, 520, 420);
            // Close raises FormClosing, which saves the new bounds.
            form.Close();

            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(dir, "MisaDexSettings.xml"));
            Assert.Equal("60 70 520 420", string.Join(" ", doc.SelectSingleNode("/Settings/WindowLeft").InnerText,
                doc.SelectSingleNode("/Settings/WindowTop").InnerText, doc.SelectSingleNode("/Settings/WindowWid").InnerText,
                doc.SelectSingleNode("/Settings/WindowHgt").InnerText));
            // The folder started empty, so these files exist only because saving wrote them.
            Assert.True(File.Exists(Path.Combine(dir, "MisaDexLists.xml")));
            Assert.True(File.Exists(Path.Combine(dir, "MisaDexAliases.xml")));
            Assert.True(File.Exists(Path.Combine(dir, "MisaDexActions.xml")));
        }
    }
}
