using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BELMEVEL.Analytics.Logging;

namespace BELMEVEL.Analytics.Olap2005
{
    /// <summary>
    /// The SQL statements of the load package, one for each of its steps.
    /// </summary>
    public enum ScriptType
    {
        CheckSquaredDatabase,
        CheckSourceFilter,
        CheckSourceFilterValue,
        GetLastTimeStamp,
        SelectTimeStampTemp,
        SelectMaxTimeStamp,
        UpdateTimeStampValidTo,
        ColumnListWithCompanyIdAndTimeStamp,
        UpdateSourceFilter,
        DeleteTemp,
        GetRetentionType,
        GetRetentionPeriod,
        DeleteHistory
    }

    /// <summary>
    /// Builds the scripts of the load package. Every script runs through sp_executesql: the ids,
    /// codes and table name are passed to it as parameters, and the values known only when the
    /// package runs are its ? parameters, in the order that the package binds them. Table and
    /// column names are bracket-quoted.
    /// </summary>
    public static class GlobalHelper
    {
        private static string ClassName = "BELMEVEL.Analytics.Olap2005.GlobalHelper";

        private const string SourceFilterRow = "[Site_Id] = @SiteId AND [Company_Id] = @CompanyId AND [Table_Name] = @TableName";
        private const string SourceFilterParameters = "@SiteId int, @CompanyId int, @TableName nvarchar(128)";

