/*
 * Registers the Generative Design linter rules with Dynamo and builds a graph model of the current
 * workspace whenever the linter links to one. Changes to that model's node collections and the
 * workspace's run events are turned into rule evaluation results. Linking subscribes to the run
 * events and loads the model, and unlinking removes both subscriptions and unloads it. Loading and
 * unloading raise static notifications so other code can follow the current model. On save, a
 * default study settings string is carried from the file on disk, or from a pending value, into
 * the extension data.
 */
using Dynamo.Core;
using Dynamo.Extensions;
using Dynamo.Graph;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Graph.Workspaces;
using GenerativeDesign.Dynamo.GraphModel.DynamoGraphModel;
using GenerativeDesign.Dynamo.ViewExtension.LinterRules;
using Dynamo.Linting.Interfaces;
using Dynamo.Linting.Rules;
using Dynamo.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.ComponentModel;
using CustomNodeInfo = Dynamo.CustomNodeInfo;
using CustomNodeDefinition = Dynamo.CustomNodeDefinition;

namespace GenerativeDesign.Dynamo.ViewExtension
{
    internal class GenerativeDesignExtension : LinterExtensionBase, IExtensionStorageAccess
    {
        /// <summary>
        /// While true, OnLinterLinked returns at once, so no workspace handlers are attached and no
        /// graph model is built.
        /// </summary>
        internal bool OpenFileInProgress { get; set; }

        /// <summary>
        /// Static so the static custom node helpers can reach it; it is set in Startup, so those
        /// helpers need Startup to have run, and it stays null if the supplied manager is not a
        /// CustomNodeManager.
        /// </summary>
        private static CustomNodeManager customNodeManager;

        private const string extensionName = "Generative Design";

        /// <summary>
        /// Null whenever no model is loaded; UnloadGraphModel relies on that to do nothing.
        /// </summary>
        private DynamoGraphModel dynamoGraphModel;

        private RememberNodeRequiredRule rememberNodeRule;

        private ImpossibleNodeRequiredRule impossibleNodeRule;

        private GraphModifiedRule graphModifiedRule;

        public override void Startup(StartupParams sp)
        {
            // Stored before base.Startup runs so the manager is already available to anything that
            // runs during base startup.
            customNodeManager = sp.CustomNodeManager as CustomNodeManager;
            base.Startup(sp);
        }

        public override void Ready(ReadyParams rp)
        {
            // Add our linter rules, but don't enable them here
            AddLinterRule(new ActiveGateNodeRule());
            AddLinterRule(new DuplicateInputNamesRule());
            AddLinterRule(new DuplicateOutputNamesRule());
            AddLinterRule(new GraphNeedsInputNodesRule());
            AddLinterRule(new GraphNeedsOutputNodesRule());
            AddLinterRule(new NodesInErrorStateRule());
            AddLinterRule(new SliderStepValueRule());
            AddLinterRule(new UnresolvedCustomNodesRule());
            AddLinterRule(new UnresolvedNodesRule());
            AddLinterRule(new UnsupportedOutputTypeRule());
            AddLinterRule(new DuplicateFileReferenceNamesRule());

            // These three rules are kept in fields because handlers in this class post results for
            // them directly, using their Id and SeverityCode.
            rememberNodeRule = new RememberNodeRequiredRule();
            impossibleNodeRule = new ImpossibleNodeRequiredRule();
            graphModifiedRule = new GraphModifiedRule();

            // Add our linter rules, but don't enable them here
            AddLinterRule(rememberNodeRule);
            AddLinterRule(impossibleNodeRule);
            AddLinterRule(graphModifiedRule);

            // Called only after every rule has been added, so the base class sees the full rule
            // set.
            base.Ready(rp);

            OnLinterLinkToWorkspace += OnLinterLinked;
            OnLinterUnlinkFromWorkspace += OnLinterUnlinked;
            GenerativeDesignViewExtension.ShutDownStarted += UnloadGraphModel;
        }

