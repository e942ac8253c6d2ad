/*
 * Wraps Analysis Services management calls and builds Integration Services packages. The server
 * methods each open a Server connection and then list databases, cubes and dimensions, run an XMLA
 * script, clone or drop a database, or look up a database ID; each disconnects in its finally
 * block. CreatePackage stores an Application in app and has CreateSSISFolders make the folder
 * chain on the integration server. It then has CreateTablePackage and its helpers build a package
 * in newPkg, and saves that package under the folder. Every method logs its start, any exception
 * and its end through LogClass only when ServerLogRequired is on, and rethrows what it catches.
 */
using System;
using Microsoft.AnalysisServices;
using System.Data;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Tasks.ExecuteSQLTask;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Wrapper = Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using BELMEVEL.Analytics.Logging;

namespace BELMEVEL.Analytics.Olap2005
{
    /// <summary>
    /// Build state lives per instance in app and newPkg, so calls to CreatePackage on one instance
    /// must not overlap. The server methods keep nothing between calls.
    /// </summary>
    public class DataOlap2005
    {
        /// <summary>
        /// Set by CreatePackage before any folder work. CreateSSISFolders and the existence, remove
        /// and save calls all go through it, so it stays null until the first CreatePackage call.
        /// </summary>
        private Application app;
        /// <summary>
        /// The package being built. CreateTablePackage replaces it on each call, and every private
        /// builder adds to whichever package it holds at that moment. These builders are
        /// AddConnection, AddSQLTask, the two data flow builders, AddStepError and
        /// AddPrecedenceConstraint.
        /// </summary>
        private Package newPkg;

        /// <summary>
        /// Class name written into each log entry this class makes; the nested event handler logs
        /// under its own name instead.
        /// </summary>
        private string ClassName = "BELMEVEL.Analytics.Olap2005.DataOlap2005";

        /// <summary>
        /// Leaves the shared logging settings as they are, so whether this instance logs depends on
        /// whatever an earlier caller set.
        /// </summary>
        public DataOlap2005()
        { 
        }

        /// <summary>
        /// The logging switches are static on LogClass, so these values apply to every instance and
        /// every later call in the process, not only to this object.
        /// </summary>
        public DataOlap2005(bool EnableLogging, string LogFile)
        {
            BELMEVEL.Analytics.Logging.LogClass.ServerLogRequired = EnableLogging;
            BELMEVEL.Analytics.Logging.LogClass.LogFileName = LogFile;
        }

        #region Public methods

        /// <summary>
        /// Returns the version string the connected server reports. The return value is read before
        /// finally runs, so Disconnect happens after the value is already in hand.
        /// </summary>
        public string ServerVersion(string ServerName)
        {
            // Default start time for when logging is off. Otherwise WriteMethodStart supplies the
            // value, and that same value is passed to the exception and end entries, so all three
            // entries of one call share it.
            DateTime startTime = DateTime.Now;
            string methodName = "ServerVersion";
            Server dbServer = null;

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, ServerName);

            try
            {
                dbServer = new Server();
                dbServer.Connect(ServerName);

                return dbServer.Version;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged before the rethrow; the finally block still
                // writes the end entry and disconnects after the exception leaves.
                if(LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if(LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
                if (dbServer != null) dbServer.Disconnect();
            }
        }

        /// <summary>
        /// Builds a DataSet with one table of database names. When AllObjects is true, it adds two
        /// more tables listing each dimension and cube with its database name. The tables are
        /// linked only by the DatabaseName text, with no DataRelation. A server with no databases
        /// yields the same tables with no rows.
        /// </summary>
        public DataSet GetDatabases(string ServerName, bool AllObjects)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "GetDatabases";

            Server dbServer = null;

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, ServerName, AllObjects);

            try
            {
                DataSet dSet = new DataSet();

                DataTable dtDatabases = dSet.Tables.Add("OlapDatabases");
                // Columns added by name alone are typed as string.
                dtDatabases.Columns.Add("DatabaseName");

                DataTable dtDimensions = null;
                DataTable dtCubes = null;

                // The dimension and cube tables exist only when this flag is set. The loop below
                // tests the same flag, so dtDimensions and dtCubes are never used while null.
                if (AllObjects)
                {
                    dtDimensions = dSet.Tables.Add("OlapDimensions");
                    dtDimensions.Columns.Add("DatabaseName");
                    dtDimensions.Columns.Add("DimensionName");

                    dtCubes = dSet.Tables.Add("OlapCubes");
                    dtCubes.Columns.Add("DatabaseName");
                    dtCubes.Columns.Add("CubeName");
                }

                // Connect to the Analysis Services server
                dbServer = new Server();
                dbServer.Connect(ServerName);

                // Rows are added in the order the server's Databases collection enumerates them.
                foreach (Database olapDatabase in dbServer.Databases)
                {
                    string databaseName = olapDatabase.Name;

                    DataRow dr = dtDatabases.NewRow();
                    dr["DatabaseName"] = databaseName;
                    dtDatabases.Rows.Add(dr);

                    if (AllObjects)
                    {
                        // get the dimensions
                        foreach (Dimension dim in olapDatabase.Dimensions)
                        {
                            DataRow dimRow = dtDimensions.NewRow();
                            dimRow["DatabaseName"] = databaseName;
                            dimRow["DimensionName"] = dim.Name;
                            dtDimensions.Rows.Add(dimRow);
                        }

                        // get the cubes
                        foreach (Cube cube in olapDatabase.Cubes)
                        {
                            DataRow cubeRow = dtCubes.NewRow();
                            cubeRow["DatabaseName"] = databaseName;
                            cubeRow["CubeName"] = cube.Name;
                            dtCubes.Rows.Add(cubeRow);
                        }
                    }
                }

                return dSet;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
                if (dbServer != null) dbServer.Disconnect();
            }
        }

        /// <summary>
        /// Runs an XMLA script and returns the descriptions of all XmlaError messages in the
        /// results, or an empty string when there are none. Warnings and other message kinds are
        /// dropped. Errors reported inside results do not throw; only failures of Connect or
        /// Execute itself reach the catch. A null or empty script still connects and disconnects,
        /// then returns empty.
        /// </summary>
        public string RunOlapScript(string ServerName, string DatabaseScript)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "RunOlapScript";

