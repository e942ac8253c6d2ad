/*
 * Reads an optional "--log FILE" prefix, then passes the rest of the arguments to one DataOlap2005
 * call chosen by the verb in the first remaining argument, and writes what it returns to standard
 * output. The guards on script, id, clone, drop and package check the argument count. A wrong
 * count there, an unknown verb or fewer than two arguments prints the usage text and exits with 2.
 * Any exception prints only its message and exits with 1, for example an unreadable script file or
 * a bad number in the package arguments. Success exits with 0.
 */
using System;
using System.Data;
using System.IO;

namespace BELMEVEL.Analytics.Olap2005.Example
{
    /// <summary>
    /// Runs one job of DataOlap2005, named by the first argument, and prints what it returns.
    /// A leading "--log FILE" turns logging on.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: [--log FILE] version SERVER | databases SERVER [all] | script SERVER FILE | " +
            "id SERVER NAME | clone SERVER NAME [NEWNAME] | drop SERVER NAME | package MASTERCONN SOURCECONN SITECONN " +
            "TABLE SITEID SITEDESCRIPTION MASTERCOMPANYID COMPANYID COMPANYCODE COMPANYDESCRIPTION SQLSERVER SSISSERVER " +
            "RECREATE(true|false) TRANSACTION(true|false) KEYCOLUMNS COLUMNS";

        public static int Main(string[] Args)
        {
            try
            {
                DataOlap2005 olap = new DataOlap2005();
                if (Args.Length > 1 && Args[0] == "--log")
                {
                    olap = new DataOlap2005(true, Args[1]);
                    // The range drops "--log" and its file, so the verbs below see the same
                    // indexes as without logging; "--log FILE" alone leaves no verb and falls to
                    // the usage text.
                    Args = Args[2..];
                }

                switch (Args.Length > 1 ? Args[0] : "")
                {
                    case "version":
                        Console.WriteLine(olap.ServerVersion(Args[1]));
                        break;
                    case "databases":
                        // Any third argument other than exactly "all" passes false.
                        Print(olap.GetDatabases(Args[1], Args.Length > 2 && Args[2] == "all"));
                        break;
                    case "script" when Args.Length == 3:
                        Console.Write(olap.RunOlapScript(Args[1], File.ReadAllText(Args[2])));
                        break;
                    case "id" when Args.Length == 3:
                        Console.WriteLine(olap.GetDatabaseId(Args[1], Args[2]));
                        break;
                    case "clone" when Args.Length >= 3:
                        // A missing NEWNAME is passed as null.
                        Console.Write(olap.CloneDatabase(Args[1], Args[2], Args.Length > 3 ? Args[3] : null));
                        break;
                    case "drop" when Args.Length == 3:
                        Console.Write(olap.DropDatabase(Args[1], Args[2]));
                        break;
                    case "package" when Args.Length == 17:
                        // Args[5], Args[7] and Args[8] must parse as int, and Args[13] and
                        // Args[14] as bool ("true" or "false", in any case); a bad value throws
                        // FormatException, which the catch below turns into exit code 1.
                        Console.WriteLine(olap.CreatePackage(Args[1], Args[2], Args[3], Args[4], int.Parse(Args[5]), Args[6],
                            int.Parse(Args[7]), int.Parse(Args[8]), Args[9], Args[10], Args[11], Args[12],
                            bool.Parse(Args[13]), bool.Parse(Args[14]), Args[15], Args[16]));
                        break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        private static void Print(DataSet Data)
        {
            foreach (DataTable table in Data.Tables)
            {
                Console.WriteLine(table.TableName);
                foreach (DataRow row in table.Rows)
                {
                    // Each row prints on one line with its values tab-separated, and a DBNull
                    // value prints as empty text.
                    Console.WriteLine("  " + string.Join("\t", row.ItemArray));
                }
            }
        }
    }
}