        public override void Shutdown()
        {}

        /// <summary>
        /// Also compared against each ExtensionGuid in the saved file by OnWorkspaceSaving, so
        /// changing it stops earlier saved study settings from being found.
        /// </summary>
        public override string UniqueId => "DFBD9CC0-DB40-457A-939E-8C8555555A9D";

        public override string Name => extensionName;

        public override void Dispose()
        {
            OnLinterLinkToWorkspace -= OnLinterLinked;
            OnLinterUnlinkFromWorkspace -= OnLinterUnlinked;

            base.Dispose();
        }

        #region linter related methods

        /// <summary>
        /// Handlers are attached only for a home workspace, but LoadGraphModel still runs, and it
        /// skips custom node workspaces itself. Each call adds one more subscription, so calls are
        /// meant to pair with OnLinterUnlinked.
        /// </summary>
        internal void OnLinterLinked()
        {
            // Don't update the linter if we are still loading the workspace
            if (OpenFileInProgress)
            { return; }

            // Only do this if we're inspecting the graph we are running
            if (ReadyParamsRef.CurrentWorkspaceModel is HomeWorkspaceModel currentWorkspace)
            {
                currentWorkspace.RunSettings.PropertyChanged += OnRunSettingsPropertyChanged;
                currentWorkspace.EvaluationCompleted += OnEvaluationCompleted;
            }
            LoadGraphModel();
        }

        /// <summary>
        /// Detaches from whichever workspace is current at unlink time and then drops the graph
        /// model.
        /// </summary>
        private void OnLinterUnlinked()
        {
            // Only do this if we're inspecting the graph we are running
            if (ReadyParamsRef.CurrentWorkspaceModel is HomeWorkspaceModel currentWorkspace)
            {
                currentWorkspace.RunSettings.PropertyChanged -= OnRunSettingsPropertyChanged;
                currentWorkspace.EvaluationCompleted -= OnEvaluationCompleted;
            }
            UnloadGraphModel();
        }

        // It might be better to just compare the current graph in some way to the last run graph-infos file
        // but this will do for a start
        private void OnRunSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other RunSettings properties do not affect whether the graph differs from its last
            // run.
            if (e.PropertyName != nameof(RunSettings.RunType))
                return;

            if (sender is not RunSettings rs)
                return;

            if (ReadyParamsRef.CurrentWorkspaceModel is not HomeWorkspaceModel currentWorkspace)
                return;

            // Switching to Manual while any node is modified gives Failed; switching to Automatic,
            // or to Manual with no modified nodes, gives Passed.
            var status = rs.RunType == RunType.Manual
                && NodesHaveBeenModified(currentWorkspace)
                ? RuleEvaluationStatusEnum.Failed
                : RuleEvaluationStatusEnum.Passed;

            // This is a graph-level result, so its set of node ids is left empty.
            var r = new GraphRuleEvaluationResult (graphModifiedRule.Id, status, graphModifiedRule.SeverityCode, new HashSet<string>());
            graphModifiedRule.OnRuleEvaluated(r);
        }

        /// <summary>
        /// Is true if at least one node reports IsModified, and false for a workspace with no
        /// nodes.
        /// </summary>
        bool NodesHaveBeenModified(WorkspaceModel currentWorkspaceModel)
                 => currentWorkspaceModel.Nodes.Any(nv => nv.IsModified);

        /// <summary>
        /// A finished run means the graph now matches what was run, so any earlier modified result
        /// is cleared.
        /// </summary>
        private void OnEvaluationCompleted(object sender, EvaluationCompletedEventArgs e)
        {
            var r = new GraphRuleEvaluationResult (graphModifiedRule.Id,RuleEvaluationStatusEnum.Passed, graphModifiedRule.SeverityCode, new HashSet<string>());
            graphModifiedRule.OnRuleEvaluated(r);
        }

