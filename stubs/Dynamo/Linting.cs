// Stand-in for Dynamo's graph linting (DynamoCore): linter extensions, node and graph rules, and the
// linter manager that runs the active linter on the current workspace and keeps the failing results
// a user sees; written from what the Generative Design extension calls, not Dynamo's own code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Dynamo.Extensions;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Linting.Interfaces;
using Dynamo.Linting.Rules;
using Dynamo.Models;

namespace Dynamo.Linting.Interfaces
{
    public enum RuleEvaluationStatusEnum { Passed, Failed }

    public enum SeverityCodesEnum { Warning, Error }

    public interface IRuleEvaluationResult
    {
        string RuleId { get; }
        RuleEvaluationStatusEnum Status { get; }
        SeverityCodesEnum SeverityCode { get; }
    }
}

namespace Dynamo.Linting.Rules
{
    public abstract class LinterRule
    {
        public abstract string Id { get; }
        public abstract SeverityCodesEnum SeverityCode { get; }
        public abstract string Description { get; }
        public abstract string CallToAction { get; }
        public abstract List<string> EvaluationTriggerEvents { get; }

        internal event Action<IRuleEvaluationResult> RuleEvaluated;

        public void OnRuleEvaluated(IRuleEvaluationResult result) => RuleEvaluated?.Invoke(result);

        /// <summary>Evaluates the rule afresh on the whole workspace.</summary>
        public abstract void InitializeBase(WorkspaceModel workspaceModel);

        internal abstract void Evaluate(WorkspaceModel workspaceModel, NodeModel node, string changedEvent);
    }

    public abstract class NodeLinterRule : LinterRule
    {
        protected abstract RuleEvaluationStatusEnum EvaluateFunction(NodeModel nodeModel, string changedEvent);
        protected abstract List<Tuple<RuleEvaluationStatusEnum, string>> InitFunction(WorkspaceModel workspaceModel);

        public override void InitializeBase(WorkspaceModel workspaceModel)
        {
            foreach (var result in InitFunction(workspaceModel))
                OnRuleEvaluated(new NodeRuleEvaluationResult(Id, result.Item1, SeverityCode, result.Item2));
        }

        internal override void Evaluate(WorkspaceModel workspaceModel, NodeModel node, string changedEvent)
            => OnRuleEvaluated(new NodeRuleEvaluationResult(Id, EvaluateFunction(node, changedEvent), SeverityCode, node.GUID.ToString()));
    }

    public abstract class GraphLinterRule : LinterRule
    {
        protected abstract Tuple<RuleEvaluationStatusEnum, HashSet<string>> EvaluateFunction(WorkspaceModel workspaceModel, string changedEvent);
        protected abstract List<Tuple<RuleEvaluationStatusEnum, HashSet<string>>> InitFunction(WorkspaceModel workspaceModel);

        public override void InitializeBase(WorkspaceModel workspaceModel)
        {
            var results = InitFunction(workspaceModel);
            if (results.Count == 0)
                OnRuleEvaluated(new GraphRuleEvaluationResult(Id, RuleEvaluationStatusEnum.Passed, SeverityCode, new HashSet<string>()));
            foreach (var result in results)
                OnRuleEvaluated(new GraphRuleEvaluationResult(Id, result.Item1, SeverityCode, result.Item2));
        }

        internal override void Evaluate(WorkspaceModel workspaceModel, NodeModel node, string changedEvent)
        {
            var result = EvaluateFunction(workspaceModel, changedEvent);
            OnRuleEvaluated(new GraphRuleEvaluationResult(Id, result.Item1, SeverityCode, result.Item2));
        }
    }

    public class NodeRuleEvaluationResult : IRuleEvaluationResult
    {
        public NodeRuleEvaluationResult(string ruleId, RuleEvaluationStatusEnum status, SeverityCodesEnum severityCode, string nodeId)
        { RuleId = ruleId; Status = status; SeverityCode = severityCode; NodeId = nodeId; }
        public string RuleId { get; }
        public RuleEvaluationStatusEnum Status { get; }
        public SeverityCodesEnum SeverityCode { get; }
        public string NodeId { get; }
    }

    public class GraphRuleEvaluationResult : IRuleEvaluationResult
    {
        public GraphRuleEvaluationResult(string ruleId, RuleEvaluationStatusEnum status, SeverityCodesEnum severityCode, HashSet<string> nodeIds)
        { RuleId = ruleId; Status = status; SeverityCode = severityCode; NodeIds = nodeIds; }
        public string RuleId { get; }
        public RuleEvaluationStatusEnum Status { get; }
        public SeverityCodesEnum SeverityCode { get; }
        public HashSet<string> NodeIds { get; }
    }
}

namespace Dynamo.Extensions
{
    /// <summary>An extension that is a linter: a set of rules that the LinterManager runs while it is the active linter.</summary>
    public abstract class LinterExtensionBase : IExtension
    {
        private readonly HashSet<LinterRule> linterRules = new HashSet<LinterRule>();

        public abstract string UniqueId { get; }
        public abstract string Name { get; }
        public bool IsActive { get; internal set; }
        public IEnumerable<LinterRule> LinterRules => linterRules;
        protected ReadyParams ReadyParamsRef { get; private set; }

        public event Action OnLinterLinkToWorkspace;
        public event Action OnLinterUnlinkFromWorkspace;

        public virtual void Startup(StartupParams sp) => sp.LinterManager.AddLinter(this);

