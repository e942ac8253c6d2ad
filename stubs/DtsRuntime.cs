// Stand-in for the Integration Services runtime libraries (Microsoft.SqlServer.Dts.Runtime, its
// Wrapper, and the Execute SQL task), which no registry here serves and whose server can't run
// here. It holds only the members that DataOlap2005 calls. The integration server runs inside the
// calling process: its package store is a tree of folders in the server's folder (see
// StandInStore), and each stored package is one readable XML file in it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using Microsoft.SqlServer.Dts.Tasks.ExecuteSQLTask;
using StandIns;

namespace Microsoft.SqlServer.Dts.Runtime
{
    public enum DTSLoggingMode
    {
        Disabled
    }

    public enum DTSTransactionOption
    {
        Supported,
        Required
    }

    public enum DTSProtectionLevel
    {
        ServerStorage
    }

    public enum DTSExecResult
    {
        Success,
        Failure
    }

    /// <summary>
    /// The package store of an integration server. Folder paths are split on '\', with or without
    /// a leading '\'; the empty path is the server's own top folder, which is always there.
    /// </summary>
    public class Application
    {
        /// <summary>
        /// The user name and password are ignored, and so is the check against a real server. In
        /// the real Application they select SQL Server authentication.
        /// </summary>
        public bool FolderExistsOnSqlServer(string FolderPath, string ServerName, string ServerUserName, string ServerPassword)
        {
            return Directory.Exists(StorePath(ServerName, FolderPath));
        }

        /// <summary>
        /// Creates NewFolderName inside ParentFolderPath, which must exist.
        /// </summary>
        public void CreateFolderOnSqlServer(string ParentFolderPath, string NewFolderName, string ServerName, string ServerUserName, string ServerPassword)
        {
            string parent = StorePath(ServerName, ParentFolderPath);
            if (!Directory.Exists(parent))
            {
                throw new DirectoryNotFoundException(string.Format("The folder '{0}' does not exist on server '{1}'.", ParentFolderPath, ServerName));
            }
            Directory.CreateDirectory(Path.Combine(parent, NewFolderName));
        }

        public bool ExistsOnSqlServer(string PackagePath, string ServerName, string ServerUserName, string ServerPassword)
        {
            return File.Exists(StorePath(ServerName, PackagePath) + ".dtsx");
        }

        public void RemoveFromSqlServer(string PackagePath, string ServerName, string ServerUserName, string ServerPassword)
        {
            File.Delete(StorePath(ServerName, PackagePath) + ".dtsx");
        }

        /// <summary>
        /// Stores the package as one XML file at PackagePath, whose folder must exist.
        /// </summary>
        public void SaveToSqlServerAs(Package Package, object Events, string PackagePath, string ServerName, string ServerUserName, string ServerPassword)
        {
            string file = StorePath(ServerName, PackagePath) + ".dtsx";
            if (!Directory.Exists(Path.GetDirectoryName(file)))
            {
                throw new DirectoryNotFoundException(string.Format("The folder of '{0}' does not exist on server '{1}'.", PackagePath, ServerName));
            }
            Package.ToXml().Save(file);
        }

        private static string StorePath(string ServerName, string StoredPath)
        {
            string path = StandInStore.ServerFolder("ssis", ServerName);
            foreach (string part in StoredPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                path = Path.Combine(path, part);
            }
            return path;
        }
    }

    public class Package
    {
        public string Name { get; set; }
        public bool DelayValidation { get; set; }
        public DTSLoggingMode LoggingMode { get; set; }
        public DTSTransactionOption TransactionOption { get; set; }
        public DTSProtectionLevel ProtectionLevel { get; set; }
        public Variables Variables { get; } = new Variables();
        public Connections Connections { get; } = new Connections();
        public Executables Executables { get; } = new Executables();
        public PrecedenceConstraints PrecedenceConstraints { get; } = new PrecedenceConstraints();

