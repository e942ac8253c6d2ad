// Stand-in for the Analysis Services client library (Microsoft.AnalysisServices), which no
// registry here serves and whose server can't run here. It holds only the members that
// DataOlap2005 calls. The server runs inside the calling process: each database is one XML file
// in the server's folder (see StandInStore), so every process that connects to the same server
// name sees the same databases.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using StandIns;

namespace Microsoft.AnalysisServices
{
    public enum UpdateOptions
    {
        ExpandFull
    }

    public class Server
    {
        private static readonly XNamespace Engine = "http://schemas.microsoft.com/analysisservices/2003/engine";
        private string folder;

        public DatabaseCollection Databases { get; private set; }

        public string Version
        {
            // This stub gives the same fixed text for every server, while the real Server.Version
            // reports the version of the server it is connected to.
            get { return "9.00 stand-in"; }
        }

        /// <summary>
        /// Connects to the named server and reads its databases.
        /// </summary>
        public void Connect(string ConnectionString)
        {
            folder = StandInStore.ServerFolder("olap", ConnectionString);
            Load();
        }

        public void Disconnect()
        {
            folder = null;
        }

        /// <summary>
        /// Runs an XMLA script: Create, Alter or Delete of a database, alone or inside a Batch.
        /// Each command gives one result; a command that fails gives an error and changes nothing.
        /// </summary>
        public XmlaResultCollection Execute(string Command)
        {
            XmlaResultCollection results = new XmlaResultCollection();
            XElement root;
            try
            {
                root = XElement.Parse(Command);
            }
            catch (XmlException ex)
            {
                results.Add(new XmlaResult(new XmlaError("The script is not valid XML: " + ex.Message)));
                return results;
            }

            // Each command of a Batch is applied on its own here, so one that fails leaves the
            // earlier ones stored; a real XMLA Batch is transactional by default and rolls all its
            // commands back when one fails.
            IEnumerable<XElement> commands = root.Name == Engine + "Batch" ? root.Elements() : new[] { root };
            foreach (XElement command in commands)
            {
                string error = RunCommand(command);
                results.Add(error == null ? new XmlaResult() : new XmlaResult(new XmlaError(error)));
                Load();
            }

            return results;
        }

        private string RunCommand(XElement Command)
        {
            string id = (string)Command.Element(Engine + "Object")?.Element(Engine + "DatabaseID");
            XElement definition = Command.Element(Engine + "ObjectDefinition")?.Element(Engine + "Database");
            Database database = definition == null ? null : ReadDatabase(definition, Engine);

            switch (Command.Name.Namespace == Engine ? Command.Name.LocalName : null)
            {
                case "Create":
                    if (database == null) return "Create needs an ObjectDefinition with a Database that has an ID or a Name.";
                    if (File.Exists(FileOf(database.ID)) || Databases.ContainsName(database.Name))
                    {
                        return string.Format("The database '{0}' already exists.", database.Name);
                    }
                    Save(database);
                    return null;
                case "Alter":
                    if (id == null || database == null) return "Alter needs an Object with a DatabaseID and an ObjectDefinition with a Database.";
                    if (!File.Exists(FileOf(id))) return string.Format("The database with the ID '{0}' does not exist.", id);
                    database.ID = id;
                    Save(database);
                    return null;
                case "Delete":
                    if (id == null) return "Delete needs an Object with a DatabaseID.";
                    if (!File.Exists(FileOf(id))) return string.Format("The database with the ID '{0}' does not exist.", id);
                    File.Delete(FileOf(id));
                    return null;
                // Only Create, Alter and Delete of a database run in this stub, and any other
                // command, Process included, gives an error result; the real Server.Execute sends
                // the whole script to the server.
                default:
                    return string.Format("The command '{0}' is not supported.", Command.Name);
            }
        }

        private void Load()
        {
            Databases = new DatabaseCollection(this);
            foreach (string file in Directory.GetFiles(Folder(), "*.xml").OrderBy(f => f, StringComparer.Ordinal))
            {
                Databases.Add(ReadDatabase(XElement.Load(file), XNamespace.None));
            }
        }