        /// <summary>
        /// Each DynamoGraphNode added to CacheNodes is reported as Failed for the remember rule,
        /// and each one removed is reported as Passed. Items of other types are skipped. Reset,
        /// Replace and Move actions are ignored, so they leave earlier results in place.
        /// </summary>
        private void OnCacheNodesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var item in e.NewItems)
                    {
                        if (item is GenerativeDesign.Dynamo.GraphModel.DynamoGraphModel.DynamoGraphNode node)
                        {
                            // The result is keyed by the node's GUID string so it attaches to that
                            // one node; a later removal posts Passed under the same key.
                            var r = new NodeRuleEvaluationResult(rememberNodeRule.Id, RuleEvaluationStatusEnum.Failed, rememberNodeRule.SeverityCode, $"{node.Value.GUID}");
                            rememberNodeRule.OnRuleEvaluated(r);
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var item in e.OldItems)
                    {
                        if (item is GenerativeDesign.Dynamo.GraphModel.DynamoGraphModel.DynamoGraphNode node)
                        {
                            var r = new NodeRuleEvaluationResult(rememberNodeRule.Id, RuleEvaluationStatusEnum.Passed, rememberNodeRule.SeverityCode, $"{node.Value.GUID}");
                            rememberNodeRule.OnRuleEvaluated(r);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Follows the same add-fails, remove-passes pattern as the cache handler, but for
        /// ImpossibleNodes and the impossible-node rule.
        /// </summary>
        private void OnImpossibleNodesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var item in e.NewItems)
                    {
                        if (item is GenerativeDesign.Dynamo.GraphModel.DynamoGraphModel.DynamoGraphNode node)
                        {
                            var r = new NodeRuleEvaluationResult(impossibleNodeRule.Id, RuleEvaluationStatusEnum.Failed, impossibleNodeRule.SeverityCode, $"{node.Value.GUID}");
                            impossibleNodeRule.OnRuleEvaluated(r);
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var item in e.OldItems)
                    {
                        if (item is GenerativeDesign.Dynamo.GraphModel.DynamoGraphModel.DynamoGraphNode node)
                        {
                            var r = new NodeRuleEvaluationResult(impossibleNodeRule.Id, RuleEvaluationStatusEnum.Passed, impossibleNodeRule.SeverityCode, $"{node.Value.GUID}");
                            impossibleNodeRule.OnRuleEvaluated(r);
                        }
                    }
                    break;
            }
        }

        #endregion


        #region Custom Node

        /// <summary>
        /// Returns the node info found by GUID and name, or null when the lookup fails; the
        /// definition that is also found is not used.
        /// </summary>
        internal static CustomNodeInfo GetCustomNodeInfo(Function customNode)
        {
            if (customNodeManager.TryGetCustomNodeData(customNode.GUID, customNode.Name, false, out var definition, out var nodeInfo))
            {
                return nodeInfo;
            }
            else
            { 
                return null; 
            }
        }

        /// <summary>
        /// Is true when the manager finds a function workspace for the definition's FunctionId.
        /// </summary>
        internal static bool CustomDefinitionWorkspaceExists(CustomNodeDefinition definition)
        {
            return customNodeManager.TryGetFunctionWorkspace(definition.FunctionId, false, out _);
        }

        #endregion

        #region Graph Model

        private void LoadGraphModel()
        {
            // Unloading first keeps at most one model, with one set of handlers, live at a time.
            if (dynamoGraphModel != null)
            { UnloadGraphModel(); }

            if (ReadyParamsRef.CurrentWorkspaceModel is CustomNodeWorkspaceModel)
            {
                // Custom node workspace should only respond when we inspect a workspace.
                // it is better to add designScript for a custom node after the graph has been finalized.
                return;
            }

            dynamoGraphModel = new DynamoGraphModel (null, ReadyParamsRef.CurrentWorkspaceModel as WorkspaceModel);
            // Handlers are attached before ConstructGraph so nodes added during construction
            // already produce rule results.
            dynamoGraphModel.CacheNodes.CollectionChanged += OnCacheNodesCollectionChanged;
            dynamoGraphModel.ImpossibleNodes.CollectionChanged += OnImpossibleNodesCollectionChanged;
            dynamoGraphModel.ConstructGraph();
            // Listeners are notified only after construction, so they receive a built model.
            OnGraphModelLoaded();
        }

        private void UnloadGraphModel()
        {
            if (dynamoGraphModel == null)
            { return; }

            // Listeners are told before the handlers are detached and the model is disposed.
            OnGraphModelUnloaded();
            dynamoGraphModel.CacheNodes.CollectionChanged -= OnCacheNodesCollectionChanged;
            dynamoGraphModel.ImpossibleNodes.CollectionChanged -= OnImpossibleNodesCollectionChanged;
            dynamoGraphModel.Dispose();
            dynamoGraphModel = null;
        }

        #endregion

        #region Graph Event

        internal static event Action<DynamoGraphModel> GraphModelLoaded;

        /// <summary>
        /// Unlike GraphModelLoaded, this is a plain delegate field, so assigning to it with =
        /// replaces any earlier handler.
        /// </summary>
        internal static Action GraphModelUnloaded;

        private void OnGraphModelLoaded()
        { GraphModelLoaded?.Invoke(dynamoGraphModel); }

        private void OnGraphModelUnloaded()
        { GraphModelUnloaded?.Invoke(); }

        #endregion

        private readonly string DefaultStudySettingsKey = "DefaultStudySettings";
        /// <summary>
        /// A pending value used only when the save data lacks the settings key; it is cleared once
        /// used.
        /// </summary>
        internal string existingDefaultStudySettings;
        public void OnWorkspaceOpen(Dictionary<string, string> extensionData)
        { }

        /// <summary>
        /// Does nothing while the extension is inactive. Otherwise it reads the workspace file as
        /// it is on disk before this save and looks for the ExtensionWorkspaceData entry whose
        /// ExtensionGuid matches UniqueId. If more than one entry matches, the last one wins.
        /// </summary>
        public void OnWorkspaceSaving(Dictionary<string, string> extensionData, SaveContext saveContext)
        {
            if (IsActive == false)
            { return; }
            string defaultStudySettings = "";
            // Any failure, such as a missing file, invalid JSON or a missing Data key, is
            // swallowed and leaves whatever value was read so far.
            try
            {
                var fileContent = File.ReadAllText(ReadyParamsRef.CurrentWorkspaceModel.FileName);
                var workspaceJson = JObject.Parse(fileContent);
                var extensionWorkSpaceData = workspaceJson["ExtensionWorkspaceData"];
                if (extensionWorkSpaceData != null)
                {
                    var array = extensionWorkSpaceData.Children().ToList();
                    foreach (var item in array)
                    {
                        var guid = item["ExtensionGuid"];
                        if(guid.ToString() == UniqueId)
                        {
                            defaultStudySettings = item["Data"][DefaultStudySettingsKey].ToString();
                        }
                    }
                }
                // Line breaks are stripped, so a multi-line JSON value is stored as a single line.
                defaultStudySettings = defaultStudySettings.Replace("\n","").Replace("\r","");
            }
            catch { }
            
            // An existing entry is overwritten only by a non-empty value from the file. A missing
            // entry takes the pending value, or else the file value, which is an empty string when
            // nothing was found.
            if (extensionData.ContainsKey(DefaultStudySettingsKey))
            {
                if (string.IsNullOrEmpty(defaultStudySettings) == false)
                    extensionData[DefaultStudySettingsKey] = defaultStudySettings;
            }
            else
            {
                extensionData[DefaultStudySettingsKey] = existingDefaultStudySettings ?? defaultStudySettings;
                existingDefaultStudySettings = null;
            }
        }
    }
}
