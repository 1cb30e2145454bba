// Stand-in for Dynamo's node model (DynamoCore): nodes, ports, connectors and node states,
// written from what the Generative Design extension calls; not Dynamo's own code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Dynamo.Graph.Connectors;
using Newtonsoft.Json.Linq;

namespace Dynamo.Graph
{
    public enum SaveContext { File }
}

namespace Dynamo.Graph.Nodes
{
    public enum ElementState { Dead, Active, Warning, Error }

    public enum NodeOutputTypes { unknownOutput, integerOutput, floatOutput, booleanOutput, stringOutput }

    public enum PortType { Input, Output }

    public class OutputData
    {
        public NodeOutputTypes Type { get; set; }
    }

    /// <summary>A message shown in a node's info bubble.</summary>
    public class Info
    {
        public Info(string message, ElementState state) { Message = message; State = state; }
        public string Message { get; }
        public ElementState State { get; }
    }

    public class PortModel
    {
        public PortModel(NodeModel owner, PortType portType, int index, Guid guid)
        { Owner = owner; PortType = portType; Index = index; GUID = guid; }
        public Guid GUID { get; }
        public NodeModel Owner { get; }
        public PortType PortType { get; }
        public int Index { get; }
        public List<ConnectorModel> Connectors { get; } = new List<ConnectorModel>();
    }

    public class NodeModel : INotifyPropertyChanged
    {
        private string name;
        private bool isSetAsInput, isSetAsOutput, isModified;
        private ElementState state = ElementState.Active;
        private object cachedValue;

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<NodeModel> Modified;

        public Guid GUID { get; internal set; } = Guid.NewGuid();
        public string Name { get => name ?? GetType().Name; set => Set(ref name, value, nameof(Name)); }
        public bool IsSetAsInput { get => isSetAsInput; set => Set(ref isSetAsInput, value, nameof(IsSetAsInput)); }
        public bool IsSetAsOutput { get => isSetAsOutput; set => Set(ref isSetAsOutput, value, nameof(IsSetAsOutput)); }
        public ElementState State { get => state; set => Set(ref state, value, nameof(State)); }
        public object CachedValue { get => cachedValue; set => Set(ref cachedValue, value, nameof(CachedValue)); }
        public bool IsModified { get => isModified; private set => Set(ref isModified, value, nameof(IsModified)); }
        public virtual bool IsInputNode => false;
        public virtual string CreationName => GetType().FullName;
        public List<PortModel> InPorts { get; } = new List<PortModel>();
        public List<PortModel> OutPorts { get; } = new List<PortModel>();
        public ObservableCollection<Info> Infos { get; } = new ObservableCollection<Info>();

        /// <summary>The type of the value the node gave on the last run.</summary>
        public OutputData OutputData => new OutputData
        {
            Type = CachedValue switch
            {
                int or long => NodeOutputTypes.integerOutput,
                double or float => NodeOutputTypes.floatOutput,
                bool => NodeOutputTypes.booleanOutput,
                string => NodeOutputTypes.stringOutput,
                _ => NodeOutputTypes.unknownOutput
            }
        };

        public void MarkNodeAsModified()
        {
            IsModified = true;
            Modified?.Invoke(this);
        }

        internal void ClearModified() => IsModified = false;

        public virtual XmlElement Serialize(XmlDocument document, SaveContext context)
        {
            // Only the type name, guid and nickname are written. Dynamo's XML node element also
            // carries the node's position and other attributes.
            var element = document.CreateElement(GetType().Name);
            element.SetAttribute("guid", GUID.ToString());
            element.SetAttribute("nickname", Name);
            return element;
        }

        /// <summary>Sets a value from an UpdateModelValueCommand; false when the node has no such value.</summary>
        protected internal virtual bool UpdateValueCore(string name, string value) => false;

        /// <summary>What a run gives this node.</summary>
        protected internal virtual void Evaluate() { }

        protected internal virtual void ReadJson(JObject json) { }

        protected internal virtual void WriteJson(JObject json) { }

        protected void RaisePropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected void Set<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            RaisePropertyChanged(propertyName);
        }

        /// <summary>The node feeding the given input port, if any.</summary>
        protected NodeModel InputNode(int index)
            => InPorts.ElementAtOrDefault(index)?.Connectors.FirstOrDefault()?.Start.Owner;
    }

    /// <summary>A node whose type this host does not know; it keeps its original JSON.</summary>
    public class DummyNode : NodeModel
    {
        public JObject OriginalNodeContent { get; internal set; }
    }
}

namespace Dynamo.Graph.Nodes.ZeroTouch
{
    /// <summary>A function node of a library, identified by its creation name.</summary>
    public class DSFunction : Dynamo.Graph.Nodes.NodeModel
    {
        public string FunctionSignature { get; set; }
        public override string CreationName => FunctionSignature;
        protected internal override void ReadJson(JObject json) => FunctionSignature = (string)json["FunctionSignature"];
        protected internal override void WriteJson(JObject json) => json["FunctionSignature"] = FunctionSignature;
    }
}

namespace Dynamo.Graph.Connectors
{
    using Dynamo.Graph.Nodes;

    public class ConnectorModel
    {
        /// <summary>
        /// Unlike Dynamo, which connects both ports when a connector is built, this stub adds the
        /// connector to neither port's Connectors list. InputNode finds a feeding node only after
        /// the connector is added to the input port's list.
        /// </summary>
        public ConnectorModel(PortModel start, PortModel end, Guid guid)
        {
            Start = start; End = end; GUID = guid;
        }
        public Guid GUID { get; }
        public PortModel Start { get; }
        public PortModel End { get; }
    }
}
