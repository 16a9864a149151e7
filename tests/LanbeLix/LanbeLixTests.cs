/*
 * Tests three LanbeLix helpers. The ErrorManager tests push WPF-style binding trace events through
 * BindingErrorTraceListener and check which ones become typed alerts, plain alerts or nothing;
 * they also check that animation warnings become one warning per line. The MRU tests run
 * MRUManager over settings whose provider keeps everything in memory and check order, cap,
 * dropping of missing files and saving. The TimeSpan tests check which units ToSignificantString
 * shows.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LanbeLix;
using LanbeLix.Alerts;
using LanbeLix.Helpers;
using Xunit;

namespace Tests.LanbeLix
{
    public class ErrorManagerTests
    {
        /// <summary>
        /// A complete path error, from which the parser is expected to pick out the path, data
        /// item, element type and name, target property and type.
        /// </summary>
        private const string PathError =
            "BindingExpression path error: 'Naem' property not found on 'object' ''Person' (HashCode=123)'. BindingExpression:Path=Naem; DataItem='Person' (HashCode=123); target element is 'TextBlock' (Name='title'); target property is 'Text' (type 'String')";

        /// <summary>
        /// Creates a fresh ErrorManager on each call, so each test sees only its own alerts. The id
        /// becomes the number in the trace header, so 40 gives 'System.Windows.Data Error: 40 : '.
        /// </summary>
        private static ErrorManager Trace(string message, int id)
        {
            var errorManager = new ErrorManager();
            // WPF traces binding errors through the source "System.Windows.Data": the listener gets the
            // header by Write and the message by WriteLine.
            var source = new TraceSource("System.Windows.Data", SourceLevels.All);
            // A new TraceSource carries a DefaultTraceListener, and clearing it means the event
            // reaches only the listener under test.
            source.Listeners.Clear();
            source.Listeners.Add(new BindingErrorTraceListener(errorManager));
            source.TraceEvent(TraceEventType.Error, id, message);
            return errorManager;
        }

        [Fact]
        public void BindingPathErrorLineBecomesParsedAlert()
        {
            // Single fails on zero or several alerts, and IsType demands exactly
            // BindingErrorAlert.
            var alert = Assert.IsType<BindingErrorAlert>(Assert.Single(Trace(PathError, 40).Alerts));

            Assert.Equal(AlertType.Error, alert.AlertType);
            Assert.Equal("Naem", alert.Path);
            Assert.Equal("Person", alert.Object);
            Assert.Equal("TextBlock", alert.TargetElement);
            Assert.Equal("title", alert.TargetElementName);
            Assert.Equal("Text", alert.TargetProperty);
            Assert.Equal("String", alert.PropertyType);
            // Description keeps the trace header in front of the message text.
            Assert.StartsWith("System.Windows.Data Error: 40 : BindingExpression", alert.Description);
        }

        [Fact]
        public void FindAncestorErrorStoresNullForNoDataItemAndEmptyName()
        {
            // Relative-source failures arrive with id 4 and become BindingSourceErrorAlert, with
            // the ancestor type and level split out.
            var alert = Assert.IsType<BindingSourceErrorAlert>(Assert.Single(Trace(
                "Cannot find source for binding with reference 'RelativeSource FindAncestor, AncestorType='System.Windows.Controls.ListBox', AncestorLevel='1''. BindingExpression:Path=IsEnabled; DataItem=null; target element is 'Border' (Name=''); target property is 'IsEnabled' (type 'Boolean')",
                4).Alerts));

            Assert.Equal("Source Reference Error", alert.Name);
            Assert.Equal("System.Windows.Controls.ListBox", alert.AncestorType);
            Assert.Equal("1", alert.AncestorLevel);
            // DataItem=null and Name='' are both stored as null, not as the text 'null' or an
            // empty string.
            Assert.Null(alert.DataItem);
            Assert.Null(alert.TargetName);
        }

        /// <summary>
        /// Id 2 governing-element errors and path errors naming 'AlertElement' give no alert. A
        /// path error the parser cannot split, and an id 7 ConvertBack message, each give one plain
        /// alert.
        /// </summary>
        [Theory]
        [InlineData(2, "Cannot find governing FrameworkElement or FrameworkContentElement for target element. BindingExpression:Path=Foo; DataItem=null; target element is 'WindowChrome' (HashCode=1); target property is 'Bar' (type 'Thickness')", 0)]
        [InlineData(40, "BindingExpression path error: 'X' on 'AlertElement'", 0)]
        [InlineData(40, "BindingExpression path error: something unparsed", 1)]
        [InlineData(7, "ConvertBack cannot convert value", 1)]
        public void KnownErrorsAreDroppedOthersKeptAsPlainAlert(int id, string message, int expectedAlerts)
        {
            var alerts = Trace(message, id).Alerts;

            Assert.Equal(expectedAlerts, alerts.Count);
            if (expectedAlerts == 1)
            {
                Assert.Equal(typeof(AlertElement), alerts[0].GetType());
                Assert.Equal("Binding Error", alerts[0].Name);
                Assert.EndsWith(message, alerts[0].Description);
            }
        }

        [Fact]
        public void AnimationListenerAddsWarningPerWrittenLine()
        {
            var errorManager = new ErrorManager();
            var listener = new AnimationWarningsTraceListener(errorManager);

            // Text from Write is held and put in front of the next WriteLine only, giving
            // 'Animation warning one' and then 'warning two'.
            listener.Write("Animation ");
            listener.WriteLine("warning one");
            listener.WriteLine("warning two");

            Assert.Equal(new[] { "Animation warning one", "warning two" }, errorManager.Alerts.Select(a => a.Description));
            Assert.All(errorManager.Alerts, a => Assert.Equal(AlertType.Warning, a.AlertType));
        }
    }

    /// <summary>
    /// Each test gets its own temporary directory, created in the constructor and deleted
    /// recursively in Dispose. Files placed there must exist, because MRUManager leaves out paths
    /// whose files are missing.
    /// </summary>
    public class MruTests : IDisposable
    {
        /// <summary>Settings with one StringCollection, kept in memory by the provider below.</summary>
        [SettingsProvider(typeof(MemorySettingsProvider))]
        public class TestSettings : ApplicationSettingsBase
        {
            [UserScopedSetting]
            public StringCollection RecentFiles
            {
                get { return (StringCollection)this["RecentFiles"]; }
                set { this["RecentFiles"] = value; }
            }
        }

        /// <summary>
        /// Stores nothing: GetPropertyValues hands back fresh values, so every TestSettings starts
        /// empty, and SetPropertyValues only counts calls. Values live in the settings object
        /// itself.
        /// </summary>
        public class MemorySettingsProvider : SettingsProvider
        {
            /// <summary>
            /// Static and shared by all tests, so a test compares against a count read beforehand,
            /// not against an absolute number.
            /// </summary>
            public static int Saves;
            public override string ApplicationName { get; set; }
            public override void Initialize(string name, NameValueCollection config) { base.Initialize("Memory", config); }
            public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
            {
                var values = new SettingsPropertyValueCollection();
                foreach (SettingsProperty property in collection)
                    values.Add(new SettingsPropertyValue(property));
                return values;
            }
            public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection) { Saves++; }
        }

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "mru-" + Guid.NewGuid().ToString("N"));

        public MruTests() { Directory.CreateDirectory(_dir); }

        public void Dispose() { Directory.Delete(_dir, true); }

        private string NewFile(string name)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, "x");
            return path;
        }

        [Fact]
        public void AddedFilesAreKeptNewestFirstInSettingsMovedOnReAddAndCapped()
        {
            var settings = new TestSettings();
            var mru = new MRUManager(3, new ApplicationSettingsMRUStringCollection(settings, "RecentFiles"));
            string a = NewFile("a.ntp"), b = NewFile("b.ntp"), c = NewFile("c.ntp"), d = NewFile("d.ntp");
            int savesBefore = MemorySettingsProvider.Saves;

            mru.AddToMru(a);
            mru.AddToMru(b);
            mru.AddToMru(c);
            // Each add goes to the front, so a, b, c gives c, b, a. Re-adding a moves it to the
            // front, giving a, c, b with no duplicate.
            mru.AddToMru(a);
            Assert.Equal(new[] { a, c, b }, settings.RecentFiles.Cast<string>());
            Assert.True(MemorySettingsProvider.Saves > savesBefore);

            // With a cap of 3, adding d to a, c, b pushes b off the end. The missing file is never
            // added, so the list stays d, a, c.
            mru.AddToMru(d);
            mru.AddToMru(Path.Combine(_dir, "missing.ntp"));
            Assert.Equal(new[] { d, a, c }, mru.ListOfMostRecentlyUsedFiles);
            Assert.Equal(new[] { d, a, c }, settings.RecentFiles.Cast<string>());
        }

        [Fact]
        public void LoadingDropsMissingFilesAndStopsAtCap()
        {
            var settings = new TestSettings();
            string a = NewFile("a.ntp"), b = NewFile("b.ntp"), c = NewFile("c.ntp");
            // Loading keeps the stored order: a is taken, gone.ntp is skipped as absent, b fills
            // the cap of 2, and c is not loaded.
            settings.RecentFiles = new StringCollection { a, Path.Combine(_dir, "gone.ntp"), b, c };

            var mru = new MRUManager(2, new ApplicationSettingsMRUStringCollection(settings, "RecentFiles"));

            Assert.Equal(new[] { a, b }, mru.ListOfMostRecentlyUsedFiles);
        }

        [Fact]
        public void RemoveIgnoresCaseAndSaves()
        {
            var settings = new TestSettings();
            var mru = new MRUManager(5, new ApplicationSettingsMRUStringCollection(settings, "RecentFiles"));
            string a = NewFile("a.ntp"), b = NewFile("b.ntp");
            mru.AddToMru(a);
            mru.AddToMru(b);

            // The upper-cased path still removes a, so matching ignores case, and the stored
            // settings change at once.
            mru.RemoveFromMru(a.ToUpperInvariant());

            Assert.Equal(new[] { b }, settings.RecentFiles.Cast<string>());
        }
    }

    public class TimeSpanFormattingTests
    {
        /// <summary>
        /// The largest nonzero unit is shown with the unit right after it, and that second unit
        /// only if it is nonzero. So 1 day, 0 hours, 5 minutes gives '1 day', and a zero span gives
        /// an empty string.
        /// </summary>
        [Theory]
        [InlineData(1, 0, 5, 0, "1 day")]
        [InlineData(0, 0, 5, 30, "5 minutes, 30 seconds")]
        [InlineData(2, 3, 4, 5, "2 days, 3 hours")]
        [InlineData(0, 1, 0, 1, "1 hour")]
        [InlineData(0, 0, 0, 0, "")]
        public void ShowsAtMostTwoAdjacentUnits(int days, int hours, int minutes, int seconds, string expected)
        {
            Assert.Equal(expected, new TimeSpan(days, hours, minutes, seconds).ToSignificantString());
        }

        [Fact]
        public void OnlySelectedUnitsAreShown()
        {
            // The flags choose which units count. With Hour and Second, days and minutes are
            // skipped, so hours and seconds form the adjacent pair.
            var units = TimeSpanExtensions.TimeSpanSignificantUnits.Hour | TimeSpanExtensions.TimeSpanSignificantUnits.Second;

            Assert.Equal("2 hours, 4 seconds", new TimeSpan(1, 2, 3, 4).ToSignificantString(units));
        }
    }
}
