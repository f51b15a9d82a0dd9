/*
 * Builds the view keys from each {DynamicResource name} reference in the two windows, and the
 * language codes from App.xaml.cs case labels. It expects 24 codes, then loads each code's
 * dictionary and requires its sorted keys to equal the sorted view keys exactly.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace UpgradeUI.Tests
{
    /// <summary>
    /// WPF cannot load here, so the dictionaries are checked from the sources: every language that
    /// App.IsSupportLanguage accepts has language/&lt;code&gt;.xaml, holding every key the views use.
    /// </summary>
    public class LanguageTests
    {
        /// <summary>
        /// Climbs four folders from the test assembly's base directory, so this only finds src when
        /// the build output sits at that depth.
        /// </summary>
        private static readonly string SRC_PATH = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src");
        private static readonly XNamespace XAML = "http://schemas.microsoft.com/winfx/2006/xaml";

        [Fact]
        public void EverySupportedLanguageHoldsEveryKeyTheViewsUse()
        {
            string views = File.ReadAllText(Path.Combine(SRC_PATH, "MainWindow.xaml")) + File.ReadAllText(Path.Combine(SRC_PATH, "AgreementWindow.xaml"));
            // Distinct and OrderBy let the list be compared with SequenceEqual below. A key used
            // in both windows counts once, and \w+ matches only letters, digits and underscores.
            string[] viewKeys = Regex.Matches(views, @"\{DynamicResource (\w+)\}").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().OrderBy(k => k).ToArray();
            // Only labels shaped like two lowercase letters, a dash and two uppercase letters are
            // counted. A code written any other way is missed, and the count check then fails.
            string[] codes = Regex.Matches(File.ReadAllText(Path.Combine(SRC_PATH, "App.xaml.cs")), "case \"([a-z]{2}-[A-Z]{2})\":").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

            Assert.Equal(24, codes.Length);
            Assert.NotEmpty(viewKeys);
            foreach (string code in codes)
            {
                XDocument dictionary = XDocument.Load(Path.Combine(SRC_PATH, "language", code + ".xaml"));
                // Entries whose text is empty or whitespace are left out, so they count as
                // missing. A duplicate key appears twice and fails the comparison.
                string[] keys = dictionary.Root.Elements().Where(e => !string.IsNullOrWhiteSpace(e.Value)).Select(e => (string)e.Attribute(XAML + "Key")).OrderBy(k => k).ToArray();
                Assert.True(viewKeys.SequenceEqual(keys), code + " holds " + string.Join(",", keys));
            }
        }
    }
}
