using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Filename = CoreNodeModels.Input.Filename;
using Dynamo.Core;
using Dynamo.Graph.Nodes.CustomNodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Interfaces;
using Dynamo.Logging;
using Dynamo.Models;
using GenerativeDesign.Dynamo.PackAndGo.Enums;
using CustomNodeDefinition = Dynamo.CustomNodeDefinition;

namespace GenerativeDesign.Dynamo.PackAndGo.Enums
{
    /// <summary>
    /// The user's answer to installing a graph's dependencies.
    /// </summary>
    public enum DependenciesResolveType
    {
        Install,
        Cancel
    }
}

namespace GenerativeDesign.Dynamo.PackAndGo
{
    /// <summary>
    /// Pack and Go: writes a graph's dependencies (custom node definitions and, on request, referenced files)
    /// in a folder beside it, and offers to install the dependencies of a graph being opened.
    /// </summary>
    public class PackAndGoManager : IDisposable
    {
        private const string DependenciesDirectorySuffix = "_Dependencies";

        private readonly CustomNodeManager customNodeManager;
        private readonly IPathManager pathManager;
        private readonly DynamoLogger logger;

        public PackAndGoManager(DynamoModel dynamoModel, CustomNodeManager customNodeManager, IPreferences preferences, IPathManager pathManager, DynamoLogger logger)
        {
            this.customNodeManager = customNodeManager;
            this.pathManager = pathManager;
            this.logger = logger;
        }

        /// <summary>
        /// Asks whether to install the dependencies of the graph being opened.
        /// </summary>
        public Func<DependenciesResolveType> OnResolveDependencies { get; set; }

        /// <summary>
        /// Called when the dependencies could not be installed.
        /// </summary>
        public Action OnResolveDependenciesFail { get; set; }

        internal static string DependenciesDirectoryPath(string dynPath)
            => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dynPath)), Path.GetFileNameWithoutExtension(dynPath) + DependenciesDirectorySuffix);

        /// <summary>
        /// The graph's dependencies folder, or null when it has none.
        /// </summary>
        public string GetDependenciesDirectory(string dynPath)
        {
            var directory = DependenciesDirectoryPath(dynPath);
            return Directory.Exists(directory) ? directory : null;
        }

        /// <summary>
        /// Writes the dependencies folder beside the saved graph: the custom node definitions it uses
        /// and, with includeFiles, the files its file path nodes reference.
        /// </summary>
        public void Export(WorkspaceModel workspace, bool includeFiles)
        {
            if (string.IsNullOrEmpty(workspace?.FileName))
                return;

            var files = CustomNodeFiles(workspace).ToList();
            if (includeFiles)
            {
                files.AddRange(workspace.Nodes.OfType<Filename>().Select(node => node.Value).Where(File.Exists));
            }
            if (files.Count == 0)
                return;

            var directory = DependenciesDirectoryPath(workspace.FileName);
            Directory.CreateDirectory(directory);
            foreach (var file in files.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                File.Copy(file, Path.Combine(directory, Path.GetFileName(file)), true);
                logger.Log($"Pack and Go: {file} saved to {directory}");
            }
        }

        /// <summary>
        /// The definition files of the custom nodes the workspace uses, and of those they use.
        /// </summary>
        private IEnumerable<string> CustomNodeFiles(WorkspaceModel workspace)
        {
            var definitions = new HashSet<Guid>();
            var pending = new Stack<CustomNodeDefinition>(workspace.Nodes.OfType<Function>().Select(function => function.Definition));
            while (pending.Count > 0)
            {
                var definition = pending.Pop();
                if (!definitions.Add(definition.FunctionId))
                    continue;
                if (customNodeManager.TryGetCustomNodeData(definition.FunctionId, definition.DisplayName, false, out _, out var info))
                    yield return info.Path;
                foreach (var dependency in definition.Dependencies)
                    pending.Push(dependency);
            }
        }

        /// <summary>
        /// Offers to install the custom node definitions of the graph's dependencies folder that the
        /// user's definitions folder lacks or holds with other content.
        /// </summary>
        public void CheckIfWorkspaceHasExistingDependenciesAndResolve(string dynPath)
        {
            if (string.IsNullOrEmpty(dynPath))
                return;
            var directory = GetDependenciesDirectory(dynPath);
            if (directory == null)
                return;

            var definitionsDirectory = pathManager.DefaultUserDefinitions;
            var missing = Directory.GetFiles(directory, "*.dyf").Where(file =>
            {
                var installed = Path.Combine(definitionsDirectory, Path.GetFileName(file));
                return !File.Exists(installed) || !File.ReadAllBytes(installed).SequenceEqual(File.ReadAllBytes(file));
            }).ToList();

            if (missing.Count == 0 || OnResolveDependencies?.Invoke() != DependenciesResolveType.Install)
                return;

            try
            {
                Directory.CreateDirectory(definitionsDirectory);
                foreach (var file in missing)
                {
                    var installed = Path.Combine(definitionsDirectory, Path.GetFileName(file));
                    File.Copy(file, installed, true);
                    customNodeManager.AddUninitializedCustomNode(installed, false, out _);
                    logger.Log($"Pack and Go: {file} installed to {definitionsDirectory}");
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                logger.Log("Pack and Go: " + e.Message);
                OnResolveDependenciesFail?.Invoke();
            }
        }

        public void Dispose()
        {
            OnResolveDependencies = null;
            OnResolveDependenciesFail = null;
        }
    }
}