        internal XElement ToXml()
        {
            return new XElement("Package",
                new XAttribute("Name", Name ?? ""),
                new XAttribute("DelayValidation", DelayValidation),
                new XAttribute("LoggingMode", LoggingMode),
                new XAttribute("TransactionOption", TransactionOption),
                new XAttribute("ProtectionLevel", ProtectionLevel),
                new XElement("Variables", Variables.Select(v => new XElement("Variable",
                    new XAttribute("Namespace", v.Namespace), new XAttribute("Name", v.Name), new XAttribute("ReadOnly", v.ReadOnly),
                    new XAttribute("Type", v.Value.GetType().Name), new XAttribute("Value", v.Value)))),
                new XElement("Connections", Connections.Select(c => new XElement("Connection",
                    new XAttribute("ID", c.ID), new XAttribute("CreationName", c.CreationName), new XAttribute("Name", c.Name ?? ""),
                    new XAttribute("Description", c.Description ?? ""), new XAttribute("ConnectionString", c.ConnectionString ?? "")))),
                new XElement("Executables", Executables.Cast<TaskHost>().Select(t => new XElement("Task",
                    new XAttribute("Name", t.Name ?? ""), new XAttribute("CreationName", t.CreationName),
                    t.InnerObject is SqlTask sqlTask ? sqlTask.ToXml() : ((MainPipe)t.InnerObject).ToXml()))),
                new XElement("PrecedenceConstraints", PrecedenceConstraints.Select(p => new XElement("PrecedenceConstraint",
                    new XAttribute("From", ((TaskHost)p.From).Name), new XAttribute("To", ((TaskHost)p.To).Name), new XAttribute("Value", p.Value)))));
        }
    }

    public class Variable
    {
        public string Name { get; internal set; }
        public string Namespace { get; internal set; }
        public bool ReadOnly { get; internal set; }
        public object Value { get; internal set; }
    }

    public class Variables : List<Variable>
    {
        public Variable Add(string Name, bool ReadOnly, string Namespace, object Val)
        {
            Variable variable = new Variable { Name = Name, ReadOnly = ReadOnly, Namespace = Namespace, Value = Val };
            Add(variable);
            return variable;
        }
    }

    public class ConnectionManager : IDTSConnectionManager90
    {
        public string ID { get; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
        public string CreationName { get; internal set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ConnectionString { get; set; }
    }

    public class Connections : List<ConnectionManager>
    {
        public ConnectionManager Add(string ConnectionType)
        {
            ConnectionManager connection = new ConnectionManager { CreationName = ConnectionType };
            Add(connection);
            return connection;
        }

        public ConnectionManager this[string Name]
        {
            get { return Find(c => c.Name == Name) ?? throw new KeyNotFoundException(string.Format("The connection '{0}' was not found.", Name)); }
        }
    }

    public interface Executable
    {
    }

    public class Executables : List<Executable>
    {
        /// <summary>
        /// Adds a task: "STOCK:SQLTask" hosts an Execute SQL task, "STOCK:PipelineTask" a data flow.
        /// </summary>
        public Executable Add(string Moniker)
        {
            TaskHost host = new TaskHost { CreationName = Moniker };
            switch (Moniker)
            {
                case "STOCK:SQLTask": host.InnerObject = new SqlTask(); break;
                case "STOCK:PipelineTask": host.InnerObject = new MainPipe(); break;
                default: throw new ArgumentException(string.Format("The task '{0}' is not known.", Moniker));
            }
            Add(host);
            return host;
        }
    }

    public class TaskHost : Executable
    {
        public string Name { get; set; }
        public string CreationName { get; internal set; }
        public object InnerObject { get; internal set; }

        public DtsProperties Properties
        {
            get { return new DtsProperties(this); }
        }
    }

    /// <summary>
    /// The properties of a task host, which are those of the task it hosts.
    /// </summary>
    public class DtsProperties
    {
        private readonly TaskHost host;

        internal DtsProperties(TaskHost Host)
        {
            host = Host;
        }

        public DtsProperty this[string Name]
        {
            get { return new DtsProperty(host.InnerObject.GetType().GetProperty(Name) ?? throw new KeyNotFoundException(string.Format("The task has no property '{0}'.", Name))); }
        }
    }

    public class DtsProperty
    {
        private readonly PropertyInfo property;

        internal DtsProperty(PropertyInfo Property)
        {
            property = Property;
        }

        public void SetValue(object Obj, object Value)
        {
            property.SetValue(((TaskHost)Obj).InnerObject, Value);
        }
    }

    public class PrecedenceConstraint
    {
        internal Executable From;
        internal Executable To;

        public DTSExecResult Value { get; set; }
    }

    public class PrecedenceConstraints : List<PrecedenceConstraint>
    {
        public PrecedenceConstraint Add(Executable From, Executable To)
        {
            PrecedenceConstraint constraint = new PrecedenceConstraint { From = From, To = To };
            Add(constraint);
            return constraint;
        }
    }

    public static class DtsConvert
    {
        public static IDTSComponentEvents90 ToComponentEvents90(IDTSComponentEvents Events)
        {
            return new IDTSComponentEvents90(Events);
        }

        public static IDTSConnectionManager90 ToConnectionManager90(ConnectionManager Connection)
        {
            return Connection;
        }
    }

    public interface IDTSComponentEvents
    {
        void FireBreakpointHit(BreakpointTarget breakpointTarget);
        void FireCustomEvent(string eventName, string eventText, ref object[] arguments, string subComponent, ref bool fireAgain);
        bool FireError(int errorCode, string subComponent, string description, string helpFile, int helpContext);
        void FireInformation(int informationCode, string subComponent, string description, string helpFile, int helpContext, ref bool fireAgain);
        void FireProgress(string progressDescription, int percentComplete, int progressCountLow, int progressCountHigh, string subComponent, ref bool fireAgain);
        bool FireQueryCancel();
        void FireWarning(int warningCode, string subComponent, string description, string helpFile, int helpContext);
    }

    public class BreakpointTarget
    {
    }
}

namespace Microsoft.SqlServer.Dts.Runtime.Wrapper
{
    public enum DataType
    {
        DT_EMPTY = 0,
        DT_I4 = 3
    }