        /// <summary>
        /// Returns the script of Type for SourceTable. Columns and KeyColumns are comma-separated
        /// column names. The master scripts read table sysaf_SourceFilters (one row per site,
        /// company and table, its Filter_Value the last extracted time stamp as text),
        /// sysaf_SourceTables (History_Type and History_Period of each table), sysaf_Sites and
        /// sysaf_Companies (their Database_Version). The source table holds a [timestamp] and a
        /// [Company_Code] column; Temp_ and Stage_ tables hold the columns, Company_Id and
        /// TimeStamp, and Stage_ also DateValidTo, which is null while a row is current.
        /// </summary>
        public static string GetScript(ScriptType Type, string SourceTable, int SiteId, int CompanyId,
            string Columns, string KeyColumns, string CompanyCode)
        {
            DateTime startTime = DateTime.Now;
            string methodName = "GetScript";

            if (LogClass.ServerLogRequired) startTime = LogClass.WriteMethodStart(ClassName, methodName, Type, SourceTable, SiteId, CompanyId);

            try
            {
                string sourceTable = "[dbo]." + Name(SourceTable);
                string tempTable = "[dbo]." + Name("Temp_" + SourceTable);
                string stageTable = "[dbo]." + Name("Stage_" + SourceTable);
                string siteId = SiteId.ToString(CultureInfo.InvariantCulture);
                string companyId = CompanyId.ToString(CultureInfo.InvariantCulture);
                string tableName = Text(SourceTable);

                switch (Type)
                {
                    case ScriptType.CheckSquaredDatabase:
                        // CompanyId is the master company here
                        return Execute("IF NOT EXISTS (SELECT 1 FROM [dbo].[sysaf_Sites] s INNER JOIN [dbo].[sysaf_Companies] c " +
                            "ON c.[Database_Version] = s.[Database_Version] WHERE s.[Site_Id] = @SiteId AND c.[Company_Id] = @CompanyId) " +
                            "RAISERROR('The site database version does not match the BELMEVEL database version.', 16, 1)",
                            "@SiteId int, @CompanyId int", "@SiteId = " + siteId, "@CompanyId = " + companyId);

                    case ScriptType.CheckSourceFilter:
                        return Execute("IF NOT EXISTS (SELECT 1 FROM [dbo].[sysaf_SourceFilters] WHERE " + SourceFilterRow + ") " +
                            "INSERT INTO [dbo].[sysaf_SourceFilters] ([Site_Id], [Company_Id], [Table_Name], [Filter_Value]) " +
                            "VALUES (@SiteId, @CompanyId, @TableName, NULL)",
                            SourceFilterParameters, "@SiteId = " + siteId, "@CompanyId = " + companyId, "@TableName = " + tableName);

                    case ScriptType.CheckSourceFilterValue:
                        return Execute("UPDATE [dbo].[sysaf_SourceFilters] SET [Filter_Value] = '0' WHERE " + SourceFilterRow + " AND [Filter_Value] IS NULL",
                            SourceFilterParameters, "@SiteId = " + siteId, "@CompanyId = " + companyId, "@TableName = " + tableName);

                    case ScriptType.GetLastTimeStamp:
                        return Execute("SELECT [Filter_Value] FROM [dbo].[sysaf_SourceFilters] WHERE " + SourceFilterRow,
                            SourceFilterParameters, "@SiteId = " + siteId, "@CompanyId = " + companyId, "@TableName = " + tableName);

                    case ScriptType.SelectTimeStampTemp:
                        // ? is User::LastTimeStamp
                        return Execute("SELECT " + NameList(Columns, "CONVERT(bigint, [timestamp]) AS [TimeStamp]") + " FROM " + sourceTable +
                            " WHERE [Company_Code] = @CompanyCode AND CONVERT(bigint, [timestamp]) > CONVERT(bigint, @LastTimeStamp)",
                            "@CompanyCode nvarchar(20), @LastTimeStamp varchar(50)", "@CompanyCode = " + Text(CompanyCode), "@LastTimeStamp = ?");

                    case ScriptType.SelectMaxTimeStamp:
                        // an empty text when no row was extracted, so the last time stamp stays
                        return Execute("SELECT ISNULL(CONVERT(varchar(50), MAX([TimeStamp])), '') AS [MaxTimeStamp] FROM " + tempTable +
                            " WHERE [Company_Id] = @CompanyId", "@CompanyId int", "@CompanyId = " + companyId);

                    case ScriptType.UpdateTimeStampValidTo:
                        string keyMatch = string.Concat(Names(KeyColumns).Select(k => " AND t." + k + " = s." + k));
                        return Execute("UPDATE s SET [DateValidTo] = GETDATE() FROM " + stageTable + " s WHERE s.[Company_Id] = @CompanyId " +
                            "AND s.[DateValidTo] IS NULL AND EXISTS (SELECT 1 FROM " + tempTable + " t WHERE t.[Company_Id] = s.[Company_Id]" + keyMatch + ")",
                            "@CompanyId int", "@CompanyId = " + companyId);

                    case ScriptType.ColumnListWithCompanyIdAndTimeStamp:
                        // ? is User::LastTimeStamp
                        return Execute("SELECT " + NameList(Columns, "[Company_Id]", "[TimeStamp]") + " FROM " + tempTable +
                            " WHERE [Company_Id] = @CompanyId AND [TimeStamp] > CONVERT(bigint, @LastTimeStamp)",
                            "@CompanyId int, @LastTimeStamp varchar(50)", "@CompanyId = " + companyId, "@LastTimeStamp = ?");

                    case ScriptType.UpdateSourceFilter:
                        // ? is User::MaxTimeStamp; an empty one leaves Filter_Value as it is
                        return Execute("UPDATE [dbo].[sysaf_SourceFilters] SET [Filter_Value] = @MaxTimeStamp WHERE " + SourceFilterRow + " AND @MaxTimeStamp <> ''",
                            "@MaxTimeStamp varchar(50), " + SourceFilterParameters,
                            "@MaxTimeStamp = ?", "@SiteId = " + siteId, "@CompanyId = " + companyId, "@TableName = " + tableName);

                    case ScriptType.DeleteTemp:
                        return Execute("DELETE FROM " + tempTable + " WHERE [Company_Id] = @CompanyId", "@CompanyId int", "@CompanyId = " + companyId);

                    case ScriptType.GetRetentionType:
                        return Execute("SELECT [History_Type] FROM [dbo].[sysaf_SourceTables] WHERE [Table_Name] = @TableName",
                            "@TableName nvarchar(128)", "@TableName = " + tableName);

                    case ScriptType.GetRetentionPeriod:
                        return Execute("SELECT [History_Period] FROM [dbo].[sysaf_SourceTables] WHERE [Table_Name] = @TableName",
                            "@TableName nvarchar(128)", "@TableName = " + tableName);

                    case ScriptType.DeleteHistory:
                        // the ? are User::HistoryType, then User::HistoryPeriod. The type gives the unit of
                        // the period: 1 days, 2 weeks, 3 months, 4 years; any other keeps all history.
                        return Execute("DELETE FROM " + stageTable + " WHERE [DateValidTo] < CASE @HistoryType " +
                            "WHEN 1 THEN DATEADD(day, -@HistoryPeriod, GETDATE()) WHEN 2 THEN DATEADD(week, -@HistoryPeriod, GETDATE()) " +
                            "WHEN 3 THEN DATEADD(month, -@HistoryPeriod, GETDATE()) WHEN 4 THEN DATEADD(year, -@HistoryPeriod, GETDATE()) END",
                            "@HistoryType tinyint, @HistoryPeriod int", "@HistoryType = ?", "@HistoryPeriod = ?");

                    default:
                        throw new ArgumentException(string.Format("Unknown script type '{0}'", Type));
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
            }
        }

        /// <summary>
        /// Statement run by sp_executesql with the parameters declared in Parameters and given in
        /// Values, e.g. "@CompanyId = 12".
        /// </summary>
        private static string Execute(string Statement, string Parameters, params string[] Values)
        {
            return "EXEC sp_executesql " + Text(Statement) + ", " + Text(Parameters) + ", " + string.Join(", ", Values);
        }

        /// <summary>
        /// The names of a comma-separated list, bracket-quoted, followed by the given items.
        /// </summary>
        private static string NameList(string List, params string[] Items)
        {
            return string.Join(", ", Names(List).Concat(Items));
        }

        private static IEnumerable<string> Names(string List)
        {
            return (List ?? "").Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).Select(Name);
        }

        private static string Name(string Identifier)
        {
            return "[" + Identifier.Replace("]", "]]") + "]";
        }

        private static string Text(string Value)
        {
            return "N'" + (Value ?? "").Replace("'", "''") + "'";
        }
    }
}
