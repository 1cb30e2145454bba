// Does Dynamo's part and no more: starts Dynamo (the stand-in), loads the Generative Design extension from
// its definition file, opens the graph given on the command line, makes "Generative Design" the active
// linter, prints its issues before and after a run, and saves the graph in place.
using System;
using System.IO;
using System.Linq;
using Dynamo.Extensions;
using Dynamo.Graph.Workspaces;
using Dynamo.Linting.Rules;
using Dynamo.Models;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <graph.dyn>");
    return 1;
}
var path = Path.GetFullPath(args[0]);
var model = new DynamoModel(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dynamo", "definitions"));
var extension = ExtensionManager.Load<LinterExtensionBase>(Path.Combine(AppContext.BaseDirectory, "GenerativeDesign_ExtensionDefinition.xml"));
model.AddExtension(extension);
model.ExecuteCommand(new DynamoModel.OpenFileCommand(path));

var linterManager = model.LinterManager;
linterManager.SetActiveLinter(linterManager.AvailableLinters.First(l => l.Name == "Generative Design"));
PrintIssues("Before the run");
((HomeWorkspaceModel)model.CurrentWorkspace).Run();
PrintIssues("After the run");
model.SaveWorkspace(model.CurrentWorkspace, path);
Console.WriteLine("Saved " + path);
return 0;

void PrintIssues(string title)
{
    var rules = extension.LinterRules.ToDictionary(r => r.Id);
    var results = linterManager.RuleEvaluationResults.GroupBy(r => r.RuleId).ToList();
    Console.WriteLine($"{title}: {results.Count} Generative Design issue(s)");
    foreach (var result in results)
    {
        var rule = rules[result.Key];
        var names = result.SelectMany(r => r is NodeRuleEvaluationResult n ? [n.NodeId] : ((GraphRuleEvaluationResult)r).NodeIds)
            .Select(id => model.CurrentWorkspace.Nodes.First(node => node.GUID.ToString() == id).Name);
        Console.WriteLine($"- {rule.Description} {rule.CallToAction}. Nodes: {string.Join(", ", names.DefaultIfEmpty("none"))}");
    }
}
