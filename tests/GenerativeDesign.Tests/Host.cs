/*
 * Provides the fixture every test uses: a temporary folder, a DynamoModel whose custom-node
 * definitions live in that folder, and the extension loaded from its definition XML and added to
 * the model. Dyn writes .dyn and .dyf JSON by hand, so tests control node types, ports, names and
 * input or output flags. Host opens those files through the model's OpenFileCommand. Failing turns
 * the linter manager's failed results into rule class names mapped to sorted node names. The
 * assembly attribute runs tests one at a time, as some tests change static state such as
 * DuplicateFileReferenceNamesRule.isEnabled or the stored PlayerServer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dynamo.Extensions;
using Dynamo.Graph.Workspaces;
using Dynamo.Linting.Interfaces;
using Dynamo.Linting.Rules;
using Dynamo.Models;
using GenerativeDesign.Dynamo.ViewExtension;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenerativeDesign.Tests
{
    /// <summary>Dynamo (the stand-in) with the GD extension loaded from its definition file, in a folder of its own.</summary>
    internal sealed class Host : IDisposable
    {
        public Host()
        {
            // Each Host gets a fresh directory, which Dispose removes with everything in it.
            Folder = Directory.CreateTempSubdirectory("gd-tests").FullName;
            Directory.CreateDirectory(Definitions);
            // The definitions folder is created before the model is constructed over it.
            Model = new DynamoModel(Definitions);
            // The definition file is looked up beside the test binaries.
            Extension = ExtensionManager.Load<GenerativeDesignExtension>(Path.Combine(AppContext.BaseDirectory, "GenerativeDesign_ExtensionDefinition.xml"));
            Model.AddExtension(Extension);
        }

        public string Folder { get; }
        public string Definitions => Path.Combine(Folder, "definitions");
        public DynamoModel Model { get; }
        public GenerativeDesignExtension Extension { get; }
        /// <summary>
        /// The cast throws if the current workspace is not a home workspace.
        /// </summary>
        public HomeWorkspaceModel Workspace => (HomeWorkspaceModel)Model.CurrentWorkspace;

        /// <summary>Picks "Generative Design" in Graph Status, as a user does.</summary>
        public void Activate()
            => Model.LinterManager.SetActiveLinter(Model.LinterManager.AvailableLinters.Single(l => l.Name == "Generative Design"));

        public HomeWorkspaceModel Open(string path)
        {
            // Returns whatever workspace is current after the command, which is not necessarily
            // the named file if opening it fails.
            Model.ExecuteCommand(new DynamoModel.OpenFileCommand(path));
            return Workspace;
        }

        public HomeWorkspaceModel OpenActive(Dyn graph)
        {
            Activate();
            // Each OpenActive call overwrites the same graph.dyn in the folder.
            return Open(graph.Save(Path.Combine(Folder, "graph.dyn")));
        }

        /// <summary>The failing results a user sees: rule type name to the names of its nodes.</summary>
        public Dictionary<string, string[]> Failing()
        {
            // Maps each rule Id to its instance so results can be grouped by the rule's class
            // name; a failed result from a rule outside the extension would throw here.
            var rules = Extension.LinterRules.ToDictionary(r => r.Id);
            return Model.LinterManager.RuleEvaluationResults
                .Where(r => r.Status == RuleEvaluationStatusEnum.Failed)
                .GroupBy(r => rules[r.RuleId].GetType().Name)
                .ToDictionary(g => g.Key, g => g.SelectMany(r => r is NodeRuleEvaluationResult n ? [n.NodeId] : ((GraphRuleEvaluationResult)r).NodeIds)
                    .Select(id => Workspace.Nodes.First(node => node.GUID.ToString() == id).Name).OrderBy(n => n).ToArray());
        }

        public void Dispose() => Directory.Delete(Folder, true);
    }

    internal static class WorkspaceExtensions
    {
        /// <summary>
        /// Last returns the most recently added node when names repeat, such as the second "Size"
        /// slider in LinterTests.
        /// </summary>
        public static global::Dynamo.Graph.Nodes.NodeModel Node(this WorkspaceModel workspace, string name) => workspace.Nodes.Last(n => n.Name == name);
    }

    /// <summary>Writes a .dyn (or .dyf) file.</summary>
    internal sealed class Dyn
    {
        /// <summary>
        /// The type names carry no assembly; Node appends ", Dynamo" when it writes ConcreteType.
        /// </summary>
        public const string IntegerSlider = "CoreNodeModels.Input.IntegerSlider", IntegerSlider64Bit = "CoreNodeModels.Input.IntegerSlider64Bit",
            DoubleSlider = "CoreNodeModels.Input.DoubleSlider", Number = "CoreNodeModels.Input.DoubleInput", String = "CoreNodeModels.Input.StringInput",
            Boolean = "CoreNodeModels.Input.BoolSelector", FilePath = "CoreNodeModels.Input.Filename", DirectoryPath = "CoreNodeModels.Input.Directory",
            DropDown = "CoreNodeModels.CustomSelection", Selection = "CoreNodeModels.ElementSelection", Watch = "CoreNodeModels.Watch",
            Gate = "CoreNodeModels.Logic.Gate", Function = "Dynamo.Graph.Nodes.ZeroTouch.DSFunction", CustomNode = "Dynamo.Graph.Nodes.CustomNodes.Function";

        private readonly JObject json;
        /// <summary>
        /// Maps each name to its node JSON so Connect can find ports; a repeated name replaces the
        /// entry, so later connections use the newest node.
        /// </summary>
        private readonly Dictionary<string, JObject> nodes = new Dictionary<string, JObject>();

        public Dyn(string name = "Graph", Guid? customNodeId = null)
        {
            // A non-null customNodeId both fixes Uuid and sets IsCustomNode, which is what makes
            // the written file a custom-node definition.
            json = new JObject
            {
                ["Uuid"] = (customNodeId ?? Guid.NewGuid()).ToString(), ["IsCustomNode"] = customNodeId != null, ["Name"] = name,
                ["Nodes"] = new JArray(), ["Connectors"] = new JArray(), ["View"] = new JObject { ["NodeViews"] = new JArray() }
            };
        }

        /// <summary>Adds a node named name with one input and one output port; values are its JSON properties.</summary>
        public Dyn Node(string type, string name, object values = null, bool input = false, bool output = false)
        {
            var node = new JObject
            {
                ["ConcreteType"] = type + ", Dynamo", ["Id"] = Guid.NewGuid().ToString(),
                ["Inputs"] = new JArray(new JObject { ["Id"] = Guid.NewGuid().ToString() }),
                ["Outputs"] = new JArray(new JObject { ["Id"] = Guid.NewGuid().ToString() })
            };
            // Merge lets values add or override any property, including Id, Inputs or Outputs.
            if (values != null)
                node.Merge(JObject.FromObject(values));
            nodes[name] = node;
            ((JArray)json["Nodes"]).Add(node);
            ((JArray)json["View"]["NodeViews"]).Add(new JObject { ["Id"] = node["Id"], ["Name"] = name, ["IsSetAsInput"] = input, ["IsSetAsOutput"] = output });
            return this;
        }

        public Dyn Connect(string from, string to)
        {
            ((JArray)json["Connectors"]).Add(new JObject { ["Start"] = nodes[from]["Outputs"][0]["Id"], ["End"] = nodes[to]["Inputs"][0]["Id"] });
            return this;
        }

        public Dyn With(string property, JToken value)
        {
            json[property] = value;
            return this;
        }

        public string Save(string path)
        {
            File.WriteAllText(path, json.ToString());
            return path;
        }
    }
}
