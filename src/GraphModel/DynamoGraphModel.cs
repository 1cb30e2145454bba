using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CoreNodeModels;
using CoreNodeModels.Logic;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.ZeroTouch;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;

namespace GenerativeDesign.Dynamo.GraphModel.DynamoGraphModel
{
    /// <summary>
    /// A node of the graph model.
    /// </summary>
    public class DynamoGraphNode
    {
        public DynamoGraphNode(NodeModel value)
        {
            Value = value;
        }

        public NodeModel Value { get; }
    }

    /// <summary>
    /// Follows a workspace for the nodes that need the host application. A study runs the graph in Dynamo
    /// outside the host, so data from the host must be cached in a Remember node, and nothing downstream
    /// of a study input may need the host.
    /// </summary>
    public class DynamoGraphModel : IDisposable
    {
        private readonly WorkspaceModel workspace;

        public DynamoGraphModel(DynamoModel dynamoModel, WorkspaceModel workspace)
        {
            this.workspace = workspace;
        }

        /// <summary>
        /// Nodes that need the host, depend on no study input and feed a node that is neither a host node nor a Remember node.
        /// </summary>
        public ObservableCollection<DynamoGraphNode> CacheNodes { get; } = new ObservableCollection<DynamoGraphNode>();

        /// <summary>
        /// Nodes that need the host downstream of a study input, along a path through no Gate node.
        /// </summary>
        public ObservableCollection<DynamoGraphNode> ImpossibleNodes { get; } = new ObservableCollection<DynamoGraphNode>();

        public void ConstructGraph()
        {
            workspace.NodeAdded += OnNodeAdded;
            workspace.NodeRemoved += OnNodeRemoved;
            workspace.ConnectorAdded += OnConnectorChanged;
            workspace.ConnectorDeleted += OnConnectorChanged;
            foreach (var node in workspace.Nodes)
            {
                node.PropertyChanged += OnNodePropertyChanged;
            }
            Update();
        }

        public void Dispose()
        {
            workspace.NodeAdded -= OnNodeAdded;
            workspace.NodeRemoved -= OnNodeRemoved;
            workspace.ConnectorAdded -= OnConnectorChanged;
            workspace.ConnectorDeleted -= OnConnectorChanged;
            foreach (var node in workspace.Nodes)
            {
                node.PropertyChanged -= OnNodePropertyChanged;
            }
        }

        private void OnNodeAdded(NodeModel node)
        {
            node.PropertyChanged += OnNodePropertyChanged;
            Update();
        }

        private void OnNodeRemoved(NodeModel node)
        {
            node.PropertyChanged -= OnNodePropertyChanged;
            Update();
        }

        private void OnConnectorChanged(ConnectorModel connector) => Update();

        private void OnNodePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NodeModel.IsSetAsInput))
            {
                Update();
            }
        }

        private void Update()
        {
            var hostNodes = workspace.Nodes.Where(NeedsHost).ToList();

            // everything downstream of an input, stopping at Gate nodes
            var inputs = workspace.Nodes.Where(node => node.IsSetAsInput);
            var reachedFromInputs = Reach(inputs, Downstream, node => node is not Gate);

            var cacheNodes = hostNodes.Where(node =>
                !Reach([node], Upstream, _ => true).Any(upstream => upstream.IsSetAsInput) &&
                Downstream(node).Any(downstream => !NeedsHost(downstream) && !IsRememberNode(downstream)));

            Synchronize(CacheNodes, cacheNodes);
            Synchronize(ImpossibleNodes, hostNodes.Where(reachedFromInputs.Contains));
        }

        /// <summary>
        /// A selection node, or a function node of the host's library.
        /// </summary>
        private static bool NeedsHost(NodeModel node)
            => Utils.IsSubclassOfRawGeneric(typeof(SelectionBase<,>), node.GetType()) ||
               node is DSFunction function && (function.CreationName ?? "").StartsWith("Revit.", StringComparison.Ordinal);

        private static bool IsRememberNode(NodeModel node)
            => node is DSFunction function && (function.CreationName ?? "").StartsWith("DSCore.Data.Remember", StringComparison.Ordinal);

        private static IEnumerable<NodeModel> Downstream(NodeModel node)
            => node.OutPorts.SelectMany(port => port.Connectors).Select(connector => connector.End.Owner);

        private static IEnumerable<NodeModel> Upstream(NodeModel node)
            => node.InPorts.SelectMany(port => port.Connectors).Select(connector => connector.Start.Owner);

        /// <summary>
        /// The nodes reached from the given ones (not included) through nodes that can be passed.
        /// </summary>
        private static HashSet<NodeModel> Reach(IEnumerable<NodeModel> from, Func<NodeModel, IEnumerable<NodeModel>> next, Func<NodeModel, bool> canPass)
        {
            var reached = new HashSet<NodeModel>();
            var pending = new Stack<NodeModel>(from.SelectMany(next));
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                if (canPass(node) && reached.Add(node))
                {
                    foreach (var nextNode in next(node))
                    {
                        pending.Push(nextNode);
                    }
                }
            }
            return reached;
        }

        /// <summary>
        /// Adds and removes only the nodes whose membership changed.
        /// </summary>
        private static void Synchronize(ObservableCollection<DynamoGraphNode> collection, IEnumerable<NodeModel> nodes)
        {
            var wanted = nodes.ToHashSet();
            foreach (var item in collection.Where(item => !wanted.Contains(item.Value)).ToList())
            {
                collection.Remove(item);
            }
            foreach (var node in wanted.Where(node => collection.All(item => item.Value != node)))
            {
                collection.Add(new DynamoGraphNode(node));
            }
        }
    }
}
