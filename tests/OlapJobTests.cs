using System;
using System.Data;
using System.IO;
using System.Linq;
using BELMEVEL.Analytics.Logging;
using BELMEVEL.Analytics.Olap2005;
using Xunit;

// LogClass and the stand-ins' root folder are process-wide settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BELMEVEL.Analytics.Olap2005.Tests
{
    public class OlapJobTests
    {
        /// <summary>
        /// The process ID in the folder name keeps separate test runs from sharing servers; nothing
        /// here deletes it afterwards.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "dataolap-tests-" + Environment.ProcessId);

        /// <summary>
        /// Two Create commands. Sales has ID SalesDb, two dimensions and one cube, so its name and
        /// ID differ. Stock has ID Stock, one dimension and no cube.
        /// </summary>
        private const string CreateTwo = @"<Batch xmlns=""http://schemas.microsoft.com/analysisservices/2003/engine"">
  <Create><ObjectDefinition><Database><ID>SalesDb</ID><Name>Sales</Name>
    <Dimensions><Dimension><ID>Customer</ID><Name>Customer</Name></Dimension><Dimension><ID>Date</ID><Name>Date</Name></Dimension></Dimensions>
    <Cubes><Cube><ID>SalesCube</ID><Name>Sales Cube</Name></Cube></Cubes></Database></ObjectDefinition></Create>
  <Create><ObjectDefinition><Database><ID>Stock</ID><Name>Stock</Name>
    <Dimensions><Dimension><ID>Item</ID><Name>Item</Name></Dimension></Dimensions></Database></ObjectDefinition></Create>
</Batch>";

        private readonly DataOlap2005 olap = new DataOlap2005();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty server
        /// folder.
        /// </summary>
        private readonly string server = "olap-" + Guid.NewGuid().ToString("N");

        public OlapJobTests()
        {
            // This is set before every test because StandInStore reads the variable again on each
            // call.
            Environment.SetEnvironmentVariable("STANDIN_ROOT", Root);
        }

        private string[] DatabaseNames()
        {
            // The array keeps the row order of the OlapDatabases table, so the Assert.Equal calls
            // on it depend on GetDatabases ordering by name.
            return olap.GetDatabases(server, false).Tables["OlapDatabases"].Rows.Cast<DataRow>().Select(r => (string)r["DatabaseName"]).ToArray();
        }

        [Fact]
        public void ServerVersion_ReturnsTheServersVersion()
        {
            Assert.False(string.IsNullOrEmpty(olap.ServerVersion(server)));
        }

        [Fact]
        public void GetDatabases_AddsDimensionsAndCubesOnlyWithAllObjects()
        {
            // An empty string means every command in the batch ran without error.
            Assert.Equal("", olap.RunOlapScript(server, CreateTwo));

            DataSet plain = olap.GetDatabases(server, false);
            // With allObjects false, only the OlapDatabases table is filled.
            Assert.Single(plain.Tables);
            Assert.Equal(new[] { "Sales", "Stock" }, DatabaseNames());

            DataSet all = olap.GetDatabases(server, true);
            Assert.Equal(new[] { "Sales/Customer", "Sales/Date", "Stock/Item" },
                all.Tables["OlapDimensions"].Rows.Cast<DataRow>().Select(r => r["DatabaseName"] + "/" + r["DimensionName"]));
            Assert.Equal(new[] { "Sales/Sales Cube" },
                all.Tables["OlapCubes"].Rows.Cast<DataRow>().Select(r => r["DatabaseName"] + "/" + r["CubeName"]));
        }

        [Fact]
        public void RunOlapScript_ReturnsOneLinePerErrorAndRunsTheRest()
        {
            olap.RunOlapScript(server, CreateTwo);

            // Three commands give two errors. Create fails because the name Sales is taken even
            // though its ID differs from SalesDb. Delete of Stock succeeds. Delete of Missing
            // fails, which shows that an error does not stop the later commands.
            string errors = olap.RunOlapScript(server, @"<Batch xmlns=""http://schemas.microsoft.com/analysisservices/2003/engine"">
  <Create><ObjectDefinition><Database><ID>Sales</ID><Name>Sales</Name></Database></ObjectDefinition></Create>
  <Delete><Object><DatabaseID>Stock</DatabaseID></Object></Delete>
  <Delete><Object><DatabaseID>Missing</DatabaseID></Object></Delete>
</Batch>");
            Assert.Equal(2, errors.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Length);
            Assert.Contains("Sales", errors);
            Assert.Contains("Missing", errors);
            Assert.Equal(new[] { "Sales" }, DatabaseNames());

            // Unparsable XML gives error text rather than an exception; an empty script gives "".
            Assert.NotEqual("", olap.RunOlapScript(server, "<Batch"));
            Assert.Equal("", olap.RunOlapScript(server, ""));
        }

        [Fact]
        public void GetDatabaseId_MatchesTheNameExactly()
        {
            olap.RunOlapScript(server, CreateTwo);

            Assert.Equal("SalesDb", olap.GetDatabaseId(server, "Sales"));
            // The name is matched case-sensitively, and no match gives "" rather than an
            // exception.
            Assert.Equal("", olap.GetDatabaseId(server, "sales"));
        }

        [Fact]
        public void CloneDatabase_NumbersEachCopyFromTheBaseName()
        {
            olap.RunOlapScript(server, CreateTwo);

            // Copies are numbered per base name: the two Copy clones become Copy_001 and Copy_002.
            // "Archive_" gives Archive_001 with no doubled underscore, and a null base gives a
            // name starting Stock_Backup_ and ending _001.
            olap.CloneDatabase(server, "Sales", "Copy");
            olap.CloneDatabase(server, "Sales", "Copy");
            olap.CloneDatabase(server, "Sales", "Archive_");
            olap.CloneDatabase(server, "Stock", null);

            string[] names = DatabaseNames();
            Assert.Contains("Copy_001", names);
            Assert.Contains("Copy_002", names);
            Assert.Contains("Archive_001", names);
            Assert.Contains(names, n => n.StartsWith("Stock_Backup_") && n.EndsWith("_001"));
            // A clone's ID is its new name, unlike its source Sales, whose ID is SalesDb.
            Assert.Equal("Copy_002", olap.GetDatabaseId(server, "Copy_002"));
            // The clone keeps both of Sales' dimensions.
            Assert.Equal(2, olap.GetDatabases(server, true).Tables["OlapDimensions"].Select("DatabaseName = 'Copy_002'").Length);

            Exception ex = Assert.ThrowsAny<Exception>(() => olap.CloneDatabase(server, "Missing", "Copy"));
            Assert.Equal(string.Format("Database 'Missing' not found on Analysis Server '{0}'.", server), ex.Message);
        }

        [Fact]
        public void DropDatabase_RemovesTheDatabaseAndRefusesAMissingOne()
        {
            olap.RunOlapScript(server, CreateTwo);

            Assert.Equal("", olap.DropDatabase(server, "Stock"));
            Assert.Equal(new[] { "Sales" }, DatabaseNames());

            // A second drop of the same name throws instead of returning error text.
            Exception ex = Assert.ThrowsAny<Exception>(() => olap.DropDatabase(server, "Stock"));
            Assert.Equal(string.Format("Database 'Stock' not found on Analysis Server '{0}'.", server), ex.Message);
        }

        [Fact]
        public void LoggingConstructor_LogsStartEndAndExceptionOfEachMethod()
        {
            string logFile = Path.Combine(Root, "log-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                DataOlap2005 logged = new DataOlap2005(true, logFile);
                PackageJobTests.CreatePackage(logged, server, "Orders", "Main", false, false);
                Assert.ThrowsAny<Exception>(() => logged.DropDatabase(server, "Missing"));
            }
            finally
            {
                // LogClass.ServerLogRequired is static, so it is reset even if the calls above
                // throw; otherwise later tests would go on logging.
                LogClass.ServerLogRequired = false;
            }

            string[] lines = File.ReadAllLines(logFile);
            Assert.Contains(lines, l => l.Contains("DataOlap2005.CreatePackage Start (Orders"));
            Assert.Contains(lines, l => l.Contains("DataOlap2005.CreatePackage End"));
            // One End line per precedence constraint that CreatePackage adds for these arguments.
            Assert.Equal(25, lines.Count(l => l.Contains("DataOlap2005.AddPrecedenceConstraint End")));
            Assert.Contains(lines, l => l.Contains("GlobalHelper.GetScript Start (DeleteHistory"));
            // The Exception line ends with the thrown message.
            Assert.Contains(lines, l => l.Contains("DataOlap2005.DropDatabase Exception") && l.EndsWith("Database 'Missing' not found on Analysis Server '" + server + "'."));
            Assert.Contains(lines, l => l.Contains("DataOlap2005.DropDatabase End"));
        }
    }
}