        public virtual void Ready(ReadyParams rp) => ReadyParamsRef = rp;

        public virtual void Shutdown() { }

        public virtual void Dispose() { }

        protected void AddLinterRule(LinterRule rule) => linterRules.Add(rule);

        internal void RaiseLinkToWorkspace() => OnLinterLinkToWorkspace?.Invoke();

        internal void RaiseUnlinkFromWorkspace() => OnLinterUnlinkFromWorkspace?.Invoke();
    }
}

namespace Dynamo.Linting
{
    public class LinterExtensionDescriptor
    {
        public LinterExtensionDescriptor(string id, string name) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
    }

    public class LinterManager
    {
        private readonly DynamoModel model;
        private readonly Dictionary<string, LinterExtensionBase> linters = new Dictionary<string, LinterExtensionBase>();
        private WorkspaceModel linkedWorkspace;

        public LinterManager(DynamoModel model) => this.model = model;

        public ObservableCollection<LinterExtensionDescriptor> AvailableLinters { get; } = new ObservableCollection<LinterExtensionDescriptor>();
        public LinterExtensionDescriptor ActiveLinter { get; private set; }

        /// <summary>The failing results of the active linter's rules on the current workspace.</summary>
        public ObservableCollection<IRuleEvaluationResult> RuleEvaluationResults { get; } = new ObservableCollection<IRuleEvaluationResult>();

        internal void AddLinter(LinterExtensionBase linter)
        {
            linters[linter.UniqueId] = linter;
            AvailableLinters.Add(new LinterExtensionDescriptor(linter.UniqueId, linter.Name));
        }

        /// <summary>Makes a linter the active one on the current workspace; save marks the graph as changed.</summary>
        public void SetActiveLinter(LinterExtensionDescriptor descriptor, bool save = false)
        {
            if (ActiveLinter?.Id == descriptor?.Id)
                return;
            UnlinkWorkspace();
            ActiveLinter = descriptor;
            LinkWorkspace(null);
            if (save)
                model.CurrentWorkspace.HasUnsavedChanges = true;
        }

        internal void UnlinkWorkspace()
        {
            if (linkedWorkspace == null)
                return;
            var linter = linters[ActiveLinter.Id];
            linter.IsActive = false;
            linter.RaiseUnlinkFromWorkspace();
            foreach (var rule in linter.LinterRules)
                rule.RuleEvaluated -= OnRuleEvaluated;
            linkedWorkspace.NodeAdded -= OnNodeAdded;
            linkedWorkspace.NodeRemoved -= OnNodeRemoved;
            foreach (var node in linkedWorkspace.Nodes)
                node.PropertyChanged -= OnNodePropertyChanged;
            linkedWorkspace = null;
            RuleEvaluationResults.Clear();
        }

        /// <summary>Links the active linter to the current workspace, or first the one the opened file names.</summary>
        internal void LinkWorkspace(string fileLinterId)
        {
            if (fileLinterId != null && linters.ContainsKey(fileLinterId))
                ActiveLinter = AvailableLinters.First(d => d.Id == fileLinterId);
            if (ActiveLinter == null || !linters.TryGetValue(ActiveLinter.Id, out var linter))
                return;
            linkedWorkspace = model.CurrentWorkspace;
            linter.IsActive = true;
            foreach (var rule in linter.LinterRules)
                rule.RuleEvaluated += OnRuleEvaluated;
            linter.RaiseLinkToWorkspace();
            foreach (var rule in linter.LinterRules)
                rule.InitializeBase(linkedWorkspace);
            linkedWorkspace.NodeAdded += OnNodeAdded;
            linkedWorkspace.NodeRemoved += OnNodeRemoved;
            foreach (var node in linkedWorkspace.Nodes)
                node.PropertyChanged += OnNodePropertyChanged;
        }

        private IEnumerable<LinterRule> Rules => linters[ActiveLinter.Id].LinterRules;

        private void OnNodeAdded(NodeModel node)
        {
            node.PropertyChanged += OnNodePropertyChanged;
            foreach (var rule in Rules)
                rule.Evaluate(linkedWorkspace, node, nameof(WorkspaceModel.NodeAdded));
        }

        private void OnNodeRemoved(NodeModel node)
        {
            node.PropertyChanged -= OnNodePropertyChanged;
            var id = node.GUID.ToString();
            foreach (var result in RuleEvaluationResults.OfType<NodeRuleEvaluationResult>().Where(r => r.NodeId == id).ToList())
                RuleEvaluationResults.Remove(result);
            foreach (var rule in Rules.OfType<GraphLinterRule>())
                rule.Evaluate(linkedWorkspace, node, nameof(WorkspaceModel.NodeRemoved));
        }

        private void OnNodePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            foreach (var rule in Rules.Where(r => r.EvaluationTriggerEvents.Contains(e.PropertyName)))
                rule.Evaluate(linkedWorkspace, (NodeModel)sender, e.PropertyName);
        }

        private void OnRuleEvaluated(IRuleEvaluationResult result)
        {
            var nodeId = (result as NodeRuleEvaluationResult)?.NodeId;
            var old = RuleEvaluationResults.FirstOrDefault(r => r.RuleId == result.RuleId && (r as NodeRuleEvaluationResult)?.NodeId == nodeId);
            if (old != null)
                RuleEvaluationResults.Remove(old);
            if (result.Status == RuleEvaluationStatusEnum.Failed)
                RuleEvaluationResults.Add(result);
        }
    }
}
