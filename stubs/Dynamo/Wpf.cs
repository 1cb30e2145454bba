// Stand-in for Dynamo's WPF layer (DynamoCoreWpf): view extensions and their parameters, the Dynamo
// window and view models, message boxes and WPF resources; written from what the Generative Design
// view extension calls, not Dynamo's own code. It compiles here; WPF does not run here.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Dynamo.Extensions;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;

namespace Dynamo.Wpf.Properties
{
    public static class Resources
    {
        /// <summary>
        /// This stub returns fixed English text, while Dynamo's generated resource class looks the
        /// string up in its localized resources.
        /// </summary>
        public static string BrowserNodeNoFileSelected => "No file selected.";
    }
}

namespace Dynamo.Wpf.Utilities
{
    public static class MessageBoxService
    {
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
            => MessageBox.Show(owner, messageBoxText, caption, button, icon);
    }
}

namespace Dynamo.GraphMetadata
{
    public class GraphMetadataViewModel
    {
        public string GraphDescription { get; set; }
        public BitmapImage Thumbnail { get; set; }
    }
}

namespace Dynamo.ViewModels
{
    public class WorkspaceViewModel
    {
        public WorkspaceViewModel(WorkspaceModel model) => Model = model;
        public WorkspaceModel Model { get; }
    }

    public class DynamoViewModel
    {
        private WorkspaceViewModel currentSpaceViewModel;

        public DynamoViewModel(DynamoModel model)
        {
            Model = model;
            OpenIfSavedCommand = new DelegateCommand(p =>
            {
                if (!CurrentSpace.HasUnsavedChanges || AskUserToSaveWorkspaceOrCancel(CurrentSpace))
                    Open((DynamoModel.RecordableCommand)p);
            });
            OpenCommand = new DelegateCommand(p => Open(new DynamoModel.OpenFileCommand((string)p)));
        }

        /// <summary>Opens a graph; a graph that cannot be opened is logged, and the current one stays.</summary>
        private void Open(DynamoModel.RecordableCommand command)
        {
            try
            {
                Model.ExecuteCommand(command);
            }
            catch (Exception e)
            {
                Model.Logger.Log("Could not open the graph: " + e.Message);
            }
        }

        public DynamoModel Model { get; }
        public WorkspaceModel CurrentSpace => Model.CurrentWorkspace;
        public ICommand OpenIfSavedCommand { get; }
        public ICommand OpenCommand { get; }

        public WorkspaceViewModel CurrentSpaceViewModel
            => currentSpaceViewModel?.Model == CurrentSpace ? currentSpaceViewModel : currentSpaceViewModel = new WorkspaceViewModel(CurrentSpace);

        /// <summary>Asks whether to save the workspace's changes first; false when the user cancels.</summary>
        public bool AskUserToSaveWorkspaceOrCancel(WorkspaceModel workspace, bool allowCancel = true)
        {
            var answer = MessageBox.Show("Save the changes to " + workspace.Name + "?", "Dynamo",
                allowCancel ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo);
            // If the user answers Yes on a workspace with no file name, nothing is saved here and
            // the method still returns true. Dynamo shows a save dialog in that case first.
            if (answer == MessageBoxResult.Yes && workspace.FileName != null)
                Model.SaveWorkspace(workspace, workspace.FileName);
            return answer != MessageBoxResult.Cancel;
        }

        private class DelegateCommand : ICommand
        {
            private readonly Action<object> execute;
            public DelegateCommand(Action<object> execute) => this.execute = execute;
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter) => execute(parameter);
        }
    }
}

namespace Dynamo.Controls
{
    using Dynamo.Wpf.Extensions;

    public class DynamoView : Window
    {
        private readonly IViewExtensionManager viewExtensionManager;

        /// <summary>
        /// This stub only sets the data context and keeps the manager. Dynamo's DynamoView builds
        /// the whole window, its menus and its workspace views, none of which exist here.
        /// </summary>
        public DynamoView(DynamoViewModel dynamoViewModel, IViewExtensionManager viewExtensionManager)
        {
            DataContext = dynamoViewModel;
            this.viewExtensionManager = viewExtensionManager;
        }
    }
}

namespace Dynamo.Wpf.Extensions
{
    public interface IViewExtension : IDisposable
    {
        string UniqueId { get; }
        string Name { get; }
        void Startup(ViewStartupParams p);
        void Loaded(ViewLoadedParams p);
        void Shutdown();
    }

    public interface IViewExtensionManager
    {
        IEnumerable<IViewExtension> ViewExtensions { get; }
    }

    public class ViewStartupParams
    {
        public ViewStartupParams(IExtensionManager extensionManager) => ExtensionManager = extensionManager;
        public IExtensionManager ExtensionManager { get; }
    }

    public class ViewLoadedParams
    {
        public ViewLoadedParams(Window dynamoWindow, Menu dynamoMenu, ViewStartupParams viewStartupParams)
        {
            DynamoWindow = dynamoWindow;
            this.dynamoMenu = dynamoMenu;
            ViewStartupParams = viewStartupParams;
            var model = ((DynamoViewModel)dynamoWindow.DataContext).Model;
            StartupParams = model.StartupParams;
            model.CurrentWorkspaceChanged += w => CurrentWorkspaceChanged?.Invoke(w);
            model.WorkspaceCleared += w => CurrentWorkspaceCleared?.Invoke(w);
            currentWorkspace = () => model.CurrentWorkspace;
        }

        private readonly Func<IWorkspaceModel> currentWorkspace;
        public event Action<IWorkspaceModel> CurrentWorkspaceChanged;
        public event Action<IWorkspaceModel> CurrentWorkspaceCleared;
        public Window DynamoWindow { get; }
        public Menu dynamoMenu { get; }
        public ViewStartupParams ViewStartupParams { get; }
        public StartupParams StartupParams { get; }
        public IWorkspaceModel CurrentWorkspaceModel => currentWorkspace();
    }
}
