/*
 * Checks pack-and-go with PackAndGoManager. On save it copies a graph's custom-node definitions,
 * and on request its referenced files, into a dependencies folder beside the graph. On open it
 * offers to install definitions from such a folder into the definitions path. Tests wire the
 * manager to the Host's model parts, once with a different path manager, and drive it through
 * WorkspaceSaved and the OnResolveDependencies and OnResolveDependenciesFail callbacks. The last
 * test reads a Study.info file from a folder.
 */
using System;
using System.IO;
using System.Linq;
using Dynamo.Graph.Workspaces;
using Dynamo.Interfaces;
using GenerativeDesign.Dynamo.PackAndGo;
using GenerativeDesign.Dynamo.PackAndGo.Enums;
using GenerativeDesign.Dynamo.PackAndGo.Studies;
using Xunit;

namespace GenerativeDesign.Tests
{
    public class PackAndGoTests
    {
        /// <summary>
        /// Builds a manager over the Host's model; passing pathManager swaps only the path manager,
        /// and therefore where definitions are installed.
        /// </summary>
        private static PackAndGoManager Manager(Host host, IPathManager pathManager = null)
            => new PackAndGoManager(host.Model, host.Model.CustomNodeManager, host.Model.Preferences, pathManager ?? host.Model.PathManager, host.Model.Logger);

        /// <summary>
        /// Lists file names only, sorted ordinally and joined with commas.
        /// </summary>
        private static string Listing(string directory) => string.Join(",", Directory.GetFiles(directory).Select(Path.GetFileName).Order(StringComparer.Ordinal));

        [Fact]
        public void SavingWritesTheCustomNodesAndOnRequestTheReferencedFilesBesideTheGraph()
        {
            using var host = new Host();
            var inner = Guid.NewGuid();
            new Dyn("Inner", inner).Node(Dyn.Number, "One", new { InputValue = "1" }).Save(Path.Combine(host.Definitions, "Inner.dyf"));
            var outer = Guid.NewGuid();
            new Dyn("Outer", outer).Node(Dyn.CustomNode, "Inner", new { FunctionSignature = inner }).Save(Path.Combine(host.Definitions, "Outer.dyf"));
            host.Model.CustomNodeManager.AddUninitializedCustomNodesInPath(host.Definitions);
            var data = Path.Combine(host.Folder, "data.csv");
            File.WriteAllText(data, "1,2");
            var manager = Manager(host);
            var includeFiles = false;
            // Every save exports; includeFiles is captured by the handler, so changing it affects
            // the next save.
            host.Model.WorkspaceSaved += workspace => manager.Export(workspace, includeFiles);

            // The starting workspace has never been saved, so exporting it, even with files,
            // creates no _Dependencies folder.
            manager.Export(host.Workspace, true);
            Assert.DoesNotContain(Directory.GetDirectories(host.Folder), d => d.EndsWith("_Dependencies"));

            var ws = host.Open(new Dyn().Node(Dyn.CustomNode, "Outer", new { FunctionSignature = outer })
                .Node(Dyn.FilePath, "Data", new { InputValue = data }).Save(Path.Combine(host.Folder, "Study.dyn")));
            host.Model.SaveWorkspace(ws, Path.Combine(host.Folder, "Plain.dyn"));
            // Inner is exported along with Outer, which references it, though the graph names only
            // Outer; data.csv is left out while includeFiles is false.
            Assert.Equal("Inner.dyf,Outer.dyf", Listing(manager.GetDependenciesDirectory(Path.Combine(host.Folder, "Plain.dyn"))));

            includeFiles = true;
            host.Model.SaveWorkspace(ws, ws.FileName);
            // With includeFiles true, saving under Study.dyn also copies data.csv.
            Assert.Equal("Inner.dyf,Outer.dyf,data.csv", Listing(manager.GetDependenciesDirectory(ws.FileName)));
            // Export logs the definitions it copies.
            Assert.Contains("Outer.dyf", host.Model.Logger.LogText);
        }

        [Fact]
        public void OpeningAGraphOffersToInstallTheDependenciesTheUserLacks()
        {
            using var host = new Host();
            var graph = new Dyn().Save(Path.Combine(host.Folder, "Study.dyn"));
            var id = Guid.NewGuid();
            // Study_Dependencies beside Study.dyn holds Shared.dyf, which the definitions folder
            // lacks.
            new Dyn("Shared", id).Save(Path.Combine(Directory.CreateDirectory(Path.Combine(host.Folder, "Study_Dependencies")).FullName, "Shared.dyf"));
            var asked = 0;
            var answer = DependenciesResolveType.Cancel;
            var failed = false;
            var manager = Manager(host);
            manager.OnResolveDependencies = () => { asked++; return answer; };

            // Other.dyn has no dependencies folder, so the callback is never asked.
            manager.CheckIfWorkspaceHasExistingDependenciesAndResolve(new Dyn().Save(Path.Combine(host.Folder, "Other.dyn")));
            Assert.Equal(0, asked);

            // The Cancel answer leaves the definitions folder empty.
            manager.CheckIfWorkspaceHasExistingDependenciesAndResolve(graph);
            Assert.Equal(1, asked);
            Assert.Empty(Directory.GetFiles(host.Definitions));

            // A file sits where the failing manager's definitions path points, so installing there
            // fails and OnResolveDependenciesFail runs.
            var blocked = Path.Combine(host.Folder, "not-a-folder");
            File.WriteAllText(blocked, "");
            var failing = Manager(host, new PathManager(blocked));
            failing.OnResolveDependencies = () => DependenciesResolveType.Install;
            failing.OnResolveDependenciesFail = () => failed = true;
            failing.CheckIfWorkspaceHasExistingDependenciesAndResolve(graph);
            Assert.True(failed);

            answer = DependenciesResolveType.Install;
            // Install copies Shared.dyf into the definitions folder and registers it, so its
            // workspace can be found by id.
            manager.CheckIfWorkspaceHasExistingDependenciesAndResolve(graph);
            Assert.Equal("Shared.dyf", Listing(host.Definitions));
            Assert.True(host.Model.CustomNodeManager.TryGetFunctionWorkspace(id, false, out _));

            // With Shared installed nothing is offered, so asked stays at 2: one from Cancel, one
            // from Install, and none from the separate failing manager.
            manager.CheckIfWorkspaceHasExistingDependenciesAndResolve(graph);
            Assert.Equal(2, asked);
        }

        [Fact]
        public void StudyInfoIsReadFromAnOlderStudysFolder()
        {
            using var host = new Host();
            // A folder without Study.info yields null.
            Assert.Null(Study.FindStudyInfo(host.Folder));

            // DefaultStudySettings is a JSON object in the file, read back as a token indexed by
            // key.
            File.WriteAllText(Path.Combine(host.Folder, "Study.info"), "{\"Description\":\"Towers\",\"DefaultStudySettings\":{\"Method\":\"Randomize\"}}");
            var info = Study.FindStudyInfo(host.Folder);
            Assert.Equal("Towers", info.Description);
            Assert.Equal("Randomize", (string)info.DefaultStudySettings["Method"]);
        }
    }
}
