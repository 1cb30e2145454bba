// Stand-in for Dynamo's workspaces and custom nodes (DynamoCore), written from what the
// Generative Design extension calls; not Dynamo's own code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Dynamo.Core;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Newtonsoft.Json.Linq;

namespace Dynamo
{
    public class CustomNodeInfo
    {
        public CustomNodeInfo(Guid functionId, string name, string path) { FunctionId = functionId; Name = name; Path = path; }
        public Guid FunctionId { get; }
        public string Name { get; }
        public string Path { get; }
    }

    public class CustomNodeDefinition
    {
        internal CustomNodeDefinition(Guid functionId, string displayName, WorkspaceModel workspace)
        { FunctionId = functionId; DisplayName = displayName; Workspace = workspace; }
        public Guid FunctionId { get; }
        public string DisplayName { get; }
        internal WorkspaceModel Workspace { get; }

        /// <summary>The custom nodes this definition uses.</summary>
        public IEnumerable<CustomNodeDefinition> Dependencies
            => Workspace == null ? Enumerable.Empty<CustomNodeDefinition>()
                : Workspace.Nodes.OfType<Function>().Select(f => f.Definition).Distinct();
    }
}

namespace Dynamo.Core
{
    public interface ICustomNodeManager { }

    /// <summary>Knows the custom node definitions (.dyf) found in the user's definitions folder.</summary>
    public class CustomNodeManager : ICustomNodeManager
    {
        private readonly Dictionary<Guid, CustomNodeInfo> infos = new Dictionary<Guid, CustomNodeInfo>();
        private readonly Dictionary<Guid, CustomNodeWorkspaceModel> workspaces = new Dictionary<Guid, CustomNodeWorkspaceModel>();
        private readonly HashSet<Guid> loading = new HashSet<Guid>();

        public IEnumerable<CustomNodeInfo> NodeInfos => infos.Values;

        public void AddUninitializedCustomNodesInPath(string path)
        {
            if (!Directory.Exists(path))
                return;
            foreach (var file in Directory.GetFiles(path, "*.dyf"))
                AddUninitializedCustomNode(file, false, out _);
        }

        public bool AddUninitializedCustomNode(string file, bool isTestMode, out CustomNodeInfo info)
        {
            info = null;
            try
            {
                var json = JObject.Parse(File.ReadAllText(file));
                info = new CustomNodeInfo(Guid.Parse((string)json["Uuid"]), (string)json["Name"], Path.GetFullPath(file));
            }
            catch (Exception e) when (e is IOException or FormatException or ArgumentException or Newtonsoft.Json.JsonException)
            {
                return false;
            }
            infos[info.FunctionId] = info;
            workspaces.Remove(info.FunctionId);
            return true;
        }

        public bool TryGetCustomNodeData(Guid identifier, string name, bool isTestMode, out CustomNodeDefinition definition, out CustomNodeInfo info)
        {
            definition = null;
            if (!infos.TryGetValue(identifier, out info))
                info = infos.Values.FirstOrDefault(i => i.Name == name);
            if (info != null && TryGetFunctionWorkspace(info.FunctionId, isTestMode, out var workspace))
                definition = workspace.Definition;
            return definition != null;
        }

        public bool TryGetFunctionWorkspace(Guid id, bool isTestMode, out CustomNodeWorkspaceModel ws)
        {
            if (workspaces.TryGetValue(id, out ws))
                return true;
            if (!infos.TryGetValue(id, out var info) || !loading.Add(id))
                return false;
            try
            {
                ws = (CustomNodeWorkspaceModel)DynFile.Open(info.Path, this);
                workspaces[id] = ws;
                return true;
            }
            catch (Exception e) when (e is IOException or Newtonsoft.Json.JsonException)
            {
                return false;
            }
            finally
            {
                loading.Remove(id);
            }
        }

        /// <summary>The definition a function node refers to, or an empty one when it cannot be found.</summary>
        internal CustomNodeDefinition ResolveDefinition(Guid id, string name)
            => TryGetFunctionWorkspace(id, false, out var ws) ? ws.Definition : new CustomNodeDefinition(id, name, null);
    }
}

namespace Dynamo.Graph.Nodes.CustomNodes
{
    /// <summary>An instance of a custom node.</summary>
    public class Function : NodeModel
    {
        public CustomNodeDefinition Definition { get; internal set; }
        protected internal override void WriteJson(JObject json) => json["FunctionSignature"] = Definition.FunctionId.ToString();
    }
}

