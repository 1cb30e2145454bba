/*
 * Watches the current Dynamo workspace and reports validation findings about its nodes as added or
 * removed evaluation-result notifications through an INotificationService. The constructor takes
 * the DynamoViewModel from the window, builds a DynamoGraphModel, subscribes to run-settings,
 * evaluation, workspace, node and graph-model collection events, and then runs one full pass over
 * every node. After that, each handler re-checks only the node that changed: errors, unresolved or
 * gate nodes, input controls, output types, slider steps, duplicate input or output names, and
 * same-named file references. The three duplicate dictionaries hold the grouping between events.
 * Dispose detaches the handlers and disposes the visualization and graph model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using CoreNodeModels;
using CoreNodeModels.Input;
using Dynamo;
using Dynamo.Core;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Models;
using Dynamo.Search.SearchElements;
using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;
using GenerativeDesign.Dynamo.GraphModel.DynamoGraphModel;
using GenerativeDesign.Dynamo.Interfaces;
using GenerativeDesign.Dynamo.UI.Messaging;
using GenerativeDesign.Dynamo.UI.Messaging.Notifications;
using GenerativeDesign.Dynamo.Visualization.ViewModels;
using GenerativeDesign.Dynamo.Interfaces.Dispatcher;
using PropertyEnum = GenerativeDesign.Dynamo.Interfaces.Validation.PropertyEnum;
using DuplicateNameNodeEvaluationResult = GenerativeDesign.Dynamo.Interfaces.Validation.DuplicateNameNodeEvaluationResult;
using GraphEvaluationResult = GenerativeDesign.Dynamo.Interfaces.Validation.GraphEvaluationResult;

namespace GenerativeDesign.Dynamo.ViewExtension
{
    public sealed class GraphValidator : NotificationObject, IDisposable
    {
        /// <summary>
        /// Output data types accepted for a node set as output; any other type gets a
        /// SupportedDataType result in EvaluateOutputDataType.
        /// </summary>
        private readonly NodeOutputTypes[] SupportedOutputTypes = new[]
                {
                    NodeOutputTypes.floatOutput,
                    NodeOutputTypes.integerOutput
                };

        private readonly DynamoViewModel DynamoViewModel;
        private readonly Window DynamoWindow;
        private readonly INotificationService notifier;
        private readonly IThreadDispatcher dispatcher;

        private BaseVisualizationViewModel baseVisualizationViewModel;

        private DynamoGraphModel DynamoGraphModel { get; set; }
        private ViewLoadedParams ViewLoaded { get; set; }
        /// <summary>
        /// Captured once in the constructor and used only to attach and detach workspace and node
        /// handlers. The checks themselves read DynamoViewModel.CurrentSpaceViewModel each time
        /// they run.
        /// </summary>
        private WorkspaceViewModel currentWorkspace { get; set; }
        /// <summary>
        /// Toggled only by the OnFileDependencyPacking notification; every file-reference duplicate
        /// check is gated on it.
        /// </summary>
        private bool fileDependecyPackingEnabled { get; set; }

        /// <summary>
        /// Maps a node name to the ids of input nodes with that name. A set holding more than one
        /// id is reported as DuplicateInputNames for that name.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> duplicateInputs;
        /// <summary>
        /// Same layout as duplicateInputs, but for nodes set as output, reported as
        /// DuplicateOutputNames.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> duplicateOutputs;
        /// <summary>
        /// Maps a bare file name (FileInfo.Name, no folder) to the referencing node ids and their
        /// FileInfo. The FileInfo is kept so the full paths can be compared, because only entries
        /// that share a name but point to different paths count as duplicates.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, FileInfo>> duplicateFileReferenceNames;

        /// <summary>
        /// Holds the one-shot EvaluationCompleted handler built for a gate value change, so the
        /// lambda can unsubscribe itself by reading this field.
        /// </summary>
        private EventHandler<EvaluationCompletedEventArgs> checkEvaluationCompletion;

        public GraphValidator(
            ViewLoadedParams viewLoadedParams, 
            INotificationService notifier, 
            IThreadDispatcher dispatcher)
        {
            this.notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

            ViewLoaded = viewLoadedParams;
            // The window's DataContext must be a DynamoViewModel; the cast throws otherwise.
            DynamoViewModel = (DynamoViewModel)viewLoadedParams.DynamoWindow.DataContext;
            DynamoWindow = viewLoadedParams.DynamoWindow;

            currentWorkspace = DynamoViewModel.CurrentSpaceViewModel;

            // The dictionaries must exist before RegisterEvents and InitializeValidation, because
            // the initial pass already fills them through CategorizeInput and CategorizeOutput.
            duplicateInputs = new Dictionary<string, HashSet<string>>();
            duplicateOutputs = new Dictionary<string, HashSet<string>>();
            duplicateFileReferenceNames = new Dictionary<string, Dictionary<string, FileInfo>>();

            // Built before RegisterEvents so that its CacheNodes and ImpossibleNodes collections
            // can be subscribed to there.
            DynamoGraphModel = new DynamoGraphModel(DynamoViewModel.Model, ViewLoaded);

            RegisterEvents();
            RegisterNotifications();
            // Runs after the subscriptions, so changes made from here on are seen by the handlers
            // as well as by this full pass.
            InitializeValidation();
        }

        /// <summary>
        /// Subscribes to home-space run settings, model evaluation, the captured workspace with its
        /// nodes, and the graph model's collections. UnregisterEvents mirrors every subscription
        /// made here.
        /// </summary>
        private void RegisterEvents()
        {
            DynamoViewModel.HomeSpace.RunSettings.PropertyChanged += OnRunSettingsPropertyChanged;
            DynamoViewModel.Model.EvaluationCompleted += OnEvaluationCompleted;

            RegisterWorkspaceEvents(currentWorkspace);
            RegisterDynamoGraphModelEvents(DynamoGraphModel);
        }

        private void UnregisterEvents()
        {
            DynamoViewModel.HomeSpace.RunSettings.PropertyChanged -= OnRunSettingsPropertyChanged;
            DynamoViewModel.Model.EvaluationCompleted -= OnEvaluationCompleted;

            UnregisterWorkspaceEvents(currentWorkspace);
            UnregisterDynamoGraphModelEvents(DynamoGraphModel);
        }

        /// <summary>
        /// Subscribes to node add and remove on the workspace model, plus per-node events for the
        /// nodes already present. Nodes added later are wired up in OnNodeAdded.
        /// </summary>
        private void RegisterWorkspaceEvents(WorkspaceViewModel workspace)
        {
            if (workspace == null)
            {
                return;
            }

            workspace.Model.NodeAdded += OnNodeAdded;
            workspace.Model.NodeRemoved += OnNodeRemoved;

            foreach (var n in workspace.Nodes)
            {
                RegisterNodeEvents(n);
            }
        }

        private void UnregisterWorkspaceEvents(WorkspaceViewModel workspace)
        {
            if (workspace == null)
            {
                return;
            }

            workspace.Model.NodeAdded -= OnNodeAdded;
            workspace.Model.NodeRemoved -= OnNodeRemoved;

            foreach (var n in workspace.Nodes)
            {
                UnregisterNodeEvents(n);
            }
        }

        private void RegisterDynamoGraphModelEvents(DynamoGraphModel dynamoGraphModel)
        {
            if (dynamoGraphModel == null)
            {
                return;
            }

            // The subscriptions use the DynamoGraphModel property rather than the parameter; the
            // parameter only serves as the null guard.
            DynamoGraphModel.CacheNodes.CollectionChanged += OnCacheNodesCollectionChanged;
            DynamoGraphModel.ImpossibleNodes.CollectionChanged += OnImpossibleNodesCollectionChanged;
        }

        private void UnregisterDynamoGraphModelEvents(DynamoGraphModel dynamoGraphModel)
        {
            if (dynamoGraphModel == null)
            {
                return;
            }

            DynamoGraphModel.CacheNodes.CollectionChanged -= OnCacheNodesCollectionChanged;
            DynamoGraphModel.ImpossibleNodes.CollectionChanged -= OnImpossibleNodesCollectionChanged;
        }

        /// <summary>
        /// Three subscriptions per node: the view model's PropertyChanged (name, input/output
        /// flags, state), the model's Modified (run state), and the model's PropertyChanged (step,
        /// cached value, gate value, file value).
        /// </summary>
        private void RegisterNodeEvents(NodeViewModel nodeViewModel)
        {
            nodeViewModel.PropertyChanged += OnNodeViewModelPropertyChanged;
            nodeViewModel.NodeModel.Modified += OnNodeModified;
            nodeViewModel.NodeModel.PropertyChanged += OnNodeModelPropertyChanged;
        }

        private void UnregisterNodeEvents(NodeViewModel nodeViewModel)
        {
            nodeViewModel.PropertyChanged -= OnNodeViewModelPropertyChanged;
            nodeViewModel.NodeModel.Modified -= OnNodeModified;
            nodeViewModel.NodeModel.PropertyChanged -= OnNodeModelPropertyChanged;
        }

        private void RegisterNotifications()
        {
            // A graph-run request from elsewhere is routed to ExecuteGraph; the packing toggle
            // drives file-reference validation.
            notifier.Subscribe<RequestGraphExecutionNotification>(OnRequestGraphExecutionNotification);
            notifier.Subscribe<OnFileDependencyPacking>(OnFileDependencyPackingChanged);
        }

        private void UnregisterNotifications()
        {
            notifier.Unsubscribe<RequestGraphExecutionNotification>(OnRequestGraphExecutionNotification);
            notifier.Unsubscribe<OnFileDependencyPacking>(OnFileDependencyPackingChanged);
        }

        private void OnRequestGraphExecutionNotification(RequestGraphExecutionNotification obj)
        {
            ExecuteGraph();
        }

        /// <summary>
        /// When packing is turned off, sends a removal for every file-name group with more than one
        /// entry, so those warnings disappear from the display. The dictionary itself is kept, not
        /// cleared.
        /// </summary>
        private void OnFileDependencyPackingChanged(OnFileDependencyPacking obj)
        {
            fileDependecyPackingEnabled = obj.Value;
            
            if (!obj.Value)
            {
                foreach (KeyValuePair<string, Dictionary<string, FileInfo>> item in duplicateFileReferenceNames)
                {
                    if (item.Value.Count > 1)
                    {
                        var nodeDuplicateNamesEvaluationResult = new DuplicateNameNodeEvaluationResult(
                            PropertyEnum.DuplicateFileReferenceNames,
                            item.Key,
                            item.Value.Keys);

                        notifier.Send(new EvaluationResultRemovedNotification(nodeDuplicateNamesEvaluationResult));
                    }
                }

                return;
            }

            // When packing is turned on, runs the whole-workspace scan instead of waiting for
            // individual node changes.
            ValidateExternalFileReferences();
        }

        /// <summary>
        /// Runs in a fixed order: first the run-mode state, then the per-node checks, then
        /// graph-model construction, which can fill CacheNodes and ImpossibleNodes and so trigger
        /// their collection handlers.
        /// </summary>
        private void InitializeValidation()
        {
            SetGraphNeedsEvaluationState();
            CategorizeNodesByError();
            AnalyzeGraphModel();

            if (fileDependecyPackingEnabled)
            {
                ValidateExternalFileReferences();
            }
        }

        private void AnalyzeGraphModel()
        {
            DynamoGraphModel?.ConstructGraph();
        }

        /// <summary>
        /// Creates the visualization at most once. It is skipped while the graph model or the
        /// current workspace model is null, and a later call can create it then.
        /// </summary>
        public void CreateGraphModelVisualization()
        {
            if (baseVisualizationViewModel != null)
            {
                return;
            }

            if (DynamoGraphModel != null && ViewLoaded.CurrentWorkspaceModel != null)
            {
                baseVisualizationViewModel = new BaseVisualizationViewModel(
                    ViewLoaded.CurrentWorkspaceModel,
                    ((DynamoViewModel)DynamoWindow.DataContext).CurrentSpaceViewModel,
                    (DynamoViewModel)DynamoWindow.DataContext,
                    DynamoWindow,
                    DynamoGraphModel,
                    dispatcher);
            }
        }

        /// <summary>
        /// Disposes the visualization and clears the reference, so IsVisualizationLoaded turns
        /// false and CreateGraphModelVisualization can build a new one.
        /// </summary>
        public void RemoveGraphModelVisualization()
        {
            baseVisualizationViewModel?.Dispose();
            baseVisualizationViewModel = null;
        }

        public bool IsVisualizationLoaded => this.baseVisualizationViewModel != null;

        /// <summary>
        /// Reports whether the home space runs manually, and whether the graph needs a run. That
        /// second flag is true only in manual mode and only if some node in the current space is
        /// marked modified.
        /// </summary>
        private void SetGraphNeedsEvaluationState()
        {
            var isManualMode = DynamoViewModel.HomeSpace.RunSettings.RunType == RunType.Manual;
            var collapseButtonEnabled = isManualMode && NodesHaveBeenModified();

            notifier.Send(new GraphManualRunNotification(isManualMode));
            notifier.Send(new GraphNeedsEvaluationNotification(collapseButtonEnabled));
        }

        /// <summary>
        /// Whole-workspace scan for Filename nodes whose files share a bare name but live in
        /// different folders. With fewer than two Filename nodes nothing can clash, so it returns
        /// early.
        /// </summary>
        private void ValidateExternalFileReferences()
        {
            var fileReferences = DynamoViewModel.CurrentSpaceViewModel.Nodes.Select(x => x.NodeModel).Where(x => x is Filename).Cast<Filename>().ToList();

            if (fileReferences == null || fileReferences.Count < 2)
            {
                return;
            }

            // Pairs each node id with a FileInfo from its HintPath, groups the pairs by file name,
            // and keeps groups of two or more.
            var duplicates = fileReferences
                .Select(x => new KeyValuePair<string, FileInfo>(x.GUID.ToString(), new FileInfo(x.HintPath)))
                .GroupBy(x => x.Value.Name)
                .Where(x => x.Count() > 1);

            var filterdDuplicates = new List<KeyValuePair<string, FileInfo>>();

            foreach (var g in duplicates)
            {
                IEnumerable<string> filePaths = g.Select(x => x.Value.FullName);

                

                // Keeps a group only if some full path differs from the first one. For example,
                // folderA\data.csv and folderB\data.csv are kept, while two nodes both pointing to
                // folderA\data.csv are dropped.
                if (filePaths.Any(x => x != filePaths.FirstOrDefault()))
                {
                    filterdDuplicates.AddRange(g.ToList());
                }
            }

            if (filterdDuplicates.Count == 0)
            {
                return;
            }

            // Each kept entry goes through the incremental method, so the dictionary and the
            // notifications end up in the same state the per-node handlers would produce.
            foreach (KeyValuePair<string, FileInfo> duplicate in filterdDuplicates)
            {
                EvaluateFileReferenceDuplicates(
                        duplicateFileReferenceNames,
                        PropertyEnum.DuplicateFileReferenceNames,
                        duplicate.Key,
                        duplicate.Value,
                        true);
            }
        }

        /// <summary>
        /// Initial per-node pass. Afterwards, an empty duplicateInputs or duplicateOutputs means no
        /// node was set as input or output, and a graph-level ShowAsBasicInput or ShowAsBasicOutput
        /// result is sent for that case.
        /// </summary>
        private void CategorizeNodesByError()
        {
            foreach (NodeViewModel nodeViewModel in DynamoViewModel.CurrentSpaceViewModel.Nodes)
            {
                CategorizeNodeByError(nodeViewModel);
            }

            if (duplicateInputs.Count == 0)
            {
                notifier.Send(new EvaluationResultAddedNotification(new GraphEvaluationResult(PropertyEnum.ShowAsBasicInput)));
            }

            if (duplicateOutputs.Count == 0)
            {
                notifier.Send(new EvaluationResultAddedNotification(new GraphEvaluationResult(PropertyEnum.ShowAsBasicOutput)));
            }
        }
        /// <summary>
        /// Sends every finding that applies to one node. The switch picks a single error category,
        /// and the checks after it (gate, unresolved, input, output, file reference) each apply on
        /// their own. OnNodeAdded reuses it for new nodes.
        /// </summary>
        private void CategorizeNodeByError(NodeViewModel nodeViewModel)
        {
            string nodeName = nodeViewModel.Name;
            string nodeId = nodeViewModel.Id.ToString();
            NodeModel nodeModel = nodeViewModel.NodeModel;

            switch (nodeModel)
            {
                // Case order matters: a Function in the Error state is reported only when its
                // custom node data can't be found, and it never reaches the dependency check
                // below.
                case Function _ when nodeViewModel.State == ElementState.Error:
                    if (GetCustomNodeInfo((Function)nodeModel) == null)
                    {
                        notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                            PropertyEnum.CustomNodeDefinition,
                            nodeId,
                            nodeName));
                    }
                    break;
                case Function _:
                    {
                        var customNode = ((Function)nodeModel).Definition;

                        // For a healthy Function, every dependency definition must have a function
                        // workspace. The break on the first missing one leaves the foreach loop,
                        // so at most one CustomNodeDefinition result is sent per node.
                        foreach (var dependency in customNode.Dependencies.ToList())
                        {
                            if (!CustomDefinitionWorkspaceExists(dependency))
                            {
                                notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                                    PropertyEnum.CustomNodeDefinition,
                                    nodeId,
                                    nodeName));
                                break;
                            }
                        }
                    }
                    break;
                default:
                    // Any other node type in the Error state is reported as ResultState; the State
                    // branch in OnNodeViewModelPropertyChanged later adds or removes this result.
                    if (nodeViewModel.State == ElementState.Error)
                    {
                        notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                            PropertyEnum.ResultState,
                            nodeId,
                            nodeName));
                    }
                    break;
            }

            // A gate whose Value is true is reported as an ImpossibleNode.
            if (nodeModel is IGate gate)
            {
                if (gate.Value)
                {
                    notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                        PropertyEnum.ImpossibleNode,
                        nodeId,
                        nodeName));
                }
            }

            if (nodeModel is DummyNode)
            {
                notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                    PropertyEnum.UnresolvedNode,
                    nodeId,
                    nodeName));
            }

            // Passing true registers the node in the duplicate-name map and sends the ShowAsBasic
            // and data-type checks for it.
            if (nodeViewModel.IsSetAsInput)
            {
                CategorizeInput(nodeViewModel, true);
            }
            if (nodeViewModel.IsSetAsOutput)
            {
                CategorizeOutput(nodeViewModel.NodeModel, true);
            }

            if (fileDependecyPackingEnabled)
            {
                if (nodeViewModel.NodeModel is Filename)
                {
                    Filename fileReference = (Filename)nodeViewModel.NodeModel;

                    EvaluateFileReferenceDuplicates(
                        duplicateFileReferenceNames,
                        PropertyEnum.DuplicateFileReferenceNames,
                        nodeId,
                        new FileInfo(fileReference.HintPath),
                        true);
                }
            }
        }

        /// <summary>
        /// Returns the CustomNodeInfo that the CustomNodeManager holds for the function's GUID and
        /// name, or null when the lookup fails. The definition it also returns is discarded.
        /// </summary>
        public CustomNodeInfo GetCustomNodeInfo(Function customNode)
        {
            if (DynamoViewModel.Model.CustomNodeManager.TryGetCustomNodeData(customNode.GUID, customNode.Name, false, out var definition, out var info))
            {
                return info;
            }

            return null;
        }

        /// <summary>
        /// True when the CustomNodeManager can find a function workspace for the definition's
        /// FunctionId.
        /// </summary>
        public bool CustomDefinitionWorkspaceExists(CustomNodeDefinition definition)
        {
            return DynamoViewModel.Model.CustomNodeManager.TryGetFunctionWorkspace(definition.FunctionId, false, out var _);
        }

        /// <summary>
        /// True when at least one node in the current space has IsModified set; false for an empty
        /// workspace.
        /// </summary>
        public bool NodesHaveBeenModified()
        {
            return DynamoViewModel.CurrentSpaceViewModel.Nodes.Any(nv => nv.NodeModel.IsModified);
        }

        /// <summary>
        /// Passes added = false, so the node's id leaves the duplicate sets it was in and each
        /// affected name group is re-reported. Only the model-level PropertyChanged handler is
        /// detached here.
        /// </summary>
        private void OnNodeRemoved(NodeModel nodeModel)
        {
            var id = nodeModel.GUID.ToString();
            var name = nodeModel.Name;

            if (nodeModel.IsSetAsInput)
            {
                EvaluateDuplicates(duplicateInputs, PropertyEnum.DuplicateInputNames, id, name, false);
            }
            if (nodeModel.IsSetAsOutput)
            {
                EvaluateDuplicates(duplicateOutputs, PropertyEnum.DuplicateOutputNames, id, name, false);
            }

            if (fileDependecyPackingEnabled)
            {
                if (nodeModel is Filename)
                {
                    Filename fileReference = (Filename)nodeModel;

                    EvaluateFileReferenceDuplicates(
                        duplicateFileReferenceNames,
                        PropertyEnum.DuplicateFileReferenceNames,
                        id,
                        new FileInfo(fileReference.HintPath),
                        false);
                }
            }

            // Lets other listeners drop anything they hold for this node id.
            notifier.Send(new NodeRemovedFromGraphNotification(nodeModel.GUID.ToString()));
            nodeModel.PropertyChanged -= OnNodeModelPropertyChanged;
        }

        /// <summary>
        /// The event carries only the NodeModel, so the matching NodeViewModel is found by GUID in
        /// the current space. If no view model exists for it yet, the node is neither checked nor
        /// subscribed.
        /// </summary>
        private void OnNodeAdded(NodeModel nodeModel)
        {
            foreach (var n in DynamoViewModel.CurrentSpaceViewModel.Nodes)
            {
                if (nodeModel.GUID == n.Id)
                {
                    CategorizeNodeByError(n);
                    RegisterNodeEvents(n);
                    return;
                }
            }
        }

        /// <summary>
        /// Any node modification first sends a non-manual run state, then marks the graph as
        /// needing evaluation only when the home space is in manual mode. OnEvaluationCompleted
        /// clears that flag after the next run.
        /// </summary>
        public void OnNodeModified(NodeModel obj)
        {
            notifier.Send(new GraphManualRunNotification(false));

            if (DynamoViewModel.HomeSpace.RunSettings.RunType == RunType.Manual)
            {
                notifier.Send(new GraphNeedsEvaluationNotification(true));
            }
        }

        private void OnRunSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // nameof on the member chain yields just "RunType", so only a change of the run type
            // triggers a refresh.
            if (e.PropertyName != nameof(DynamoViewModel.HomeSpace.RunSettings.RunType))
            {
                return;
            }

            if (!(sender is RunSettings))
            {
                return;
            }

            SetGraphNeedsEvaluationState();
        }

        private void OnNodeViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var nodeViewModel = (NodeViewModel)sender;

            if (nodeViewModel == null)
            {
                return;
            }

            var name = nodeViewModel.Name;
            var id = nodeViewModel.Id.ToString();

            // After a rename, the ShowAsBasic result is resent under the new name.
            // EvaluateDuplicates then moves the id from its old name group to the new one and
            // re-reports both groups.
            if (e.PropertyName == nameof(nodeViewModel.Name))
            {
                if (nodeViewModel.IsSetAsInput)
                {
                    notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                        PropertyEnum.ShowAsBasicInput,
                        id,
                        name));
                    EvaluateDuplicates(duplicateInputs, PropertyEnum.DuplicateInputNames, id, name, true);
                }
                if (nodeViewModel.IsSetAsOutput)
                {
                    notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                        PropertyEnum.ShowAsBasicOutput,
                        id,
                        name));
                    EvaluateDuplicates(duplicateOutputs, PropertyEnum.DuplicateOutputNames, id, name, true);
                }

                notifier.Send(new NodeRenamedGraphNotification(id, name));
            }

            // Toggling the input or output flag passes the new flag value, so clearing the flag
            // removes the node from the duplicate sets, and setting it adds the node back.
            if (e.PropertyName == nameof(nodeViewModel.IsSetAsInput))
            {
                CategorizeInput(nodeViewModel, nodeViewModel.IsSetAsInput);
            }

            if (e.PropertyName == nameof(nodeViewModel.IsSetAsOutput))
            {
                CategorizeOutput(nodeViewModel.NodeModel, nodeViewModel.IsSetAsOutput);
            }

            if (e.PropertyName == nameof(nodeViewModel.State))
            {
                // Only Active and Error change the ResultState result; any other state leaves the
                // earlier result as it is.
                switch (nodeViewModel.State)
                {
                    case ElementState.Active:
                        notifier.Send(EvaluationResultRemovedNotification.ByNodeEvaluationResult(
                            PropertyEnum.ResultState,
                            id,
                            name));
                        break;
                    case ElementState.Error:
                        notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                            PropertyEnum.ResultState,
                            id,
                            name));
                        break;
                }
            }
        }

        private void OnNodeModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var nodeModel = (NodeModel)sender;

            if (nodeModel == null)
            {
                return;
            }

            var name = nodeModel.Name;
            var id = nodeModel.GUID.ToString();

            // A step change matters only for nodes set as input, because only those get the
            // StepSize check. A step change on a non-input node matches none of the later branches
            // either.
            if (e.PropertyName == nameof(DoubleSlider.Step) && nodeModel.IsSetAsInput)
            {
                EvaluateInputDataType(nodeModel);
            }
            else if (e.PropertyName == nameof(nodeModel.CachedValue))
            {
                if (nodeModel.IsSetAsInput)
                {
                    EvaluateInputDataType(nodeModel);
                }
                if (nodeModel.IsSetAsOutput)
                {
                    EvaluateOutputDataType(nodeModel);
                }
            }
            else if (nodeModel is IGate gate && e.PropertyName == nameof(IGate.Value))
            {
                // The gate result is not sent right away. The handler waits for the next
                // EvaluationCompleted, sends ImpossibleNode as added or removed from the gate's
                // Value at that time, and then unsubscribes itself.
                checkEvaluationCompletion = (evalCompletedSender, evalCompletedEventArgs) =>
                {
                    if (!gate.Value)
                    {
                        notifier.Send(EvaluationResultRemovedNotification.ByNodeEvaluationResult(
                            PropertyEnum.ImpossibleNode,
                            id,
                            name));
                    }
                    else
                    {
                        notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                            PropertyEnum.ImpossibleNode,
                            id,
                            name));
                    }
                    DynamoViewModel.Model.EvaluationCompleted -= checkEvaluationCompletion;
                };
                DynamoViewModel.Model.EvaluationCompleted += checkEvaluationCompletion;
            }
            else if (fileDependecyPackingEnabled && e.PropertyName == nameof(Filename.Value))
            {
                if (nodeModel is Filename)
                {
                    Filename fileReference = (Filename)nodeModel;

                    EvaluateFileReferenceDuplicates(
                        duplicateFileReferenceNames,
                        PropertyEnum.DuplicateFileReferenceNames,
                        id,
                        new FileInfo(fileReference.HintPath),
                        true);
                }
            }
        }

        /// <summary>
        /// Mirrors the graph model's CacheNodes collection as CachedValue results: added items are
        /// sent as added and removed items as removed. Reset, Move and Replace are ignored.
        /// </summary>
        private void OnCacheNodesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (DynamoGraphNode newItem in e.NewItems)
                    {
                        notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                            PropertyEnum.CachedValue,
                            newItem.Value.GUID.ToString(),
                            newItem.Value.Name));
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (DynamoGraphNode removedItem in e.OldItems)
                    {
                        notifier.Send(EvaluationResultRemovedNotification.ByNodeEvaluationResult(
                            PropertyEnum.CachedValue,
                            removedItem.Value.GUID.ToString(),
                            removedItem.Value.Name));
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Same mirroring for ImpossibleNodes, reported as ImpossibleGraphNode.
        /// </summary>
        private void OnImpossibleNodesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (DynamoGraphNode newItem in e.NewItems)
                    {
                        notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                            PropertyEnum.ImpossibleGraphNode,
                            newItem.Value.GUID.ToString(),
                            newItem.Value.Name));
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (DynamoGraphNode removedItem in e.OldItems)
                    {
                        notifier.Send(EvaluationResultRemovedNotification.ByNodeEvaluationResult(
                            PropertyEnum.ImpossibleGraphNode,
                            removedItem.Value.GUID.ToString(),
                            removedItem.Value.Name));
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Adds or removes the ShowAsBasicOutput result for the node, then re-checks its data type
        /// and its name group. With added = false, EvaluateOutputDataType sees IsSetAsOutput false
        /// and removes the SupportedDataType result.
        /// </summary>
        private void CategorizeOutput(NodeModel nodeModel, bool added)
        {
            var nodeName = nodeModel.Name;
            var nodeId = nodeModel.GUID.ToString();

            if (added)
            {
                notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                        PropertyEnum.ShowAsBasicOutput,
                        nodeId,
                        nodeName));
            }
            else
            {
                notifier.Send(EvaluationResultRemovedNotification.ByNodeEvaluationResult(
                        PropertyEnum.ShowAsBasicOutput,
                        nodeId,
                        nodeName));
            }

            EvaluateOutputDataType(nodeModel);
            EvaluateDuplicates(duplicateOutputs, PropertyEnum.DuplicateOutputNames, nodeId, nodeName, added);
        }

        /// <summary>
        /// Input counterpart of CategorizeOutput. The name and id come from the view model, and the
        /// type checks use its NodeModel.
        /// </summary>
        private void CategorizeInput(NodeViewModel nodeViewModel, bool added)
        {
            var name = nodeViewModel.Name;
            var id = nodeViewModel.Id.ToString();

            if (added)
            {
                notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                        PropertyEnum.ShowAsBasicInput,
                        id,
                        name));
            }
            else
            {
                notifier.Send(EvaluationResultRemovedNotification.ByNodeEvaluationResult(
                        PropertyEnum.ShowAsBasicInput,
                        id,
                        name));
            }

            EvaluateInputDataType(nodeViewModel.NodeModel);
            EvaluateDuplicates(duplicateInputs, PropertyEnum.DuplicateInputNames, id, name, added);
        }

        private void EvaluateOutputDataType(NodeModel nodeModel)
        {
            if (nodeModel == null)
            {
                return;
            }

            var name = nodeModel.Name;
            var id = nodeModel.GUID.ToString();

            // A node that is no longer an output loses any SupportedDataType result it had.
            if (!nodeModel.IsSetAsOutput)
            {
                notifier.Send(EvaluationResultRemovedNotification.ByNodeEvaluationResult(
                        PropertyEnum.SupportedDataType,
                        id,
                        name));
            }
            else
            {
                // While the node is marked modified, no result is sent. A later CachedValue change
                // calls this method again through OnNodeModelPropertyChanged.
                if (nodeModel.IsModified)
                {
                    return;
                }

                // Only float and integer outputs pass; any other output type is reported as
                // SupportedDataType.
                if (SupportedOutputTypes.Contains(nodeModel.OutputData.Type))
                {
                    notifier.Send(EvaluationResultRemovedNotification.ByNodeEvaluationResult(
                        PropertyEnum.SupportedDataType,
                        id,
                        name));
                }
                else
                {
                    notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                        PropertyEnum.SupportedDataType,
                        id,
                        name));
                }
            }
        }

        private void EvaluateInputDataType(NodeModel nodeModel)
        {
            var id = nodeModel.GUID.ToString();
            var name = nodeModel.Name;
            var isInput = nodeModel.IsSetAsInput;

            // The accepted input controls are dropdowns, integer, double and long sliders, boolean
            // selectors, file-name inputs, and any type that Utils.IsSubclassOfRawGeneric matches
            // against the open generic SelectionBase<,>. Any other node gets ValidInputControl
            // while it is an input, and loses the result when it isn't.
            if (!(nodeModel is DSDropDownBase) &&
                !(nodeModel is IntegerSlider) &&
                !(nodeModel is DoubleSlider) &&
                !(nodeModel is BoolSelector) &&
                !(nodeModel is SliderBase<long>) &&
                !(nodeModel is Filename) &&
                !Utils.IsSubclassOfRawGeneric(typeof(SelectionBase<,>), nodeModel.GetType()))
            {
                if (isInput)
                {
                    notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                        PropertyEnum.ValidInputControl,
                        id,
                        name));
                }
                else
                {
                    notifier.Send(EvaluationResultRemovedNotification.ByNodeEvaluationResult(
                        PropertyEnum.ValidInputControl,
                        id,
                        name));
                }
            }

            if (nodeModel is IntegerSlider ||
                nodeModel is DoubleSlider ||
                nodeModel is SliderBase<long>)
            {
                // dynamic reads Step from any of the three slider types without a shared base
                // type.
                dynamic slider = nodeModel;

                // A step of zero or below on an input slider is reported. For example, Step 0 with
                // isInput true takes the first branch. In every other case, a positive step or a
                // non-input slider, the StepSize result is removed.
                if (slider.Step <= 0 && isInput)
                {
                    notifier.Send(EvaluationResultAddedNotification.ByNodeEvaluationResult(
                        PropertyEnum.StepSize,
                        id,
                        name));
                }
                else if (slider.Step >= 0 || !isInput)
                {
                    notifier.Send(EvaluationResultRemovedNotification.ByNodeEvaluationResult(
                        PropertyEnum.StepSize,
                        id,
                        name));
                }
            }
        }

        /// <summary>
        /// Keeps one node id in exactly one name group and reports both the group it leaves and the
        /// group it joins. Example: inputs A and B are both named "Width", and A is renamed
        /// "Depth". The "Width" group drops A and becomes {B}, so its duplicate result is removed.
        /// The "Depth" group is created as {A} and is sent as removed because its count is 1.
        /// </summary>
        private void EvaluateDuplicates(Dictionary<string, HashSet<string>> dictionary, PropertyEnum status, string id, string name, bool added)
        {
            // FirstOrDefault on an empty match returns a default KeyValuePair whose Key is null;
            // the IsNullOrWhiteSpace check covers that case.
            var oldKey = dictionary.Where(kpv => kpv.Value.Contains(id)).FirstOrDefault().Key;

            if (!string.IsNullOrWhiteSpace(oldKey))
            {
                // If the name hasn't changed, the old group is left alone and is reported through
                // the steps below.
                if (!oldKey.Equals(name))
                {
                    var previousNames = dictionary[oldKey];
                    previousNames.Remove(id);

                    var previousEvaluationResult = new DuplicateNameNodeEvaluationResult(status, oldKey, previousNames);

                    if (previousNames.Count > 1)
                    {
                        notifier.Send(new EvaluationResultAddedNotification(previousEvaluationResult));
                    }
                    else
                    {
                        notifier.Send(new EvaluationResultRemovedNotification(previousEvaluationResult));
                    }
                }
            }

            // A new group starts with the id already in it, so the Add below does nothing. With
            // added = false, the Remove then leaves the new group empty.
            if (!dictionary.TryGetValue(name, out HashSet<string> nodeNames))
            {
                nodeNames = new HashSet<string> { id };
                dictionary[name] = nodeNames;
            }

            if (added)
            {
                nodeNames.Add(id);
            }
            else
            {
                nodeNames.Remove(id);
            }

            var nodeEvaluationResult = new DuplicateNameNodeEvaluationResult(status, name, nodeNames);

            // A group counts as duplicated only with two or more ids; at one or zero its result is
            // removed.
            if (nodeNames.Count > 1)
            {
                notifier.Send(new EvaluationResultAddedNotification(nodeEvaluationResult));
            }
            else
            {
                notifier.Send(new EvaluationResultRemovedNotification(nodeEvaluationResult));
            }
        }

        /// <summary>
        /// Same bookkeeping as EvaluateDuplicates, keyed by bare file name and keeping each entry's
        /// FileInfo. A group is reported only when it has more than one entry and at least one full
        /// path differs from the first.
        /// </summary>
        private void EvaluateFileReferenceDuplicates(Dictionary<string, Dictionary<string, FileInfo>> dictionary, PropertyEnum status, string id, FileInfo fileInfo, bool added)
        {
            var oldKey = dictionary
                .Where(kpv => kpv.Value.ContainsKey(id))
                .FirstOrDefault().Key;

            if (!string.IsNullOrWhiteSpace(oldKey))
            {
                if (!oldKey.Equals(fileInfo.Name))
                {
                    Dictionary<string, FileInfo> previousEntrys = dictionary[oldKey];

                    previousEntrys.Remove(id);

                    var previousEvaluationResult = new DuplicateNameNodeEvaluationResult(status, oldKey, previousEntrys.Keys);

                    // The old group is re-judged with the same rule after the node leaves it. For
                    // example, after removal only folderA\x.txt and folderA\x.txt may remain,
                    // which is not a duplicate.
                    if (previousEntrys.Count > 1 && previousEntrys.Values.Any(x => x.FullName != previousEntrys.Values.FirstOrDefault().FullName))
                    {
                        notifier.Send(new EvaluationResultAddedNotification(previousEvaluationResult));
                    }
                    else
                    {
                        notifier.Send(new EvaluationResultRemovedNotification(previousEvaluationResult));
                    }
                }
            }

            if (!dictionary.TryGetValue(fileInfo.Name, out Dictionary<string, FileInfo> entrys))
            {
                entrys = new Dictionary<string, FileInfo> { { id, fileInfo } };
                dictionary[fileInfo.Name] = entrys;
            }

            if (added)
            {
                // An existing entry is overwritten so that the stored FileInfo follows a path
                // change within the same file name.
                if (!entrys.ContainsKey(id))
                {
                    entrys.Add(id, fileInfo);
                }
                else
                {
                    entrys[id] = fileInfo;
                }
            }
            else
            {
                entrys.Remove(id);
            }

            var nodeEvaluationResult = new DuplicateNameNodeEvaluationResult(status, fileInfo.Name, entrys.Keys);

            // Two nodes referring to the identical file are not a duplicate; only differing paths
            // behind one file name are.
            if (entrys.Count > 1 && entrys.Values.Any(x => x.FullName != entrys.Values.FirstOrDefault().FullName))
            {
                notifier.Send(new EvaluationResultAddedNotification(nodeEvaluationResult));
            }
            else
            {
                notifier.Send(new EvaluationResultRemovedNotification(nodeEvaluationResult));
            }
        }

        /// <summary>
        /// Any completed evaluation clears the needs-evaluation flag that OnNodeModified set.
        /// </summary>
        private void OnEvaluationCompleted(object sender, EvaluationCompletedEventArgs e)
        {
            notifier.Send(new GraphNeedsEvaluationNotification(false));
        }

        /// <summary>
        /// Runs the home space through the Dynamo window's dispatcher. Dispatcher.Invoke blocks the
        /// caller until Run returns.
        /// </summary>
        public void ExecuteGraph()
        {
            DynamoWindow.Dispatcher.Invoke(() => DynamoViewModel.HomeSpace.Run());
        }

        /// <summary>
        /// Unsubscribes the events and notifications before disposing the objects they point to.
        /// The per-node handlers are detached only for nodes still in the captured workspace.
        /// </summary>
        public void Dispose()
        {
            UnregisterEvents();
            UnregisterNotifications();

            
            baseVisualizationViewModel?.Dispose();

            DynamoGraphModel?.Dispose();
        }
    }
}
