// Stand-in for Dynamo's model and extension host (DynamoCore): DynamoModel with its commands, events,
// scheduler and logger, the path manager, and the extension loading and storage that Dynamo does
// for an extension; written from what the Generative Design extension calls, not Dynamo's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Dynamo.Core;
using Dynamo.Extensions;
using Dynamo.Graph;
using Dynamo.Graph.Workspaces;
using Dynamo.Interfaces;
using Dynamo.Linting;
using Dynamo.Logging;
using Newtonsoft.Json.Linq;

namespace Dynamo.Interfaces
{
    public interface IPreferences { }

    public interface IPathManager
    {
        /// <summary>The folder of the user's custom node definitions.</summary>
        string DefaultUserDefinitions { get; }
    }

    public class PreferenceSettings : IPreferences { }

    public class PathManager : IPathManager
    {
        public PathManager(string defaultUserDefinitions) => DefaultUserDefinitions = defaultUserDefinitions;
        public string DefaultUserDefinitions { get; }
    }
}

namespace Dynamo.Logging
{
    public class DynamoLogger
    {
        private readonly StringBuilder log = new StringBuilder();
        public string LogText => log.ToString();

        public void Log(string message)
        {
            log.AppendLine(message);
            Console.WriteLine(message);
        }
    }

    public static class LogMessage
    {
        /// <summary>
        /// Writes the text straight to standard error and returns nothing, whereas Dynamo's
        /// LogMessage.Error only builds a message object that a log source must then raise to be
        /// logged.
        /// </summary>
        public static void Error(string message) => Console.Error.WriteLine(message);
    }

    /// <summary>Usage analytics: nothing is sent from this stand-in.</summary>
    public static class Analytics
    {
        public static void TrackCommandEvent(string name, string description, int? value) { }
    }
}

namespace Dynamo.Core
{
    /// <summary>Counts the runs in progress; a run is done synchronously.</summary>
    public class DynamoScheduler
    {
        private int running;
        public bool HasPendingTasks => running > 0;
        internal void Begin() => running++;
        internal void End() => running--;
    }
}

namespace Dynamo.Models
{
    public class DynamoModel
    {
        private WorkspaceModel currentWorkspace;

        public DynamoModel(string userDefinitionsFolder)
        {
            PathManager = new PathManager(userDefinitionsFolder);
            CustomNodeManager.AddUninitializedCustomNodesInPath(userDefinitionsFolder);
            LinterManager = new LinterManager(this);
            currentWorkspace = NewHomeWorkspace();
        }

        public static string Version => typeof(DynamoModel).Assembly.GetName().Version.ToString();

        public event Action<RecordableCommand> CommandStarting;
        public event Action<RecordableCommand> CommandCompleted;
        public event Action<WorkspaceModel> WorkspaceSaved;
        public event Action<IWorkspaceModel> WorkspaceRemoved;
        public event Action<IWorkspaceModel> WorkspaceCleared;
        public event Action<DynamoModel> ShutdownStarted;
        public event Action<IWorkspaceModel> CurrentWorkspaceChanged;

        public bool CLIMode { get; set; }
        public WorkspaceModel CurrentWorkspace => currentWorkspace;
        public DynamoScheduler Scheduler { get; } = new DynamoScheduler();
        public CustomNodeManager CustomNodeManager { get; } = new CustomNodeManager();
        public DynamoLogger Logger { get; } = new DynamoLogger();
        public ExtensionManager ExtensionManager { get; } = new ExtensionManager();
        public LinterManager LinterManager { get; }
        public IPathManager PathManager { get; }
        public IPreferences Preferences { get; } = new PreferenceSettings();

        public StartupParams StartupParams => new StartupParams(this);

        /// <summary>Adds an extension and calls its Startup and Ready, as Dynamo does once it is ready.</summary>
        public void AddExtension(IExtension extension)
        {
            ExtensionManager.Add(extension);
            extension.Startup(StartupParams);
            extension.Ready(new ReadyParams(this));
        }

        public void ExecuteCommand(RecordableCommand command)
        {
            CommandStarting?.Invoke(command);
            command.ExecuteCore(this);
            CommandCompleted?.Invoke(command);
        }

        public void OpenFileFromPath(string path)
        {
            var workspace = DynFile.Open(path, CustomNodeManager);
            if (workspace is HomeWorkspaceModel home)
                home.Scheduler = Scheduler;
            LinterManager.UnlinkWorkspace();
            var old = currentWorkspace;
            currentWorkspace = workspace;
            WorkspaceRemoved?.Invoke(old);
            WorkspaceCleared?.Invoke(old);
            foreach (var extension in ExtensionManager.Extensions.OfType<IExtensionStorageAccess>())
            {
                workspace.ExtensionData.TryGetValue(((IExtension)extension).UniqueId, out var data);
                extension.OnWorkspaceOpen(new Dictionary<string, string>(data ?? new Dictionary<string, string>()));
            }
            LinterManager.LinkWorkspace(workspace.LinterId);
            CurrentWorkspaceChanged?.Invoke(workspace);
        }