        /// <summary>
        /// Reads a database from its stored file or from an XMLA definition. The ID defaults to the
        /// name and the name to the ID; with neither, there is no database.
        /// </summary>
        private static Database ReadDatabase(XElement Element, XNamespace Ns)
        {
            Database database = new Database();
            database.ID = (string)Element.Element(Ns + "ID") ?? (string)Element.Element(Ns + "Name");
            database.Name = (string)Element.Element(Ns + "Name") ?? database.ID;
            foreach (XElement dim in Element.Elements(Ns + "Dimensions").Elements(Ns + "Dimension"))
            {
                database.Dimensions.Add(new Dimension { ID = (string)dim.Element(Ns + "ID"), Name = (string)dim.Element(Ns + "Name") });
            }
            foreach (XElement cube in Element.Elements(Ns + "Cubes").Elements(Ns + "Cube"))
            {
                database.Cubes.Add(new Cube { ID = (string)cube.Element(Ns + "ID"), Name = (string)cube.Element(Ns + "Name") });
            }
            return database.ID == null ? null : database;
        }

        internal void Save(Database Database)
        {
            new XElement("Database",
                new XElement("ID", Database.ID), new XElement("Name", Database.Name),
                new XElement("Dimensions", Database.Dimensions.Select(d => new XElement("Dimension", new XElement("ID", d.ID), new XElement("Name", d.Name)))),
                new XElement("Cubes", Database.Cubes.Select(c => new XElement("Cube", new XElement("ID", c.ID), new XElement("Name", c.Name)))))
                .Save(FileOf(Database.ID));
        }

        internal void Drop(Database Database)
        {
            File.Delete(FileOf(Database.ID));
            Databases.Remove(Database);
        }

        private string FileOf(string DatabaseId)
        {
            return Path.Combine(Folder(), Uri.EscapeDataString(DatabaseId) + ".xml");
        }

        private string Folder()
        {
            if (folder == null) throw new InvalidOperationException("The server is not connected.");
            return folder;
        }
    }

    public class DatabaseCollection : IEnumerable<Database>
    {
        private readonly List<Database> items = new List<Database>();
        private readonly Server parent;

        internal DatabaseCollection(Server Parent)
        {
            parent = Parent;
        }

        public Database this[string Name]
        {
            get { return items.Find(d => d.Name == Name) ?? throw new KeyNotFoundException(string.Format("The database '{0}' was not found.", Name)); }
        }

        public bool ContainsName(string Name)
        {
            return items.Exists(d => d.Name == Name);
        }

        /// <summary>
        /// Adds the database to this collection only; Update stores it on the server.
        /// </summary>
        public void Add(Database Item)
        {
            if (items.Exists(d => d.ID == Item.ID))
            {
                throw new InvalidOperationException(string.Format("A database with the ID '{0}' already exists.", Item.ID));
            }
            Item.Parent = parent;
            items.Add(Item);
        }

        internal void Remove(Database Item)
        {
            items.Remove(Item);
        }

        public IEnumerator<Database> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Database
    {
        internal Server Parent;

        public string ID { get; set; }
        public string Name { get; set; }
        public List<Dimension> Dimensions { get; } = new List<Dimension>();
        public List<Cube> Cubes { get; } = new List<Cube>();

        /// <summary>
        /// A full copy, dimensions and cubes included, that belongs to no server.
        /// </summary>
        public Database Clone()
        {
            Database copy = new Database { ID = ID, Name = Name };
            copy.Dimensions.AddRange(Dimensions.Select(d => new Dimension { ID = d.ID, Name = d.Name }));
            copy.Cubes.AddRange(Cubes.Select(c => new Cube { ID = c.ID, Name = c.Name }));
            return copy;
        }

        public void Update(UpdateOptions Options)
        {
            Parent.Save(this);
        }

        public void Drop()
        {
            Parent.Drop(this);
        }
    }

    public class Dimension
    {
        public string ID { get; set; }
        public string Name { get; set; }
    }

    public class Cube
    {
        public string ID { get; set; }
        public string Name { get; set; }
    }

    public class XmlaResultCollection : List<XmlaResult>
    {
    }

    public class XmlaResult
    {
        public List<XmlaMessage> Messages { get; } = new List<XmlaMessage>();

        internal XmlaResult(params XmlaMessage[] Messages)
        {
            this.Messages.AddRange(Messages);
        }
    }

    public class XmlaMessage
    {
        public string Description { get; }

        internal XmlaMessage(string Description)
        {
            this.Description = Description;
        }
    }

    public class XmlaError : XmlaMessage
    {
        internal XmlaError(string Description) : base(Description)
        {
        }
    }
}