namespace Dynamo.Graph.Workspaces
{
    public interface IWorkspaceModel
    {
        string Name { get; }
        string FileName { get; }
        Guid Guid { get; }
    }

    public class WorkspaceModel : IWorkspaceModel
    {
        private readonly List<NodeModel> nodes = new List<NodeModel>();
        private readonly List<ConnectorModel> connectors = new List<ConnectorModel>();

        public event Action<NodeModel> NodeAdded;
        public event Action<NodeModel> NodeRemoved;
        public event Action<ConnectorModel> ConnectorAdded;
        public event Action<ConnectorModel> ConnectorDeleted;

        public string Name { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public Guid Guid { get; internal set; } = Guid.NewGuid();
        public bool HasUnsavedChanges { get; set; }
        public IEnumerable<NodeModel> Nodes => nodes;
        public IEnumerable<ConnectorModel> Connectors => connectors;

        /// <summary>Extension data as read from the file, by extension id.</summary>
        internal Dictionary<string, Dictionary<string, string>> ExtensionData { get; } = new Dictionary<string, Dictionary<string, string>>();
        internal string LinterId { get; set; }

        public void AddAndRegisterNode(NodeModel node)
        {
            nodes.Add(node);
            node.MarkNodeAsModified();
            HasUnsavedChanges = true;
            NodeAdded?.Invoke(node);
        }

        public void RemoveAndDisposeNode(NodeModel node)
        {
            foreach (var c in connectors.Where(c => c.Start.Owner == node || c.End.Owner == node).ToList())
                Disconnect(c);
            nodes.Remove(node);
            HasUnsavedChanges = true;
            NodeRemoved?.Invoke(node);
        }

        /// <summary>Connects an output port of one node to an input port of another.</summary>
        public ConnectorModel Connect(NodeModel start, int startIndex, NodeModel end, int endIndex)
        {
            var connector = new ConnectorModel(start.OutPorts[startIndex], end.InPorts[endIndex], Guid.NewGuid());
            AddConnector(connector);
            end.MarkNodeAsModified();
            HasUnsavedChanges = true;
            return connector;
        }

        public void Disconnect(ConnectorModel connector)
        {
            connector.Start.Connectors.Remove(connector);
            connector.End.Connectors.Remove(connector);
            connectors.Remove(connector);
            connector.End.Owner.MarkNodeAsModified();
            HasUnsavedChanges = true;
            ConnectorDeleted?.Invoke(connector);
        }

        internal void AddLoadedNode(NodeModel node) => nodes.Add(node);

        internal void AddConnector(ConnectorModel connector)
        {
            connector.Start.Connectors.Add(connector);
            connector.End.Connectors.Add(connector);
            connectors.Add(connector);
            ConnectorAdded?.Invoke(connector);
        }
    }

    public class HomeWorkspaceModel : WorkspaceModel
    {
        public RunSettings RunSettings { get; } = new RunSettings();
        public string Thumbnail { get; set; }
        public event EventHandler<EvaluationCompletedEventArgs> EvaluationCompleted;
        internal DynamoScheduler Scheduler { get; set; }

        /// <summary>Gives input nodes their value and each Watch its input's value, then raises EvaluationCompleted.</summary>
        public void Run()
        {
            Scheduler?.Begin();
            try
            {
                foreach (var node in Nodes.Where(n => n.IsInputNode))
                    node.Evaluate();
                foreach (var node in Nodes.Where(n => !n.IsInputNode))
                    node.Evaluate();
                foreach (var node in Nodes)
                    node.ClearModified();
            }
            finally
            {
                Scheduler?.End();
            }
            // Success is always reported here, whereas Dynamo passes whether the evaluation
            // actually succeeded.
            EvaluationCompleted?.Invoke(this, new EvaluationCompletedEventArgs(true));
        }
    }

    public class CustomNodeWorkspaceModel : WorkspaceModel
    {
        public Guid CustomNodeId { get; internal set; }
        public CustomNodeDefinition Definition { get; internal set; }
    }
}

namespace Dynamo.Models
{
    public enum RunType { Manual, Automatic, Periodic }

    public class RunSettings : INotifyPropertyChanged
    {
        private RunType runType = RunType.Automatic;
        public event PropertyChangedEventHandler PropertyChanged;

        public RunType RunType
        {
            get => runType;
            set
            {
                runType = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RunType)));
            }
        }
    }

    public class EvaluationCompletedEventArgs : EventArgs
    {
        public EvaluationCompletedEventArgs(bool evaluationSucceeded) => EvaluationSucceeded = evaluationSucceeded;
        public bool EvaluationSucceeded { get; }
    }
}