    public interface IDTSConnectionManager90
    {
        string Name { get; }
    }
}

namespace Microsoft.SqlServer.Dts.Tasks.ExecuteSQLTask
{
    public enum ResultSetType
    {
        ResultSetType_None,
        ResultSetType_SingleRow
    }

    public enum ParameterDirections
    {
        Input
    }

    public enum SqlStatementSourceType
    {
        DirectInput
    }

    public interface IDTSExecuteSQL
    {
        ResultSetType ResultSetType { get; set; }
        Bindings<IDTSResultBinding> ResultSetBindings { get; }
        Bindings<IDTSParameterBinding> ParameterBindings { get; }
    }

    public class Bindings<T> : List<T> where T : new()
    {
        public T Add()
        {
            T binding = new T();
            Add(binding);
            return binding;
        }

        public T GetBinding(int Index)
        {
            return this[Index];
        }
    }

    public class IDTSResultBinding
    {
        public object ResultName { get; set; }
        public string DtsVariableName { get; set; }
    }

    public class IDTSParameterBinding
    {
        public string DtsVariableName { get; set; }
        public ParameterDirections ParameterDirection { get; set; }
        public object ParameterName { get; set; }
        public int DataType { get; set; }
    }

    /// <summary>
    /// The Execute SQL task that a "STOCK:SQLTask" host holds; the host's properties set these.
    /// </summary>
    public class SqlTask : IDTSExecuteSQL
    {
        public bool BypassPrepare { get; set; }
        public string Connection { get; set; }
        public string SqlStatementSource { get; set; }
        public SqlStatementSourceType SqlStatementSourceType { get; set; }
        public ResultSetType ResultSetType { get; set; }
        public Bindings<IDTSResultBinding> ResultSetBindings { get; } = new Bindings<IDTSResultBinding>();
        public Bindings<IDTSParameterBinding> ParameterBindings { get; } = new Bindings<IDTSParameterBinding>();

        internal XElement ToXml()
        {
            return new XElement("SqlTask",
                new XAttribute("Connection", Connection ?? ""),
                new XAttribute("BypassPrepare", BypassPrepare),
                new XAttribute("SqlStatementSourceType", SqlStatementSourceType),
                new XAttribute("ResultSetType", ResultSetType),
                new XElement("SqlStatementSource", SqlStatementSource),
                ResultSetBindings.Select(b => new XElement("ResultSetBinding",
                    new XAttribute("ResultName", b.ResultName), new XAttribute("Variable", b.DtsVariableName))),
                ParameterBindings.Select(b => new XElement("ParameterBinding",
                    new XAttribute("Ordinal", b.ParameterName), new XAttribute("Variable", b.DtsVariableName),
                    new XAttribute("Direction", b.ParameterDirection), new XAttribute("DataType", b.DataType))));
        }
    }
}