        /// <summary>Saves the workspace as a .dyn file with its extensions' data and its active linter.</summary>
        public void SaveWorkspace(WorkspaceModel workspace, string path)
        {
            var extensionData = new JArray();
            foreach (var extension in ExtensionManager.Extensions.OfType<IExtensionStorageAccess>())
            {
                var id = ((IExtension)extension).UniqueId;
                workspace.ExtensionData.TryGetValue(id, out var existing);
                var data = new Dictionary<string, string>(existing ?? new Dictionary<string, string>());
                extension.OnWorkspaceSaving(data, SaveContext.File);
                workspace.ExtensionData[id] = data;
                extensionData.Add(new JObject
                {
                    ["ExtensionGuid"] = id, ["Name"] = ((IExtension)extension).Name, ["Version"] = Version, ["Data"] = JObject.FromObject(data)
                });
            }
            var json = DynFile.ToJson(workspace);
            json["ExtensionWorkspaceData"] = extensionData;
            if (workspace == currentWorkspace && LinterManager.ActiveLinter != null)
            {
                workspace.LinterId = LinterManager.ActiveLinter.Id;
                json["Linting"] = new JObject
                {
                    ["activeLinter"] = LinterManager.ActiveLinter.Name,
                    ["activeLinterId"] = LinterManager.ActiveLinter.Id,
                    ["errorCount"] = LinterManager.RuleEvaluationResults.Count
                };
            }
            File.WriteAllText(path, json.ToString());
            workspace.FileName = Path.GetFullPath(path);
            workspace.HasUnsavedChanges = false;
            WorkspaceSaved?.Invoke(workspace);
        }

        public void ShutDown()
        {
            ShutdownStarted?.Invoke(this);
            foreach (var extension in ExtensionManager.Extensions)
                extension.Shutdown();
        }

        private HomeWorkspaceModel NewHomeWorkspace() => new HomeWorkspaceModel { Scheduler = Scheduler };

        public abstract class RecordableCommand
        {
            public void Execute(DynamoModel dynamoModel) => dynamoModel.ExecuteCommand(this);
            protected internal abstract void ExecuteCore(DynamoModel dynamoModel);
        }

        public class OpenFileCommand : RecordableCommand
        {
            public OpenFileCommand(string filePath, bool forceManualExecutionMode = false)
            {
                FilePath = filePath;
                ForceManualExecutionMode = forceManualExecutionMode;
            }

            public string FilePath { get; }
            public bool ForceManualExecutionMode { get; }

            protected internal override void ExecuteCore(DynamoModel dynamoModel)
            {
                dynamoModel.OpenFileFromPath(FilePath);
                if (ForceManualExecutionMode && dynamoModel.CurrentWorkspace is HomeWorkspaceModel home)
                    home.RunSettings.RunType = RunType.Manual;
            }
        }

        /// <summary>Sets a named value of a node ("Value" for input nodes) and marks the node modified.</summary>
        public class UpdateModelValueCommand : RecordableCommand
        {
            public UpdateModelValueCommand(string modelGuid, string name, string value)
            {
                ModelGuid = Guid.Parse(modelGuid);
                Name = name;
                Value = value;
            }

            public Guid ModelGuid { get; }
            public string Name { get; }
            public string Value { get; }

            protected internal override void ExecuteCore(DynamoModel dynamoModel)
            {
                var node = dynamoModel.CurrentWorkspace.Nodes.FirstOrDefault(n => n.GUID == ModelGuid);
                if (node != null && node.UpdateValueCore(Name, Value))
                {
                    node.MarkNodeAsModified();
                    dynamoModel.CurrentWorkspace.HasUnsavedChanges = true;
                }
            }
        }
    }
}

namespace Dynamo.Extensions
{
    using Dynamo.Models;

    public interface IExtension : IDisposable
    {
        string UniqueId { get; }
        string Name { get; }
        void Startup(StartupParams sp);
        void Ready(ReadyParams sp);
        void Shutdown();
    }

    public interface IExtensionStorageAccess
    {
        void OnWorkspaceOpen(Dictionary<string, string> extensionData);
        void OnWorkspaceSaving(Dictionary<string, string> extensionData, SaveContext saveContext);
    }

    public interface IExtensionManager
    {
        IEnumerable<IExtension> Extensions { get; }
    }

    public class StartupParams
    {
        internal StartupParams(DynamoModel model)
        {
            CustomNodeManager = model.CustomNodeManager;
            LinterManager = model.LinterManager;
            PathManager = model.PathManager;
            Preferences = model.Preferences;
        }

        public ICustomNodeManager CustomNodeManager { get; }
        public LinterManager LinterManager { get; }
        public IPathManager PathManager { get; }
        public IPreferences Preferences { get; }
    }

    public class ReadyParams
    {
        private readonly DynamoModel model;
        internal ReadyParams(DynamoModel model) => this.model = model;
        public IWorkspaceModel CurrentWorkspaceModel => model.CurrentWorkspace;
    }

    public class ExtensionManager : IExtensionManager
    {
        private readonly List<IExtension> extensions = new List<IExtension>();
        public IEnumerable<IExtension> Extensions => extensions;

        public void Add(IExtension extension) => extensions.Add(extension);

        /// <summary>
        /// Loads an extension from its definition file (AssemblyPath, relative to the file, and TypeName):
        /// the assembly, then the type by reflection.
        /// </summary>
        public static T Load<T>(string definitionPath) where T : class
        {
            var definition = XElement.Load(definitionPath);
            var assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(definitionPath)), (string)definition.Element("AssemblyPath"));
            var assembly = Assembly.LoadFrom(assemblyPath);
            var type = assembly.GetType((string)definition.Element("TypeName"), true);
            return (T)Activator.CreateInstance(type, true);
        }
    }
}
