/*
 * Mirrors the graph model's CacheNodes and ImpossibleNodes collections as error Info bubbles on
 * the nodes themselves. The constructor shows the current members and then follows
 * CollectionChanged events, which add or remove bubbles. Each bubble is kept in shownMessages
 * under its node and message, so the exact instance can be removed later. Bubbles are added only
 * while the static recorded workspace view model belongs to this workspace, but removals happen
 * regardless. All changes to Infos run through the dispatcher, and Dispose removes every bubble
 * still recorded.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.ViewModels;
using GenerativeDesign.Dynamo.GraphModel.DynamoGraphModel;
using GenerativeDesign.Dynamo.ViewExtension.Properties;

namespace GenerativeDesign.Dynamo.Visualization.ViewModels
{
    /// <summary>
    /// Shows the cache and impossible nodes of a graph model in the node info bubbles of the workspace,
    /// with the message of the matching linter rule.
    /// </summary>
    public class BaseVisualizationViewModel : IDisposable
    {
        /// <summary>
        /// The workspace view model whose nodes are shown.
        /// </summary>
        private static WorkspaceViewModel shownWorkspaceViewModel;

        private readonly IWorkspaceModel workspace;
        private readonly DynamoGraphModel graphModel;
        private readonly DynamoThreadDispatcher dispatcher;
        /// <summary>
        /// The key pairs a node with a message, so a node in both collections carries two separate
        /// Infos that are removed independently. The stored value is the exact instance that is
        /// later taken out of node.Infos.
        /// </summary>
        private readonly Dictionary<(NodeModel Node, string Message), Info> shownMessages = new Dictionary<(NodeModel, string), Info>();

        public BaseVisualizationViewModel(IWorkspaceModel workspace, WorkspaceViewModel workspaceViewModel, DynamoViewModel dynamoViewModel,
            Window dynamoWindow, DynamoGraphModel graphModel, DynamoThreadDispatcher dispatcher)
        {
            this.workspace = workspace;
            this.graphModel = graphModel;
            this.dispatcher = dispatcher;
            // This overwrites a static field shared by every instance. Whichever instance was
            // built last, or whatever the last explicit call passed, decides which workspace may
            // show bubbles.
            InitializeWorkspaceElement(workspaceViewModel);

            graphModel.CacheNodes.CollectionChanged += OnCacheNodesChanged;
            graphModel.ImpossibleNodes.CollectionChanged += OnImpossibleNodesChanged;
            // Show skips pairs already recorded, so a node raised by an event and also present in
            // this initial pass gets only one bubble.
            Show(graphModel.CacheNodes.ToList(), Resources.ErrorState_NeedsCacheing_Content);
            Show(graphModel.ImpossibleNodes.ToList(), Resources.ErrorState_ImpossibleNodes_Content);
        }

        /// <summary>
        /// Records the workspace view model whose nodes are shown.
        /// </summary>
        public static void InitializeWorkspaceElement(WorkspaceViewModel workspaceViewModel)
        {
            shownWorkspaceViewModel = workspaceViewModel;
        }

        public void Dispose()
        {
            graphModel.CacheNodes.CollectionChanged -= OnCacheNodesChanged;
            graphModel.ImpossibleNodes.CollectionChanged -= OnImpossibleNodesChanged;
            // The bubbles are node UI state, so they are removed on the dispatcher thread, and
            // Dispose waits until that is done.
            dispatcher.Invoke(() =>
            {
                foreach (var shown in shownMessages)
                {
                    shown.Key.Node.Infos.Remove(shown.Value);
                }
                shownMessages.Clear();
            });
        }

        private void OnCacheNodesChanged(object sender, NotifyCollectionChangedEventArgs e)
            => OnNodesChanged(e, Resources.ErrorState_NeedsCacheing_Content);

        private void OnImpossibleNodesChanged(object sender, NotifyCollectionChangedEventArgs e)
            => OnNodesChanged(e, Resources.ErrorState_ImpossibleNodes_Content);

        private void OnNodesChanged(NotifyCollectionChangedEventArgs e, string message)
        {
            if (e.OldItems != null)
            {
                // The nodes are copied out of the event before dispatching, so the removal works
                // on exactly this event's items.
                var nodes = e.OldItems.OfType<DynamoGraphNode>().Select(node => node.Value).ToList();
                dispatcher.Invoke(() =>
                {
                    foreach (var node in nodes)
                    {
                        // This is false for a node whose bubble was never added, for example while
                        // another workspace was recorded, and then Infos is left alone.
                        if (shownMessages.Remove((node, message), out var info))
                        {
                            node.Infos.Remove(info);
                        }
                    }
                });
            }
            if (e.NewItems != null)
            {
                Show(e.NewItems.OfType<DynamoGraphNode>().ToList(), message);
            }
        }

        private void Show(List<DynamoGraphNode> graphNodes, string message)
        {
            // When another workspace's view model is recorded, nothing is added or recorded. These
            // nodes then get a bubble only if they leave the collection and are added to it again.
            if (shownWorkspaceViewModel?.Model != workspace)
            {
                return;
            }
            dispatcher.Invoke(() =>
            {
                // The ContainsKey filter keeps at most one Info for each node and message pair.
                foreach (var node in graphNodes.Select(graphNode => graphNode.Value).Where(node => !shownMessages.ContainsKey((node, message))))
                {
                    var info = new Info(message, ElementState.Error);
                    shownMessages[(node, message)] = info;
                    node.Infos.Add(info);
                }
            });
        }
    }
}
