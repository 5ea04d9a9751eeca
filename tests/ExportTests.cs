/*
 * Tests Program's calendar and calendar-rule exports against the folder-backed CrmServiceClient,
 * checking which records reach each export file and what count is printed. Each test gets its own
 * record folder and captured console, and Dispose undoes both. Records writes one entity file and
 * hands back a client pointed at it, and Exported reads ids back from the file Program wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Tooling.Connector;
using Xunit;

namespace IxdeLor.Tests
{
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// Exported and the last test look for the export files in the directory of the assembly
        /// holding Program.
        /// </summary>
        private static readonly string ExecPath = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        /// <summary>
        /// The "s" sortable format parses back with the stub's invariant-culture DateTime.Parse;
        /// Older, three days back, fails the "today" operator.
        /// </summary>
        private static readonly string Today = DateTime.Now.ToString("s");
        private static readonly string Older = DateTime.Now.AddDays(-3).ToString("s");

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own GUID folder and shares
        /// no records.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly StringWriter console = new StringWriter();
        private readonly TextWriter originalOut = Console.Out;

        public ExportTests()
        {
            Directory.CreateDirectory(folder);
            // Captured so the printed export count can be asserted; Dispose must restore the
            // original writer.
            Console.SetOut(console);
        }

        public void Dispose()
        {
            Console.SetOut(originalOut);
            Directory.Delete(folder, true);
        }

        private CrmServiceClient Records(string entity, params XElement[] records)
        {
            // The root name is arbitrary, since the stub reads only its children; the file name
            // must match the fetched entity name.
            new XElement(entity + "s", records).Save(Path.Combine(folder, entity + ".xml"));
            // The stub keeps only Url, so AuthType here is just connection-string filler.
            return new CrmServiceClient("AuthType=Office365; Url=" + folder);
        }

        private static string[] Exported(string file, string id)
        {
            // Results come back in file order, which is why the asserted arrays keep the records'
            // order.
            return XDocument.Load(Path.Combine(ExecPath, file)).Root.Elements("result").Select(r => (string)r.Element(id)).ToArray();
        }

        [Fact]
        public void CalendarsOfType1Or2CreatedTodayAreExportedWithTheFetchedAttributes()
        {
            // Only a and b pass: c has type 3, and d was created three days ago.
            CrmServiceClient client = Records("calendar",
                new XElement("calendar", new XElement("calendarid", "a"), new XElement("type", "1"), new XElement("createdon", Today), new XElement("notfetched", "x")),
                new XElement("calendar", new XElement("calendarid", "b"), new XElement("type", "2"), new XElement("createdon", Today)),
                new XElement("calendar", new XElement("calendarid", "c"), new XElement("type", "3"), new XElement("createdon", Today)),
                new XElement("calendar", new XElement("calendarid", "d"), new XElement("type", "1"), new XElement("createdon", Older)));

            Program.ExportCalendarRecords(client);

            Assert.Equal(new[] { "a", "b" }, Exported("Calendar.xml", "calendarid"));
            Assert.DoesNotContain("notfetched", File.ReadAllText(Path.Combine(ExecPath, "Calendar.xml")));
            Assert.Equal("Count of exported calendar - 2", console.ToString().Trim());
        }

        [Fact]
        public void CalendarRulesCreatedTodayAreExported()
        {
            CrmServiceClient client = Records("calendarrule",
                new XElement("calendarrule", new XElement("calendarruleid", "r1"), new XElement("createdon", Today)),
                new XElement("calendarrule", new XElement("calendarruleid", "r2"), new XElement("createdon", Older)),
                new XElement("calendarrule", new XElement("calendarruleid", "r3"), new XElement("createdon", Today)));

            Program.ExportCalendarRuleRecords(client);

            Assert.Equal(new[] { "r1", "r3" }, Exported("CalendarRule.xml", "calendarruleid"));
            Assert.Equal("Count of exported calendar rules - 2", console.ToString().Trim());
        }

        [Fact]
        public void StartWritesNoRuleFileWhenTheCalendarExportFails()
        {
            // The test's App.config points sourceInstance at start-crm, which holds a rule created
            // today but no calendar.xml, so only the calendar export fails.
            string startCrm = Path.Combine(Environment.CurrentDirectory, "start-crm");
            Directory.CreateDirectory(startCrm);
            new XElement("calendarrules", new XElement("calendarrule", new XElement("createdon", Today))).Save(Path.Combine(startCrm, "calendarrule.xml"));
            // Removes a file left by an earlier test, so the check below sees only this run.
            File.Delete(Path.Combine(ExecPath, "CalendarRule.xml"));
            try
            {
                // Runs Program's entry point in-process; it must throw before writing the rule
                // file.
                Exception error = Assert.Throws<Exception>(() => AppDomain.CurrentDomain.ExecuteAssembly(typeof(Program).Assembly.Location));

                Assert.Contains("calendar.xml", error.Message);
                Assert.False(File.Exists(Path.Combine(ExecPath, "CalendarRule.xml")));
            }
            finally
            {
                Directory.Delete(startCrm, true);
            }
        }
    }
}