            Server dbServer = null;
            string sError = string.Empty;

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, ServerName);

            try
            {
                StringBuilder sb = new StringBuilder();

                // Connect to the Analysis Services server
                dbServer = new Server();
                dbServer.Connect(ServerName);

                // execute the script
                if (!string.IsNullOrEmpty(DatabaseScript))
                {
                    XmlaResultCollection results = dbServer.Execute(DatabaseScript);
                    foreach (XmlaResult result in results)
                    {
                        foreach (XmlaMessage message in result.Messages)
                        {
                            // Only error messages are kept. For example, two results with one
                            // error each give two lines, each ending in a line break.
                            if (message is Microsoft.AnalysisServices.XmlaError)
                            {
                                sb.AppendLine(message.Description);
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(sb.ToString()))
                {
                    sError = sb.ToString();
                }
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
                if (dbServer != null) dbServer.Disconnect();
            }

            return sError;
        }

        /// <summary>
        /// Ensures the folder chain exists, then builds and saves the table package only when none
        /// exists at the path or ReCreatePackage is true. If the package exists and ReCreatePackage
        /// is false, nothing is built and the existing path is still returned. The path is the
        /// company folder plus the table name, so SourceTable "Orders" gives the company folder
        /// path followed by "\Orders". keyString is handed to CreateTablePackage as its key
        /// columns.
        /// </summary>
        public string CreatePackage(string MasterDbConn, string BELMEVELDbConn, string SiteDbConn, 
            string SourceTable, int SiteId, string siteDescription,
            int MasterCompanyId, int CompanyId, string CompanyCode, string CompanyDescription,
            string sqlServer, string ssisServer, bool ReCreatePackage, bool RunAsTransaction,
            string keyString, string Columns)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "CreatePackage";

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, SourceTable, SiteId, siteDescription, MasterCompanyId, CompanyId, CompanyCode, CompanyDescription, sqlServer, ssisServer, ReCreatePackage, RunAsTransaction);

            try
            {
                // Must be assigned first, because CreateSSISFolders calls the folder methods
                // through this field.
                app = new Application();

                string Folder = CreateSSISFolders(CompanyCode, CompanyDescription, siteDescription, ssisServer);
                string Package = Folder + @"\" + SourceTable;

                if (app.ExistsOnSqlServer(Package, ssisServer, null, null))
                {
                    if (ReCreatePackage)
                    {
                        // The new package is built before the old one is removed, so a failure
                        // while building leaves the stored package untouched. A failure in
                        // SaveToSqlServerAs after the removal leaves no package at the path.
                        CreateTablePackage(MasterDbConn, BELMEVELDbConn, SiteDbConn, SiteId, 
                            MasterCompanyId, CompanyId, CompanyCode, SourceTable, 
                            RunAsTransaction, keyString, Columns);

                        app.RemoveFromSqlServer(Package, ssisServer, null, null);
                        app.SaveToSqlServerAs(newPkg, null, Package, ssisServer, null, null);
                    }
                }
                else
                {
                    // No package exists at this path yet, so ReCreatePackage has no effect on this
                    // branch.
                    CreateTablePackage(MasterDbConn, BELMEVELDbConn, SiteDbConn, SiteId, 
                        MasterCompanyId, CompanyId, CompanyCode, SourceTable, 
                        RunAsTransaction, keyString, Columns);

                    app.SaveToSqlServerAs(newPkg, null, Package, ssisServer, null, null);
                }

                return Package;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
            }
        }

        /// <summary>
        /// Returns the ID of the first database whose name equals DatabaseName, or an empty string
        /// when none matches. string.Compare with two arguments is case-sensitive, so "sales" does
        /// not match "Sales". The ID is returned rather than the name because the two can differ.
        /// </summary>
        public string GetDatabaseId(string ServerName, string DatabaseName)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "GetDatabaseId";

            Server dbServer = null;

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, ServerName, DatabaseName);

            try
            {
                string sReturn = string.Empty;
                dbServer = new Server();

                // Connect to the Analysis Services server
                dbServer.Connect(ServerName);

                foreach (Database olapDatabase in dbServer.Databases)
                {
                    if (string.Compare(olapDatabase.Name, DatabaseName) == 0)
                    {
                        sReturn = olapDatabase.ID;
                        break;
                    }
                }

                return sReturn;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
                if (dbServer != null) dbServer.Disconnect();
            }
        }

        /// <summary>
        /// Copies a database definition to a new database on the same server under an unused name,
        /// and gives the copy that same value as its ID. It throws when the source is missing or no
        /// free name is found; on success it returns an empty string. With NewDatabaseName null or
        /// empty, the base name is built from the source name and the current date and time.
        /// </summary>
        public string CloneDatabase(string ServerName, string DatabaseName, string NewDatabaseName)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "CloneDatabase";

            Server dbServer = null;
            string sError = string.Empty;

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, ServerName, DatabaseName, NewDatabaseName);

            try
            {
                // Connect to the Analysis Services server
                dbServer = new Server();
                dbServer.Connect(ServerName);

                // The source is checked by name before anything changes, so a missing source fails
                // without creating a database.
                if (!dbServer.Databases.ContainsName(DatabaseName))
                {
                    throw new Exception(string.Format("Database '{0}' not found on Analysis Server '{1}'.", DatabaseName, ServerName));
                }

                // get the name of the database to create
                string databaseCloneName = string.Empty;
                if (string.IsNullOrEmpty(NewDatabaseName))
                {
                    // Both format items read the same DateTime.Now value, so the date and time
                    // parts always agree. "Sales" gives "Sales_Backup_" then eight date digits, an
                    // underscore and six time digits; the loop below then adds "_001" or higher.
                    databaseCloneName = string.Format("{0}_Backup_{1:yyyyMMdd}_{1:HHmmss}", DatabaseName, DateTime.Now);
                }
                else
                {
                    databaseCloneName = NewDatabaseName;
                }
                
                int i = 0;
                // Each try puts its suffix on the base name: "Sales_001", then "Sales_002", and so
                // on. A name ending in "_" gets no extra underscore, e.g. "Sales_" gives
                // "Sales_001". After 99 names that are already taken, it gives up.
                string baseName = databaseCloneName;
                // The loop body runs at least once, so even a base name that is free gets a
                // suffix. A NewDatabaseName of "Copy" on a server without "Copy_001" becomes
                // "Copy_001".
                do
                {
                    i++;
                    if (i > 99)
                    {
                        throw new Exception(string.Format("Cannot clone the database '{0}', there are already too many copies of it", DatabaseName));
                    }

                    if (baseName.EndsWith("_"))
                    {
                        databaseCloneName = string.Format("{0}{1:D3}", baseName, i);
                    }
                    else
                    {
                        databaseCloneName = string.Format("{0}_{1:D3}", baseName, i);
                    }
                } while (dbServer.Databases.ContainsName(databaseCloneName));

                // clone the database
                Database database = dbServer.Databases[DatabaseName];
                Database databaseClone = database.Clone();
                // Name and ID are set to the same string, so the copy's ID matches its new name
                // whatever the source's ID was.
                databaseClone.Name = databaseClone.ID = databaseCloneName;

                // save the cloned database
                dbServer.Databases.Add(databaseClone);
                // The clone is added to the server's Databases collection before Update, so Update
                // has a server to send it to. ExpandFull sends the database together with all its
                // dependent objects.
                databaseClone.Update(UpdateOptions.ExpandFull);
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
                if (dbServer != null) dbServer.Disconnect();
            }

            return sError;
        }

        /// <summary>
        /// Deletes the named database from the server. It throws with both the database and server
        /// names when no database has that name; otherwise it returns an empty string.
        /// </summary>
        public string DropDatabase(string ServerName, string DatabaseName)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "DropDatabase";

            Server dbServer = null;
            string sError = string.Empty;

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, ServerName, DatabaseName);

            try
            {
                // Connect to the Analysis Services server
                dbServer = new Server();
                dbServer.Connect(ServerName);

                if (!dbServer.Databases.ContainsName(DatabaseName))
                {
                    throw new Exception(string.Format("Database '{0}' not found on Analysis Server '{1}'.", DatabaseName, ServerName));
                }

                Database database = dbServer.Databases[DatabaseName];
                // Drop removes the database on the server right away; there is no separate save
                // step after it.
                database.Drop();
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
                if (dbServer != null) dbServer.Disconnect();
            }

            return sError;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Builds a new package in newPkg that runs thirteen tasks in a fixed chain, each with its
        /// own error step. The chain reads the last extracted value into LastTimeStamp, copies
        /// source rows into the temp table, and reads the maximum into MaxTimeStamp. It then
        /// updates and fills the stage table, writes MaxTimeStamp back, and empties the temp table.
        /// Finally it reads the retention type and period and deletes history using them.
        /// KeyColumns feeds only the UpdateTimeStampValidTo script, and Columns feeds two scripts.
        /// Nothing is saved here; CreatePackage saves newPkg.
        /// </summary>
        private void CreateTablePackage(string MasterDbConn, string BELMEVELDbConn, string SiteDbConn,
            int SiteId, int MasterCompanyId, int CompanyId, string CompanyCode, 
            string SourceTable, bool RunAsTransaction, string KeyColumns, string Columns)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "CreateTablePackage";

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, SiteId, MasterCompanyId, CompanyId, CompanyCode, SourceTable);

            try
            {
                // Clears any message left by an earlier build. The data flow builders treat a
                // non-empty value as the error to report, so a stale one would be raised for the
                // wrong step.
                OLAPHelper.DataFlowException = string.Empty;
                string StageTable = "Stage_" + SourceTable;
                // Example: "Orders" gives "Stage_Orders" and "Temp_Orders", the names that the
                // scripts use; a source table named "Stage_X" gives "Temp_Stage_X".
                string TempTable = "Temp_" + SourceTable;

                // get the scripts
                string chkSquared = GlobalHelper.GetScript(ScriptType.CheckSquaredDatabase, "", SiteId, MasterCompanyId, "", "", "");

                // All scripts are fetched before any package object is created, so a failure here
                // stops the build while newPkg still holds the previous package, if any.
                string srcFilter = GlobalHelper.GetScript(ScriptType.CheckSourceFilter, SourceTable, SiteId, CompanyId, "", "", "");
                string chkFilterIsNull = GlobalHelper.GetScript(ScriptType.CheckSourceFilterValue, SourceTable, SiteId, CompanyId, "", "", "");
                string getLastTimeStamp = GlobalHelper.GetScript(ScriptType.GetLastTimeStamp, SourceTable, SiteId, CompanyId, "", "", "");

                string SelectTimeStampTemp = GlobalHelper.GetScript(ScriptType.SelectTimeStampTemp, SourceTable, 0, 0, Columns, "", CompanyCode);
                string SelectMaxTimeStamp = GlobalHelper.GetScript(ScriptType.SelectMaxTimeStamp, SourceTable, 0, CompanyId, "", "", "");
                string UpdateTimeStampValidTo = GlobalHelper.GetScript(ScriptType.UpdateTimeStampValidTo, SourceTable, 0, CompanyId, "", KeyColumns, "");
                string ColumnList = GlobalHelper.GetScript(ScriptType.ColumnListWithCompanyIdAndTimeStamp, SourceTable, 0, CompanyId, Columns, "", "");
                string UpdateSourceFilter = GlobalHelper.GetScript(ScriptType.UpdateSourceFilter, SourceTable, SiteId, CompanyId, "", "", "");
                string DeleteTemp = GlobalHelper.GetScript(ScriptType.DeleteTemp, SourceTable, 0, CompanyId, "", "", "");
                string GetRetentionType = GlobalHelper.GetScript(ScriptType.GetRetentionType, SourceTable, 0, 0, "", "", "");
                string GetRetentionPeriod = GlobalHelper.GetScript(ScriptType.GetRetentionPeriod, SourceTable, 0, 0, "", "", "");
                string DeleteHistory = GlobalHelper.GetScript(ScriptType.DeleteHistory, SourceTable, 0, 0, "", "", "");

                // create the package
                newPkg = new Package();
                newPkg.Name = SourceTable;
                // Validation of the package waits until it runs, not when it is loaded.
                newPkg.DelayValidation = true;
                newPkg.LoggingMode = DTSLoggingMode.Disabled;
                if (RunAsTransaction)
                {
                    // With Required, the package starts a transaction at run time. Its tasks, left
                    // at their default transaction option, join that transaction.
                    newPkg.TransactionOption = DTSTransactionOption.Required;
                }
                // ServerStorage leaves protection to the SQL Server package store, which matches
                // CreatePackage saving with SaveToSqlServerAs.
                newPkg.ProtectionLevel = DTSProtectionLevel.ServerStorage;

                if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, "Created package for table '" + SourceTable + "'");

                // create the package variables
                newPkg.Variables.Add("LastTimeStamp", false, "User", "");
                newPkg.Variables.Add("MaxTimeStamp", false, "User", "");
                newPkg.Variables.Add("HistoryType", false, "User", (byte)0);
                newPkg.Variables.Add("HistoryPeriod", false, "User", 0);

                if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, "Added package variables");

                // add the connections
                AddConnection(MasterDbConn, "Belmevel_Analytics_Master", "Provides the connection string for the Analytics Master SQL database");
                AddConnection(BELMEVELDbConn, "Belmevel_Source", "Provides the connection string for the source BELMEVEL SQL database");
                AddConnection(SiteDbConn, "Belmevel_Analytics_Destination", "Provides the connection string for the Analytics SQL database");

                if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, "Added connection managers");

                #region Create success steps

                // add the steps
                int StepCount = 0;

                // create a list of steps
                List<Executable> StepList = new List<Executable>();
                // StepCount is pre-incremented, so the first task is Step 01 and each task's index
                // in StepList is its step number minus one.
                StepList.Add(AddSQLTask(++StepCount, "Check BELMEVEL database and Site database version", "Belmevel_Analytics_Master", chkSquared, false));
                StepList.Add(AddSQLTask(++StepCount, string.Format("Check if Filter record is exists for {0}", StageTable), "Belmevel_Analytics_Master", srcFilter, false));
                StepList.Add(AddSQLTask(++StepCount, string.Format("Check null Filter_Value for {0}", StageTable), "Belmevel_Analytics_Master", chkFilterIsNull, false));
                StepList.Add(AddSQLTask(++StepCount, string.Format("Get last extracted Filter_Value for {0}", StageTable), "Belmevel_Analytics_Master", getLastTimeStamp, false));

                // After four tasks StepCount is 4, so index 3 is the task that reads the last
                // extracted value. Each later "StepCount - 1" captures the task just added in the
                // same way.
                int stepGetLastExtractedTimeStamp = StepCount - 1;

                StepList.Add(InsertRecordsIntoTemp(++StepCount, CompanyId, SourceTable, TempTable, SelectTimeStampTemp));
                StepList.Add(AddSQLTask(++StepCount, string.Format("Get the maximum TimeStamp value from '{0}'", TempTable), "Belmevel_Analytics_Destination", SelectMaxTimeStamp, false));

                // Index 5, the sixth task, which reads the maximum value from the temp table.
                int stepGetMaximumTimeStamp = StepCount - 1;

                StepList.Add(AddSQLTask(++StepCount, string.Format("Update DateValidTo in '{0}'", StageTable), "Belmevel_Analytics_Destination", UpdateTimeStampValidTo, false));
                StepList.Add(InsertRecordsIntoStage(++StepCount, TempTable, StageTable, ColumnList));
                StepList.Add(AddSQLTask(++StepCount, "Update sysaf_SourceFilters with last extracted TimeStamp value", "Belmevel_Analytics_Master", UpdateSourceFilter, true));

                // Index 8, the ninth task, which writes MaxTimeStamp back. It and the last task
                // are the only two built with BypassPrepare true, and both receive parameter
                // bindings below.
                int stepUpdateLastExtractedTimeStamp = StepCount - 1;

                StepList.Add(AddSQLTask(++StepCount, string.Format("Delete records from '{0}'", TempTable), "Belmevel_Analytics_Destination", DeleteTemp, false));
                StepList.Add(AddSQLTask(++StepCount, string.Format("Get history retention type for table {0}", SourceTable), "Belmevel_Analytics_Master", GetRetentionType, false));

                // Index 10; the period task below gets 11 and the history delete gets 12, the last
                // of the thirteen tasks.
                int stepGetHistoryRetentionType = StepCount - 1;

                StepList.Add(AddSQLTask(++StepCount, string.Format("Get history retention period for table {0}", SourceTable), "Belmevel_Analytics_Master", GetRetentionPeriod, false));

                int stepGetHistoryRetentionPeriod = StepCount - 1;

                StepList.Add(AddSQLTask(++StepCount, string.Format("Remove history records from {0}", StageTable), "Belmevel_Analytics_Destination", DeleteHistory, true));

                int stepDeleteHistoryRecords = StepCount - 1;

                // add result sets
                AddResultSet((TaskHost)StepList[stepGetLastExtractedTimeStamp], ResultSetType.ResultSetType_SingleRow, "0", "User::LastTimeStamp");
                AddResultSet((TaskHost)StepList[stepGetMaximumTimeStamp], ResultSetType.ResultSetType_SingleRow, "0", "User::MaxTimeStamp");
                AddResultSet((TaskHost)StepList[stepGetHistoryRetentionType], ResultSetType.ResultSetType_SingleRow, "0", "User::HistoryType");
                AddResultSet((TaskHost)StepList[stepGetHistoryRetentionPeriod], ResultSetType.ResultSetType_SingleRow, "0", "User::HistoryPeriod");

                // add parameters
                AddParameterBinding((TaskHost)StepList[stepUpdateLastExtractedTimeStamp], "User::MaxTimeStamp", ParameterDirections.Input, 0, 129);
                AddParameterBinding((TaskHost)StepList[stepDeleteHistoryRecords], "User::HistoryType", ParameterDirections.Input, 0, 17);
                AddParameterBinding((TaskHost)StepList[stepDeleteHistoryRecords], "User::HistoryPeriod", ParameterDirections.Input, 1, 3);

                #endregion

                #region Create error steps

                // Reset so error steps are numbered 01 to 13 like their tasks. Both lists must
                // keep the same length and order, because the constraint loop pairs them by index.
                StepCount = 0;
                List<Executable> ErrorStepList = new List<Executable>();

                // add an error step for each success step
                ErrorStepList.Add(AddStepError(++StepCount, "Site database version does not match the BELMEVEL database version"));
                ErrorStepList.Add(AddStepError(++StepCount, string.Format("Error creating the Filter_Value record exists in sysaf_SourceFilters for table {0}", StageTable)));
                ErrorStepList.Add(AddStepError(++StepCount, string.Format("Error initializing the Filter_Value column in sysaf_SourceFilters for table {0}", StageTable)));
                ErrorStepList.Add(AddStepError(++StepCount, string.Format("Error reading the Filter_Value column in sysaf_SourceFilters for table {0}", StageTable)));
                ErrorStepList.Add(AddStepError(++StepCount, string.Format("Error inserting records into {0}", TempTable)));
                ErrorStepList.Add(AddStepError(++StepCount, string.Format("Error reading the maximum TimeStamp value for table {0}", SourceTable)));
                ErrorStepList.Add(AddStepError(++StepCount, string.Format("Error updating DateValidTo in table {0}", StageTable)));
                ErrorStepList.Add(AddStepError(++StepCount, string.Format("Error inserting new records into table {0}", StageTable)));
                ErrorStepList.Add(AddStepError(++StepCount, string.Format("Error updating the Filter_Value column in sysaf_SourceFilters for table {0}", StageTable)));
                ErrorStepList.Add(AddStepError(++StepCount, string.Format("Error deleting records from table {0}", TempTable)));
                ErrorStepList.Add(AddStepError(++StepCount, string.Format("Error reading history retention type for table {0}", StageTable)));
                ErrorStepList.Add(AddStepError(++StepCount, string.Format("Error reading history retention period for table {0}", StageTable)));
                ErrorStepList.Add(AddStepError(++StepCount, string.Format("Error deleting history records for table {0}", StageTable)));

                #endregion

                #region Add precedence constraints

                // For 13 tasks this adds 12 success links, each from a task to the next one, and
                // 13 failure links, each from a task to the error step at the same index. The last
                // task has only its failure link.
                int nextStep = 0;
                for (int i = 0; i < StepList.Count; i++)
                {
                    nextStep = i + 1;
                    if (nextStep < StepList.Count)
                    {
                        // add success path
                        AddPrecedenceConstraint(StepList[i], StepList[nextStep], DTSExecResult.Success);
                    }

                    // add failure path
                    AddPrecedenceConstraint(StepList[i], ErrorStepList[i], DTSExecResult.Failure);
                }

                #endregion
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
            }
        }

        /// <summary>
        /// Adds an OLE DB connection manager to newPkg with the given connection string, name and
        /// description. Later code finds it by this name.
        /// </summary>
        private void AddConnection(string ConnectionString, string Name, string Description)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "AddConnection";

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, Name, Description);

            try
            {
                ConnectionManager connMgr = newPkg.Connections.Add("OLEDB");
                connMgr.ConnectionString = ConnectionString;
                connMgr.Name = Name;
                connMgr.Description = Description;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
            }
        }

        /// <summary>
        /// Adds an Execute SQL task to newPkg that runs Script as direct input on the connection
        /// named ConnectionName. The connection is set by name, so it must match one added by
        /// AddConnection. The task is returned so the caller can link it and bind result sets or
        /// parameters.
        /// </summary>
        private Executable AddSQLTask(int StepCount, string Name,
            string ConnectionName, string Script, bool BypassPrepare)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "AddSQLTask";

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, StepCount, Name, BypassPrepare);

            try
            {
                // add step
                Executable oStep = newPkg.Executables.Add("STOCK:SQLTask");
                TaskHost thStep = oStep as TaskHost;
                // The 0# format pads to two digits: 3 gives "Step 03 - " and 13 gives "Step 13 -
                // ".
                thStep.Name = string.Format("Step {0:0#} - {1}", StepCount, Name);

                // With BypassPrepare true, the task runs the statement without preparing it first.
                thStep.Properties["BypassPrepare"].SetValue(thStep, BypassPrepare);

                thStep.Properties["Connection"].SetValue(thStep, ConnectionName);
                thStep.Properties["SqlStatementSource"].SetValue(thStep, Script);
                thStep.Properties["SqlStatementSourceType"].SetValue(thStep,
                    Microsoft.SqlServer.Dts.Tasks.ExecuteSQLTask.SqlStatementSourceType.DirectInput);
                
                return oStep;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
            }
        }
        
        /// <summary>
        /// Adds a data flow task that reads rows through the source connection with Script, adds a
        /// constant Company_Id column, and bulk-loads the rows into TempTable on the destination
        /// connection. Building it opens both connections to read column metadata, so both
        /// databases must be reachable and the temp table must exist when the package is created.
        /// If the pipeline reported a message during the build, that text replaces the thrown
        /// exception's message.
        /// </summary>
        private Executable InsertRecordsIntoTemp(int StepCount, 
            int CompanyId, string BELMEVELTable, string TempTable, string Script)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "InsertRecordsIntoTemp";

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, StepCount, CompanyId, BELMEVELTable, TempTable);

            try
            {
                Executable oStep = newPkg.Executables.Add("STOCK:PipelineTask");
                TaskHost thStep = oStep as TaskHost;
                thStep.Name = string.Format("Step {0:0#} - Insert all records into '{1}'", StepCount, TempTable);

                //Get the pipeline 'inner' object from the executable and cast to a MainPipe object
                MainPipe thePipe = thStep.InnerObject as MainPipe;

                // create the component event handler
                ComponentEventHandler pEvents = new ComponentEventHandler();

                // Add the package component event handler
                thePipe.Events = DtsConvert.ToComponentEvents90(pEvents);

                // Source Component (OLE DB Source)
                IDTSComponentMetaData90 sourceDesign = thePipe.ComponentMetaDataCollection.New();

                sourceDesign.ComponentClassID = "DTSAdapter.OleDbSource";
                sourceDesign.ValidateExternalMetadata = true;
                sourceDesign.Name = "Ole DB Source";

                // Instantiate design time component
                IDTSDesigntimeComponent90 sourceDesigntime = sourceDesign.Instantiate();
                // ProvideComponentProperties sets up the default properties, the connection slot
                // and the output. It must run before the connection and properties below are set.
                sourceDesigntime.ProvideComponentProperties();

                // Associate connection
                ConnectionManager wSourceCm = newPkg.Connections["Belmevel_Source"];
                // Slot 0 is the single runtime connection the OLE DB source provides; both the
                // wrapped manager and its ID are set on it.
                sourceDesign.RuntimeConnectionCollection[0].ConnectionManager =
                    DtsConvert.ToConnectionManager90(wSourceCm);
                sourceDesign.RuntimeConnectionCollection[0].ConnectionManagerID = wSourceCm.ID;

                // set source component properties
                sourceDesigntime.SetComponentProperty("ParameterMapping", "\"0\",User::LastTimeStamp;");
                sourceDesigntime.SetComponentProperty("OpenRowset", BELMEVELTable);
                sourceDesigntime.SetComponentProperty("AccessMode", 2);
                sourceDesigntime.SetComponentProperty("SqlCommand", Script);

                // Associate connection and update metadata
                sourceDesigntime.AcquireConnections(null);
                sourceDesigntime.ReinitializeMetaData();
                sourceDesigntime.ReleaseConnections();

                if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, "Created the data flow OLE DB Source step");

                // add the derived column step
                IDTSComponentMetaData90 derivedCompDesign = thePipe.ComponentMetaDataCollection.New();
                derivedCompDesign.Name = "Insert Company Parameter";
                derivedCompDesign.ComponentClassID = "DTSTransform.DerivedColumn";

                CManagedComponentWrapper derivedInst = derivedCompDesign.Instantiate();
                derivedInst.ProvideComponentProperties();

                // disable inputs column use
                derivedCompDesign.InputCollection[0].ExternalMetadataColumnCollection.IsUsed = false;
                derivedCompDesign.InputCollection[0].HasSideEffects = false;

                IDTSOutput90 derivedOut = derivedCompDesign.OutputCollection[0];
                // Company_Id is inserted at output position 0 with an expression that is the
                // company id as a literal. Every row therefore gets the same 4-byte integer; for
                // example, CompanyId 42 gives the expression "42".
                IDTSOutputColumn90 insertColumn = derivedInst.InsertOutputColumnAt(derivedOut.ID, 0, "Company_Id", "BELMEVEL Company Id");
                derivedInst.SetOutputColumnDataTypeProperties(derivedOut.ID, insertColumn.ID, Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType.DT_I4, 0, 0, 0, 0);
                derivedInst.SetOutputColumnProperty(derivedOut.ID, insertColumn.ID, "Expression", CompanyId.ToString());
                derivedInst.SetOutputColumnDataTypeProperties(derivedOut.ID, insertColumn.ID, Microsoft.SqlServer.Dts.Runtime.Wrapper.DataType.DT_I4, 0, 0, 0, 0);

                if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, "Created the data flow Derived column step");
                
                // Create the path source to derived column
                IDTSPath90 dataFlowPath = thePipe.PathCollection.New();
                // Attaching the path passes the source's output columns to the derived column's
                // input, so the derived column's output then carries them plus Company_Id.
                dataFlowPath.AttachPathAndPropagateNotifications(sourceDesign.OutputCollection[0],
                    derivedCompDesign.InputCollection[0]);

                if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, "Created the data flow Row count step");

                // Destination Component (Temporary table)
                IDTSComponentMetaData90 destDesign = thePipe.ComponentMetaDataCollection.New();
                destDesign.Name = "OLE DB Destination";
                sourceDesign.ValidateExternalMetadata = true;
                destDesign.ComponentClassID = "DTSAdapter.OleDbDestination";
                CManagedComponentWrapper destInstance = destDesign.Instantiate();
                destInstance.ProvideComponentProperties();

                // Create the path derived column to destination
                dataFlowPath = thePipe.PathCollection.New();
                // This path must exist before the destination's virtual input is read below, or
                // there would be no upstream columns to map.
                dataFlowPath.AttachPathAndPropagateNotifications(derivedCompDesign.OutputCollection[0], destDesign.InputCollection[0]);

                // Associate connection
                ConnectionManager wDestCm = newPkg.Connections["Belmevel_Analytics_Destination"];
                destDesign.RuntimeConnectionCollection[0].ConnectionManager =
                    DtsConvert.ToConnectionManager90(wDestCm);
                destDesign.RuntimeConnectionCollection[0].ConnectionManagerID = wDestCm.ID;

                // Set destination component properties
                destInstance.SetComponentProperty("AccessMode", 3);
                destInstance.SetComponentProperty("OpenRowset", string.Format("[dbo].[{0}]", TempTable));
                destInstance.SetComponentProperty("FastLoadKeepIdentity", false);
                destInstance.SetComponentProperty("FastLoadKeepNulls", true);
                destInstance.SetComponentProperty("FastLoadOptions", "TABLOCK,CHECK_CONSTRAINTS");

                #region Map the columns

                // Get the virtual input columns of the destination
                IDTSInput90 sqlDestInput = destDesign.InputCollection[0];
                IDTSVirtualInput90 sqlVirtualInput = sqlDestInput.GetVirtualInput();
                IDTSVirtualInputColumnCollection90 destVirColumns = sqlVirtualInput.VirtualInputColumnCollection;

                // ReinitializeMetaData reads the TempTable definition to fill the external
                // metadata columns that the loop below looks up by name, so it must come before
                // the loop.
                destInstance.AcquireConnections(null);
                destInstance.ReinitializeMetaData();
                destInstance.ReleaseConnections();

                if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, "Created the data flow OLE DB Destination step");

                // Every upstream column is selected and mapped to the table column with the same
                // name. The temp table therefore needs a column for each source column and for
                // Company_Id, or the name lookup fails.
                foreach (IDTSVirtualInputColumn90 destVirColumn in destVirColumns)
                {
                    // Select column, and retain new input column
                    IDTSInputColumn90 destColumn = destInstance.SetUsageType(sqlDestInput.ID, sqlVirtualInput, destVirColumn.LineageID, DTSUsageType.UT_READONLY);

                    // Find external column by name
                    IDTSExternalMetadataColumn90 extColumn = sqlDestInput.ExternalMetadataColumnCollection[destColumn.Name];

                    // Map input column to external column ID
                    destInstance.MapInputColumn(sqlDestInput.ID, destColumn.ID, extColumn.ID);
                }

                if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, "Remapped the columns");

                #endregion

                // Final validation
                destInstance.Validate();

                if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, "Validation complete");

                return oStep;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);

                // An empty message means the failure did not come from a pipeline event, so the
                // original exception is rethrown. Otherwise the last stored event text becomes the
                // message, whether it came from an error, warning or information event. The text
                // is cleared so the next build starts empty.
                if (string.IsNullOrEmpty(OLAPHelper.DataFlowException))
                {
                    throw ex;
                }
                else
                {
                    string err = OLAPHelper.DataFlowException;
                    OLAPHelper.DataFlowException = string.Empty;

                    if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, "Internal error: " + err, startTime);
                    throw new Exception(err);
                }
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
            }
        }

        /// <summary>
        /// Adds a data flow task that reads through the destination connection with Script, the
        /// column list script, and bulk-loads the rows into StageTable on that same connection.
        /// Columns are mapped by name and there is no derived column, so every column Script
        /// returns needs a same-named column in the stage table. Pipeline messages replace the
        /// thrown exception's message as in InsertRecordsIntoTemp.
        /// </summary>
        private Executable InsertRecordsIntoStage(int StepCount,
            string TempTable, string StageTable, string Script)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "InsertRecordsIntoStage";

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, StepCount, TempTable, StageTable);

            try
            {
                // A message left by the temp data flow must not be raised as this step's error.
                OLAPHelper.DataFlowException = string.Empty;
                Executable oStep = newPkg.Executables.Add("STOCK:PipelineTask");
                TaskHost thStep = oStep as TaskHost;
                thStep.Name = string.Format("Step {0:0#} - Insert new records into '{1}'", StepCount, StageTable);

                //Get the pipeline 'inner' object from the executable and cast to a MainPipe object
                MainPipe thePipe = thStep.InnerObject as MainPipe;

                // create the component event handler
                ComponentEventHandler pEvents = new ComponentEventHandler();

                // Add the package component event handler
                thePipe.Events = DtsConvert.ToComponentEvents90(pEvents);

                // Source Component (Temporary table)
                IDTSComponentMetaData90 sourceDesign = thePipe.ComponentMetaDataCollection.New();

                sourceDesign.ComponentClassID = "DTSAdapter.OleDbSource";
                sourceDesign.ValidateExternalMetadata = true;
                sourceDesign.Name = "OLE DB Source";

                // Instantiate the OleDbSource design-time instance.
                IDTSDesigntimeComponent90 sourceDesigntime = sourceDesign.Instantiate();
                sourceDesigntime.ProvideComponentProperties();

                // Associate connection
                ConnectionManager wSourceCm = newPkg.Connections["Belmevel_Analytics_Destination"];
                sourceDesign.RuntimeConnectionCollection[0].ConnectionManager =
                    DtsConvert.ToConnectionManager90(wSourceCm);
                sourceDesign.RuntimeConnectionCollection[0].ConnectionManagerID = wSourceCm.ID;

                // Set source component properties
                sourceDesigntime.SetComponentProperty("ParameterMapping", "\"0\",User::LastTimeStamp;");
                sourceDesigntime.SetComponentProperty("OpenRowset", TempTable);
                sourceDesigntime.SetComponentProperty("AccessMode", 2);
                sourceDesigntime.SetComponentProperty("SqlCommand", Script);

                // Associate connection and update metadata
                sourceDesigntime.AcquireConnections(null);
                sourceDesigntime.ReinitializeMetaData();
                sourceDesigntime.ReleaseConnections();

                if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, "Created the data flow OLE DB Source step");


                // Destination Component (Stage)
                IDTSComponentMetaData90 destDesign = thePipe.ComponentMetaDataCollection.New();
                destDesign.Name = "OLE DB Destination";
                sourceDesign.ValidateExternalMetadata = true;
                destDesign.ComponentClassID = "DTSAdapter.OleDbDestination";
                CManagedComponentWrapper destInstance = destDesign.Instantiate();
                destInstance.ProvideComponentProperties();

                // Create the path between source and destination components
                IDTSPath90 dataFlowPath = thePipe.PathCollection.New();
                // Unlike the temp flow, the source feeds the destination directly, with no derived
                // column between them.
                dataFlowPath.AttachPathAndPropagateNotifications(sourceDesign.OutputCollection[0],
                    destDesign.InputCollection[0]);

                // Associate destination connection
                ConnectionManager wDestCm = newPkg.Connections["Belmevel_Analytics_Destination"];
                destDesign.RuntimeConnectionCollection[0].ConnectionManager =
                    DtsConvert.ToConnectionManager90(wDestCm);
                destDesign.RuntimeConnectionCollection[0].ConnectionManagerID = wDestCm.ID;

                // Set destination component properties
                destInstance.SetComponentProperty("AccessMode", 3);
                destInstance.SetComponentProperty("OpenRowset", string.Format("[dbo].[{0}]", StageTable));
                destInstance.SetComponentProperty("FastLoadKeepIdentity", false);
                destInstance.SetComponentProperty("FastLoadKeepNulls", true);
                destInstance.SetComponentProperty("FastLoadOptions", "TABLOCK,CHECK_CONSTRAINTS");

                #region Map the columns

                // Get the virtual input columns of the destination
                IDTSInput90 sqlDestInput = destDesign.InputCollection[0];
                IDTSVirtualInput90 sqlVirtualInput = sqlDestInput.GetVirtualInput();
                IDTSVirtualInputColumnCollection90 destVirColumns = sqlVirtualInput.VirtualInputColumnCollection;

                destInstance.AcquireConnections(null);
                destInstance.ReinitializeMetaData();
                destInstance.ReleaseConnections();

                if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, "Created the data flow OLE DB Destination step");

                // Maps each upstream column to the stage column of the same name, as the temp flow
                // does.
                foreach (IDTSVirtualInputColumn90 destVirColumn in destVirColumns)
                {
                    // Select column, and retain new input column
                    IDTSInputColumn90 destColumn = destInstance.SetUsageType(sqlDestInput.ID, sqlVirtualInput, destVirColumn.LineageID, DTSUsageType.UT_READONLY);

                    // Find external column by name
                    IDTSExternalMetadataColumn90 extColumn = sqlDestInput.ExternalMetadataColumnCollection[destColumn.Name];

                    // Map input column to external column ID
                    destInstance.MapInputColumn(sqlDestInput.ID, destColumn.ID, extColumn.ID);
                }

                if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, "Remapped the columns");

                #endregion

                // Final validation
                destInstance.Validate();

                if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, "Validation complete");

                return oStep;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);

                if (string.IsNullOrEmpty(OLAPHelper.DataFlowException))
                {
                    throw ex;
                }
                else
                {
                    string err = OLAPHelper.DataFlowException;
                    OLAPHelper.DataFlowException = string.Empty;

                    if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, "Internal error: " + err, startTime);
                    throw new Exception(err);
                }
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
            }
        }

        /// <summary>
        /// Adds an Execute SQL task on the master connection that raises ErrorMessage at severity
        /// 16, which makes the task fail with that text. It is named "Step NN Error - " plus the
        /// message, using the same number as its task.
        /// </summary>
        private Executable AddStepError(int StepCount, string ErrorMessage)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "AddStepError";

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, StepCount, ErrorMessage);

            try
            {
                // add error step
                Executable oStepError = newPkg.Executables.Add("STOCK:SQLTask");
                TaskHost thStepError = oStepError as TaskHost;
                thStepError.Name = string.Format("Step {0:0#} Error - {1}", StepCount, ErrorMessage);
                thStepError.Properties["BypassPrepare"].SetValue(thStepError, false);
                thStepError.Properties["Connection"].SetValue(thStepError, "Belmevel_Analytics_Master");
                // Single quotes are doubled so the message stays one string literal: "it's"
                // becomes "it''s". A null message raises an empty one.
                thStepError.Properties["SqlStatementSource"].SetValue(thStepError, string.Format("RAISERROR('{0}', 16, 1)", (ErrorMessage ?? string.Empty).Replace("'", "''")));
                thStepError.Properties["SqlStatementSourceType"].SetValue(thStepError,
                    Microsoft.SqlServer.Dts.Tasks.ExecuteSQLTask.SqlStatementSourceType.DirectInput);

                return oStepError;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
            }
        }

        /// <summary>
        /// Sets an Execute SQL task's result set type and binds result resultName to Variable. It
        /// adds a binding and then edits binding 0, which is the one just added because each task
        /// here receives a single call.
        /// </summary>
        private void AddResultSet(TaskHost thStep,
            Microsoft.SqlServer.Dts.Tasks.ExecuteSQLTask.ResultSetType resultSetType, 
            string resultName, 
            string Variable)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "AddResultSet";

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, thStep, resultSetType, resultName, Variable);

            try
            {
                // link to the result sets
                IDTSExecuteSQL sqlExecuteSQL = (IDTSExecuteSQL)thStep.InnerObject;
                sqlExecuteSQL.ResultSetType = resultSetType;
                sqlExecuteSQL.ResultSetBindings.Add();

                // bind the typed table fields to the corresponding package-
                // - -scope variables in the SQL task
                IDTSResultBinding bindResult = sqlExecuteSQL.ResultSetBindings.GetBinding(0);
                bindResult.ResultName = resultName;
                bindResult.DtsVariableName = Variable;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
            }
        }

        /// <summary>
        /// Adds one parameter binding per call, so a task can hold several; the history delete gets
        /// positions 0 and 1. ParameterNum is stored as the parameter name, and DataType is stored
        /// unchanged.
        /// </summary>
        private void AddParameterBinding(TaskHost thStep,
            string Variable, Microsoft.SqlServer.Dts.Tasks.ExecuteSQLTask.ParameterDirections Direction,
            int ParameterNum, int DataType)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "AddParameterBinding";

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, Variable, ParameterNum, DataType);

            try
            {
                // add parameter bindings
                IDTSExecuteSQL sqlExecuteSQL = (IDTSExecuteSQL)thStep.InnerObject;

                IDTSParameterBinding paramToBind = sqlExecuteSQL.ParameterBindings.Add();
                paramToBind.DtsVariableName = Variable;
                paramToBind.ParameterDirection = Direction;
                paramToBind.ParameterName = ParameterNum;
                paramToBind.DataType = DataType;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
            }
        }

        /// <summary>
        /// Links fromStep to toStep so that toStep runs only when fromStep ends with Condition. The
        /// link is added to newPkg, so both steps must belong to that package.
        /// </summary>
        private void AddPrecedenceConstraint(
            Executable fromStep, 
            Executable toStep, 
            DTSExecResult Condition)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "AddPrecedenceConstraint";

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName);

            try
            {
                PrecedenceConstraint nextStep = newPkg.PrecedenceConstraints.Add(fromStep, toStep);
                nextStep.Value = Condition;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
            }
        }

        /// <summary>
        /// Makes sure a three-level folder chain exists on the integration server: a fixed top
        /// folder, a folder for the site, and a folder for the company. It returns the company
        /// folder path. Characters invalid in paths or file names are first replaced with
        /// underscores in both descriptions, so "North/East" becomes "North_East". Only missing
        /// folders are created, so repeated calls reuse existing ones.
        /// </summary>
        private string CreateSSISFolders(string CompanyCode, string CompanyDescription, 
            string SiteDescription, string ssisServer)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "CreateSSISFolders";

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, CompanyCode, CompanyDescription, SiteDescription, ssisServer);

            try
            {
                List<char> invalidChars = GetInvalidChars();

                string siteDescFormatted = SiteDescription;
                string compDescFormatted = CompanyDescription;

                // A null description throws at Contains; an empty one passes through unchanged.
                for (int i = 0; i < invalidChars.Count; i++)
                {
                    if (siteDescFormatted.Contains(invalidChars[i].ToString()))
                    {
                        siteDescFormatted = siteDescFormatted.Replace(invalidChars[i], '_');
                    }

                    if (compDescFormatted.Contains(invalidChars[i].ToString()))
                    {
                        compDescFormatted = compDescFormatted.Replace(invalidChars[i], '_');
                    }
                }

                string Parent = @"\";
                string Child = "BELMEVEL Analytics";
                string Path = "BELMEVEL Analytics";

                // does BELMEVEL Analytics folder exist?
                if (!app.FolderExistsOnSqlServer(Path, ssisServer, null, null))
                {
                    app.CreateFolderOnSqlServer(Parent, Child, ssisServer, null, null);
                    if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, string.Format("Created '{0}' folder on integration server '{1}'", Child, ssisServer));
                }

                // does site folder exist?
                Parent = @"\BELMEVEL Analytics";
                Child = siteDescFormatted;
                Path = @"\BELMEVEL Analytics\" + Child;
                if (!app.FolderExistsOnSqlServer(Path, ssisServer, null, null))
                {
                    app.CreateFolderOnSqlServer(Parent, Child, ssisServer, null, null);
                    if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, string.Format("Created '{0}' folder on integration server '{1}'", Child, ssisServer));
                }

                // does company folder exist
                Parent = @"\BELMEVEL Analytics\" + siteDescFormatted;
                // The company folder name joins the code and the cleaned description; code "01"
                // and description "Main" give "Company 01 - Main". The code itself is not cleaned.
                Child = "Company " + CompanyCode + " - " + compDescFormatted;
                Path = Parent + @"\" + Child;
                if (!app.FolderExistsOnSqlServer(Path, ssisServer, null, null))
                {
                    app.CreateFolderOnSqlServer(Parent, Child, ssisServer, null, null);
                    if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage(ClassName, methodName, string.Format("Created '{0}' folder on integration server '{1}'", Child, ssisServer));
                }

                // Path now holds the company folder path, which CreatePackage joins with the table
                // name.
                return Path;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
            }
        }

        /// <summary>
        /// Returns the union of the invalid path characters and invalid file name characters, path
        /// characters first, each listed once. A character found in both arrays is added only on
        /// its first appearance.
        /// </summary>
        private List<char> GetInvalidChars()
        {
            DateTime startTime = DateTime.Now;
            string methodName = "GetInvalidChars";

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName);

            try
            {
                char[] invalidPathChars = Path.GetInvalidPathChars();
                char[] invalidFileNameChars = Path.GetInvalidFileNameChars();

                // combine the lists
                List<char> returnChars = new List<char>();
                for (int i = 0; i < invalidPathChars.Length; i++)
                {
                    if (!returnChars.Contains(invalidPathChars[i]))
                    {
                        returnChars.Add(invalidPathChars[i]);
                    }
                }

                for (int i = 0; i < invalidFileNameChars.Length; i++)
                {
                    if (!returnChars.Contains(invalidFileNameChars[i]))
                    {
                        returnChars.Add(invalidFileNameChars[i]);
                    }
                }

                return returnChars;
            }
            catch (Exception ex)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodException(ClassName, methodName, ex.Message, startTime);
                throw ex;
            }
            finally
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodEnd(ClassName, methodName, startTime);
            }
        }

        /// <summary>
        /// Receives pipeline events while the data flows are built. Error, warning and information
        /// events log their text when logging is on and overwrite the shared DataFlowException, so
        /// only the latest such event is kept. Breakpoint, custom and progress events are ignored.
        /// </summary>
        private class ComponentEventHandler : IDTSComponentEvents
        {
            private void HandleEvent(string type, string subComponent, string description)
            {
                if (LogClass.ServerLogRequired) LogClass.WriteMethodMessage("ComponentEventHandler", "HandleEvent", string.Format("[{0}] {1}: {2}", type, subComponent, description));

                OLAPHelper.DataFlowException = description;
            }

            public void FireBreakpointHit(BreakpointTarget breakpointTarget)
            {
            }

            public void FireCustomEvent(string eventName, string eventText, ref object[] arguments,
                string subComponent, ref bool fireAgain)
            {
            }

            /// <summary>
            /// Errors pass through the same HandleEvent as other messages, so an error followed by
            /// an information event leaves the information text stored.
            /// </summary>
            public bool FireError(int errorCode, string subComponent, string description,
                string helpFile, int helpContext)
            {
                HandleEvent("Error", subComponent, description);
                return true;
            }

            public void FireInformation(int informationCode, string subComponent, string description,
                string helpFile, int helpContext, ref bool fireAgain)
            {
                HandleEvent("Information", subComponent, description);
            }

            public void FireProgress(string progressDescription,
                int percentComplete, int progressCountLow, int progressCountHigh,
                string subComponent, ref bool fireAgain)
            {
            }

            public bool FireQueryCancel()
            {
                return true;
            }

            public void FireWarning(int warningCode, string subComponent, string description,
                string helpFile, int helpContext)
            {
                HandleEvent("Warning", subComponent, description);
            }
        }

        internal static class OLAPHelper
        {
            /// <summary>
            /// Static, so it is shared by every instance in the process. It is null until first
            /// set, which string.IsNullOrEmpty treats like empty. CreateTablePackage and
            /// InsertRecordsIntoStage clear it, and the data flow catch blocks read and clear it.
            /// </summary>
            internal static string DataFlowException;
        }

        #endregion
    }
}
