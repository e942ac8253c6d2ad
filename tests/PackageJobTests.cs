/*
 * Tests that DataOlap2005.CreatePackage writes a package file under OlapJobTests.Root, in a folder
 * named for the server, and that the file holds the expected tasks, statements, parameter bindings
 * and pipeline columns. CreatePackage builds the package with fixed arguments, and Stored reads
 * the written file back for the assertions.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BELMEVEL.Analytics.Olap2005;
using Xunit;

namespace BELMEVEL.Analytics.Olap2005.Tests
{
    public class PackageJobTests
    {
        private readonly DataOlap2005 olap = new DataOlap2005();
        /// <summary>
        /// The GUID gives each test instance its own folder, so packages stored by one test never
        /// overwrite another's.
        /// </summary>
        private readonly string server = "ssis-" + Guid.NewGuid().ToString("N");

        public PackageJobTests()
        {
            Environment.SetEnvironmentVariable("STANDIN_ROOT", OlapJobTests.Root);
        }

        /// <summary>
        /// Only the table, description, server and the two flags vary. The fixed arguments are
        /// chosen to show escaping: "North/South" becomes the folder North_South, "O'N" needs its
        /// quote doubled in SQL, and "Odd]Name" carries a bracket.
        /// </summary>
        internal static string CreatePackage(DataOlap2005 Olap, string SsisServer, string SourceTable, string CompanyDescription, bool ReCreatePackage, bool RunAsTransaction)
        {
            return Olap.CreatePackage("Data Source=master", "Data Source=source", "Data Source=site", SourceTable, 3, "North/South",
                1, 12, "O'N", CompanyDescription, "sql", SsisServer, ReCreatePackage, RunAsTransaction, "No_", "No_, Unit Price, Odd]Name");
        }

        /// <summary>
        /// Maps a package path to its file. For example, \BELMEVEL Analytics\North_South\Company
        /// O'N - Main\Orders becomes &lt;Root&gt;/ssis/&lt;server&gt;/BELMEVEL
        /// Analytics/North_South/Company O'N - Main/Orders.dtsx.
        /// </summary>
        private XElement Stored(string PackagePath)
        {
            return XElement.Load(Path.Combine(OlapJobTests.Root, "ssis", server, PackagePath.TrimStart('\\').Replace('\\', '/') + ".dtsx"));
        }

        [Fact]
        public void CreatePackage_StoresEveryStepWithItsStatementBindingsAndConstraints()
        {
            string path = CreatePackage(olap, server, "Orders", "Main", false, true);

            Assert.Equal(@"\BELMEVEL Analytics\North_South\Company O'N - Main\Orders", path);
            XElement package = Stored(path);
            // A true RunAsTransaction argument yields Required.
            Assert.Equal("Required", (string)package.Attribute("TransactionOption"));

            XElement[] tasks = package.Element("Executables").Elements("Task").ToArray();
            Assert.Equal(26, tasks.Length);
            Assert.Equal(13, tasks.Count(t => ((string)t.Attribute("Name")).Contains(" Error - ")));
            // There is one constraint fewer than there are tasks: 25 for 26.
            Assert.Equal(25, package.Element("PrecedenceConstraints").Elements().Count());

            // each ? of a statement has its binding, and build-time values are parameters
            foreach (XElement sqlTask in package.Descendants("SqlTask"))
            {
                string statement = (string)sqlTask.Element("SqlStatementSource");
                Assert.Equal(sqlTask.Elements("ParameterBinding").Count(), statement.Count(c => c == '?'));
            }
            // Substring(0, 7) keeps the "Step NN" prefix of each owning task's name, so one
            // binding sits in step 09 and two sit in step 13.
            Assert.Equal(new[] { "Step 09", "Step 13", "Step 13" }, package.Descendants("ParameterBinding")
                .Select(b => ((string)b.Parent.Parent.Attribute("Name")).Substring(0, 7)));
            // The company code is written as a literal with its quote doubled, while the time
            // stamp stays a parameter.
            Assert.Contains(package.Descendants("Property"), s => ((string)s).EndsWith("@CompanyCode = N'O''N', @LastTimeStamp = ?"));

            XElement[] pipelines = package.Descendants("Pipeline").ToArray();
            Assert.Equal(2, pipelines.Length);
            foreach (XElement pipeline in pipelines)
            {
                Assert.Single((string)pipeline.Descendants("Property").First(p => (string)p.Attribute("Name") == "SqlCommand"), c => c == '?');
                XElement input = pipeline.Elements("Component").Last().Element("Input");
                // The names are sorted ordinally, so C < N < O < T < U. Odd]Name keeps its
                // bracket.
                Assert.Equal(new[] { "Company_Id", "No_", "Odd]Name", "TimeStamp", "Unit Price" },
                    input.Elements("InputColumn").Select(c => (string)c.Attribute("Name")).OrderBy(n => n, StringComparer.Ordinal));
                Assert.All(input.Elements("InputColumn"), c => Assert.Equal(
                    (string)c.Attribute("Name"),
                    (string)input.Elements("ExternalColumn").Single(e => (string)e.Attribute("ID") == (string)c.Attribute("ExternalColumnID")).Attribute("Name")));
            }
            XElement companyId = pipelines[0].Descendants("OutputColumn").Single(c => (string)c.Attribute("Name") == "Company_Id");
            // The 12 passed to CreatePackage becomes the value of the Company_Id column.
            Assert.Equal("12", (string)companyId.Element("Property"));
        }

        [Fact]
        public void CreatePackage_RebuildsAStoredPackageOnlyWhenAsked()
        {
            string path = CreatePackage(olap, server, "Stage_Items", "Second", false, true);
            string first = Stored(path).ToString();

            // Without ReCreatePackage, the call returns the same path and leaves the stored file
            // unchanged, even though RunAsTransaction is now false.
            Assert.Equal(path, CreatePackage(olap, server, "Stage_Items", "Second", false, false));
            Assert.Equal(first, Stored(path).ToString());

            Assert.Equal(path, CreatePackage(olap, server, "Stage_Items", "Second", true, false));
            XElement rebuilt = Stored(path);
            // With ReCreatePackage set, the file is rebuilt and Supported reflects the false
            // transaction flag.
            Assert.Equal("Supported", (string)rebuilt.Attribute("TransactionOption"));
            Assert.Contains(rebuilt.Descendants("Property"), p => (string)p == "[dbo].[Temp_Stage_Items]");
            Assert.Contains(rebuilt.Descendants("SqlStatementSource"), s => ((string)s).Contains("DELETE FROM [dbo].[Temp_Stage_Items]"));
        }
    }
}
