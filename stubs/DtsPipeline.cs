// Stand-in for the Integration Services data flow library (Microsoft.SqlServer.Dts.Pipeline.Wrapper),
// which no registry here serves. It holds only the members that DataOlap2005 calls. With no
// database to ask, an OLE DB source's output columns are the select list of its SqlCommand, and an
// OLE DB destination's external columns are the columns that reach its input. A design-time call
// that fails reports its error through the pipe's Events, then throws.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.SqlServer.Dts.Runtime;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace Microsoft.SqlServer.Dts.Pipeline.Wrapper
{
    public enum DTSUsageType
    {
        UT_READONLY
    }

    public class IDTSComponentEvents90
    {
        internal readonly IDTSComponentEvents Events;

        internal IDTSComponentEvents90(IDTSComponentEvents Events)
        {
            this.Events = Events;
        }
    }

    /// <summary>
    /// The data flow that a "STOCK:PipelineTask" host holds.
    /// </summary>
    public class MainPipe
    {
        private int lastId;

        public MainPipe()
        {
            ComponentMetaDataCollection = new IDTSComponentMetaDataCollection90(this);
        }

        public IDTSComponentEvents90 Events { get; set; }
        public IDTSComponentMetaDataCollection90 ComponentMetaDataCollection { get; }
        public IDTSPathCollection90 PathCollection { get; } = new IDTSPathCollection90();

        internal int NewId()
        {
            return ++lastId;
        }

        internal XElement ToXml()
        {
            return new XElement("Pipeline",
                ComponentMetaDataCollection.Select(c => c.ToXml()),
                PathCollection.Select(p => new XElement("Path",
                    new XAttribute("From", p.StartPoint.Component.Name), new XAttribute("To", p.EndPoint.Component.Name))));
        }
    }

    public class IDTSComponentMetaDataCollection90 : List<IDTSComponentMetaData90>
    {
        private readonly MainPipe pipe;

        internal IDTSComponentMetaDataCollection90(MainPipe Pipe)
        {
            pipe = Pipe;
        }

        public IDTSComponentMetaData90 New()
        {
            IDTSComponentMetaData90 component = new IDTSComponentMetaData90 { Pipe = pipe, ID = pipe.NewId() };
            Add(component);
            return component;
        }
    }

    public class IDTSPathCollection90 : List<IDTSPath90>
    {
        public IDTSPath90 New()
        {
            IDTSPath90 path = new IDTSPath90();
            Add(path);
            return path;
        }
    }

    public class IDTSPath90
    {
        internal IDTSOutput90 StartPoint;
        internal IDTSInput90 EndPoint;

        public void AttachPathAndPropagateNotifications(IDTSOutput90 Output, IDTSInput90 Input)
        {
            StartPoint = Output;
            EndPoint = Input;
            // Only the two ends are linked here; the real method also notifies the upstream and
            // downstream components that the path was attached.
            Input.Upstream = Output;
        }
    }

    public class IDTSComponentMetaData90
    {
        internal MainPipe Pipe;
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public int ID { get; internal set; }
        public string Name { get; set; }
        public string ComponentClassID { get; set; }
        public bool ValidateExternalMetadata { get; set; }
        public List<IDTSInput90> InputCollection { get; } = new List<IDTSInput90>();
        public List<IDTSOutput90> OutputCollection { get; } = new List<IDTSOutput90>();
        public List<IDTSRuntimeConnection90> RuntimeConnectionCollection { get; } = new List<IDTSRuntimeConnection90>();

        public CManagedComponentWrapper Instantiate()
        {
            return new CManagedComponentWrapper(this);
        }

        internal XElement ToXml()
        {
            return new XElement("Component",
                new XAttribute("ID", ID), new XAttribute("Name", Name ?? ""), new XAttribute("ClassID", ComponentClassID ?? ""),
                new XAttribute("Connection", RuntimeConnectionCollection.FirstOrDefault()?.ConnectionManager?.Name ?? ""),
                Properties.Select(p => new XElement("Property", new XAttribute("Name", p.Key), p.Value)),
                InputCollection.Select(i => new XElement("Input", new XAttribute("ID", i.ID),
                    i.ExternalMetadataColumnCollection.Select(e => new XElement("ExternalColumn", new XAttribute("ID", e.ID), new XAttribute("Name", e.Name))),
                    i.InputColumnCollection.Select(c => new XElement("InputColumn",
                        new XAttribute("ID", c.ID), new XAttribute("Name", c.Name), new XAttribute("LineageID", c.LineageID),
                        new XAttribute("UsageType", c.UsageType), new XAttribute("ExternalColumnID", c.ExternalMetadataColumnID))))),
                OutputCollection.Select(o => new XElement("Output", new XAttribute("ID", o.ID),
                    o.OutputColumnCollection.Select(c => new XElement("OutputColumn",
                        new XAttribute("ID", c.ID), new XAttribute("Name", c.Name), new XAttribute("DataType", c.DataType),
                        c.Properties.Select(p => new XElement("Property", new XAttribute("Name", p.Key), p.Value)))))));
        }
    }

    public class IDTSRuntimeConnection90
    {
        public IDTSConnectionManager90 ConnectionManager { get; set; }
        public string ConnectionManagerID { get; set; }
    }

    public class IDTSInput90
    {
        internal IDTSComponentMetaData90 Component;
        internal IDTSOutput90 Upstream;

        public int ID { get; internal set; }
        public bool HasSideEffects { get; set; }
        public IDTSExternalMetadataColumnCollection90 ExternalMetadataColumnCollection { get; } = new IDTSExternalMetadataColumnCollection90();
        public List<IDTSInputColumn90> InputColumnCollection { get; } = new List<IDTSInputColumn90>();

        /// <summary>
        /// The columns that reach this input from the output that its path starts at.
        /// </summary>
        public IDTSVirtualInput90 GetVirtualInput()
        {
            IDTSVirtualInput90 virtualInput = new IDTSVirtualInput90();
            if (Upstream != null)
            {
                virtualInput.VirtualInputColumnCollection.AddRange(Upstream.ColumnsLeaving().Select(c =>
                    new IDTSVirtualInputColumn90 { LineageID = c.LineageID, Name = c.Name }));
            }
            return virtualInput;
        }
    }

    public class IDTSOutput90
    {
        internal IDTSComponentMetaData90 Component;

        public int ID { get; internal set; }
        public List<IDTSOutputColumn90> OutputColumnCollection { get; } = new List<IDTSOutputColumn90>();

        /// <summary>
        /// The output's own columns, then those that reach its component's input, passed on.
        /// </summary>
        internal List<IDTSOutputColumn90> ColumnsLeaving()
        {
            List<IDTSOutputColumn90> columns = new List<IDTSOutputColumn90>(OutputColumnCollection);
            IDTSOutput90 upstream = Component.InputCollection.FirstOrDefault()?.Upstream;
            if (upstream != null)
            {
                columns.AddRange(upstream.ColumnsLeaving());
            }
            return columns;
        }
    }

    public class IDTSOutputColumn90
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public int ID { get; internal set; }
        public int LineageID { get { return ID; } }
        public string Name { get; internal set; }
        public DataType DataType { get; internal set; }
    }

    public class IDTSInputColumn90
    {
        public int ID { get; internal set; }
        public string Name { get; internal set; }
        public int LineageID { get; internal set; }
        public DTSUsageType UsageType { get; internal set; }
        public int ExternalMetadataColumnID { get; internal set; }
    }

    public class IDTSExternalMetadataColumn90
    {
        public int ID { get; internal set; }
        public string Name { get; internal set; }
    }

    public class IDTSExternalMetadataColumnCollection90 : List<IDTSExternalMetadataColumn90>
    {
        public bool IsUsed { get; set; } = true;

        public IDTSExternalMetadataColumn90 this[string Name]
        {
            get { return Find(c => c.Name == Name) ?? throw new KeyNotFoundException(string.Format("There is no external column '{0}'.", Name)); }
        }
    }

    public class IDTSVirtualInput90
    {
        public IDTSVirtualInputColumnCollection90 VirtualInputColumnCollection { get; } = new IDTSVirtualInputColumnCollection90();
    }

    public class IDTSVirtualInputColumnCollection90 : List<IDTSVirtualInputColumn90>
    {
    }

    public class IDTSVirtualInputColumn90
    {
        public int LineageID { get; internal set; }
        public string Name { get; internal set; }
    }

    public interface IDTSDesigntimeComponent90
    {
        void ProvideComponentProperties();
        void SetComponentProperty(string PropertyName, object PropertyValue);
        void AcquireConnections(object Transaction);
        void ReinitializeMetaData();
        void ReleaseConnections();
    }

    /// <summary>
    /// The design-time instance of a component: OLE DB source ("DTSAdapter.OleDbSource"), derived
    /// column ("DTSTransform.DerivedColumn") or OLE DB destination ("DTSAdapter.OleDbDestination").
    /// </summary>
    public class CManagedComponentWrapper : IDTSDesigntimeComponent90
    {
        private readonly IDTSComponentMetaData90 component;
        private bool connected;

        internal CManagedComponentWrapper(IDTSComponentMetaData90 Component)
        {
            component = Component;
        }

        /// <summary>
        /// Gives the component one input, one output and one runtime connection.
        /// </summary>
        public void ProvideComponentProperties()
        {
            component.InputCollection.Clear();
            component.OutputCollection.Clear();
            component.RuntimeConnectionCollection.Clear();
            // Every component gets the same single input and output here, a source included; the
            // real OLE DB source has no input, and the real components also add an error output
            // and their custom properties with defaults.
            component.InputCollection.Add(new IDTSInput90 { Component = component, ID = component.Pipe.NewId() });
            component.OutputCollection.Add(new IDTSOutput90 { Component = component, ID = component.Pipe.NewId() });
            component.RuntimeConnectionCollection.Add(new IDTSRuntimeConnection90());
        }

        public void SetComponentProperty(string PropertyName, object PropertyValue)
        {
            component.Properties[PropertyName] = PropertyValue;
        }

        public void AcquireConnections(object Transaction)
        {
            if (component.RuntimeConnectionCollection.FirstOrDefault()?.ConnectionManager == null)
            {
                throw Fail("The runtime connection has no connection manager.");
            }
            // Only the presence of a connection manager is checked here; the real call opens a
            // connection to the database and fails when it can't.
            connected = true;
        }

        public void ReleaseConnections()
        {
            connected = false;
        }

        /// <summary>
        /// A source's output columns become the select list of its SqlCommand; a destination's
        /// external columns become the columns that reach its input.
        /// </summary>
        public void ReinitializeMetaData()
        {
            if (!connected)
            {
                throw Fail("The connections have not been acquired.");
            }

            if (component.ComponentClassID == "DTSAdapter.OleDbSource")
            {
                component.Properties.TryGetValue("SqlCommand", out object command);
                List<string> names = SelectList(command as string ?? "");
                if (names.Count == 0)
                {
                    throw Fail("The SqlCommand has no select list.");
                }
                IDTSOutput90 output = component.OutputCollection[0];
                output.OutputColumnCollection.Clear();
                // Output columns get names only, with no data type, length or code page; the real
                // OLE DB source takes the columns and their types from the database.
                output.OutputColumnCollection.AddRange(names.Select(n => new IDTSOutputColumn90 { ID = component.Pipe.NewId(), Name = n }));
            }
            else if (component.ComponentClassID == "DTSAdapter.OleDbDestination")
            {
                IDTSInput90 input = component.InputCollection[0];
                if (input.Upstream == null)
                {
                    throw Fail("The input is not attached to a path.");
                }
                input.ExternalMetadataColumnCollection.Clear();
                // Any upstream column name gets an external column here; the real OLE DB
                // destination reads its external columns from the target table in the database, so
                // a name that table lacks has no external column to map to.
                input.ExternalMetadataColumnCollection.AddRange(input.Upstream.ColumnsLeaving().Select(c =>
                    new IDTSExternalMetadataColumn90 { ID = component.Pipe.NewId(), Name = c.Name }));
            }
        }

        public IDTSOutputColumn90 InsertOutputColumnAt(int OutputID, int OutputColumnIndex, string Name, string Description)
        {
            IDTSOutputColumn90 column = new IDTSOutputColumn90 { ID = component.Pipe.NewId(), Name = Name };
            Output(OutputID).OutputColumnCollection.Insert(OutputColumnIndex, column);
            return column;
        }

        public void SetOutputColumnDataTypeProperties(int OutputID, int OutputColumnID, DataType DataType, int Length, int Precision, int Scale, int CodePage)
        {
            // Length, Precision, Scale and CodePage are ignored in this stub; the real method
            // stores them on the column along with its data type.
            OutputColumn(OutputID, OutputColumnID).DataType = DataType;
        }

        public void SetOutputColumnProperty(int OutputID, int OutputColumnID, string PropertyName, object PropertyValue)
        {
            OutputColumn(OutputID, OutputColumnID).Properties[PropertyName] = PropertyValue;
        }

        /// <summary>
        /// Selects the virtual input column with LineageID and returns the input column made for it.
        /// </summary>
        public IDTSInputColumn90 SetUsageType(int InputID, IDTSVirtualInput90 VirtualInput, int LineageID, DTSUsageType UsageType)
        {
            IDTSVirtualInputColumn90 virtualColumn = VirtualInput.VirtualInputColumnCollection.Find(c => c.LineageID == LineageID)
                ?? throw Fail(string.Format("There is no virtual input column with lineage ID {0}.", LineageID));
            IDTSInputColumn90 column = new IDTSInputColumn90 { ID = component.Pipe.NewId(), Name = virtualColumn.Name, LineageID = LineageID, UsageType = UsageType };
            Input(InputID).InputColumnCollection.Add(column);
            return column;
        }

        public void MapInputColumn(int InputID, int InputColumnID, int ExternalMetadataColumnID)
        {
            IDTSInput90 input = Input(InputID);
            IDTSInputColumn90 column = input.InputColumnCollection.Find(c => c.ID == InputColumnID)
                ?? throw Fail(string.Format("There is no input column with ID {0}.", InputColumnID));
            if (!input.ExternalMetadataColumnCollection.Exists(e => e.ID == ExternalMetadataColumnID))
            {
                throw Fail(string.Format("There is no external column with ID {0}.", ExternalMetadataColumnID));
            }
            column.ExternalMetadataColumnID = ExternalMetadataColumnID;
        }

        /// <summary>
        /// Fails when an input column is not mapped to an external column of its input.
        /// </summary>
        public void Validate()
        {
            // The stub checks only that input columns are mapped and throws on the first unmapped
            // one; the real Validate returns a DTSValidationStatus instead of throwing.
            foreach (IDTSInput90 input in component.InputCollection.Where(i => i.ExternalMetadataColumnCollection.IsUsed))
            {
                IDTSInputColumn90 unmapped = input.InputColumnCollection.Find(c => c.ExternalMetadataColumnID == 0);
                if (unmapped != null)
                {
                    throw Fail(string.Format("The input column '{0}' is not mapped to an external column.", unmapped.Name));
                }
            }
        }

        private IDTSInput90 Input(int InputID)
        {
            return component.InputCollection.Find(i => i.ID == InputID) ?? throw Fail(string.Format("There is no input with ID {0}.", InputID));
        }

        private IDTSOutput90 Output(int OutputID)
        {
            return component.OutputCollection.Find(o => o.ID == OutputID) ?? throw Fail(string.Format("There is no output with ID {0}.", OutputID));
        }

        private IDTSOutputColumn90 OutputColumn(int OutputID, int OutputColumnID)
        {
            return Output(OutputID).OutputColumnCollection.Find(c => c.ID == OutputColumnID)
                ?? throw Fail(string.Format("There is no output column with ID {0}.", OutputColumnID));
        }

        /// <summary>
        /// Reports Message as the component's error and returns the exception to throw.
        /// </summary>
        private Exception Fail(string Message)
        {
            component.Pipe.Events?.Events.FireError(0, component.Name, Message, "", 0);
            return new InvalidOperationException(string.Format("The component '{0}' failed; its error was reported to the component events.", component.Name));
        }

        /// <summary>
        /// The names of the columns between the first SELECT and the FROM at the same depth: of
        /// each item, its last name, which is the alias where there is one.
        /// </summary>
        private static List<string> SelectList(string Command)
        {
            List<string> names = new List<string>();
            string last = null;
            int depth = 0;
            bool inList = false;
            foreach (Match token in Regex.Matches(Command, @"\[(?:[^\]]|\]\])*\]|\w+|\S"))
            {
                string text = token.Value;
                if (!inList)
                {
                    inList = text.Equals("SELECT", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (depth == 0 && (text == "," || text.Equals("FROM", StringComparison.OrdinalIgnoreCase)))
                {
                    if (last != null) names.Add(last);
                    last = null;
                    if (text != ",") break;
                    continue;
                }
                depth += text == "(" ? 1 : text == ")" ? -1 : 0;
                last = text.StartsWith("[") ? text.Substring(1, text.Length - 2).Replace("]]", "]") : char.IsLetterOrDigit(text[0]) || text[0] == '_' ? text : last;
            }
            return names;
        }
    }
}
