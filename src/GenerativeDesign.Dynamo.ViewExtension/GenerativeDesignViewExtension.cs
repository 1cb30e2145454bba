using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Dynamo.Controls;
using Dynamo.Core;
using Dynamo.Extensions;
using Dynamo.GraphMetadata;
using Dynamo.Graph.Workspaces;
using Dynamo.Interfaces;
using Dynamo.Linting;
using Dynamo.Linting.Rules;
using Dynamo.Logging;
using Dynamo.Models;
using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;
using Dynamo.Wpf.Utilities;
using GenerativeDesign.Dynamo.GraphModel.DynamoGraphModel;
using GenerativeDesign.Dynamo.PackAndGo;
using GenerativeDesign.Dynamo.PackAndGo.Enums;
using GenerativeDesign.Dynamo.PackAndGo.Studies;
using GenerativeDesign.Dynamo.PackAndGo.ViewModels;
using GenerativeDesign.Dynamo.PackAndGo.Views;
using GenerativeDesign.Dynamo.Visualization;
using GenerativeDesign.Dynamo.Visualization.ViewModels;
using GenerativeDesign.Dynamo.ViewExtension.LinterRules;
using GenerativeDesign.Dynamo.ViewExtension.StudyMessages;

namespace GenerativeDesign.Dynamo.ViewExtension
{
    /// <inheritdoc/>
    public class GenerativeDesignViewExtension : IViewExtension, IDisposable
    {
        private ViewLoadedParams viewLoadedParams;
        private RefineryClientProcess clientProcess;
        private PackAndGoManager studiesManager;
        private BaseVisualizationViewModel baseVisualizationViewModel;
        private MenuItem exploreOutcomesMenuItem;
        private MenuItem createStudyMenuItem;
        private MenuItem exportFileDependecies;
        private Window DynamoWindow;
        private GenerativeDesignExtension generativeDesignExtension;
        private DynamoViewModel dynamoViewModel;

        /// <inheritdoc/>
        public void Startup(ViewStartupParams p) { }

        /// <summary>
        /// Passed to each BaseVisualizationViewModel, so it must exist before any graph model
        /// loads.
        /// </summary>
        DynamoThreadDispatcher dispatcher;

        /// <inheritdoc/>
        public void Loaded(ViewLoadedParams p)
        {
            viewLoadedParams = p;
            // A null result here fails at the CLIMode check below; the rest of Loaded assumes a
            // DynamoViewModel.
            dynamoViewModel = p.DynamoWindow.DataContext as DynamoViewModel;

            // DispatcherObject can be created outside the UI thread
            this.dispatcher = new DynamoThreadDispatcher(p.DynamoWindow.Dispatcher);

            var extensionManager = viewLoadedParams.ViewStartupParams.ExtensionManager as ExtensionManager;
            // The handlers below use this without null checks, so they rely on the
            // GenerativeDesignExtension being loaded.
            generativeDesignExtension = extensionManager.Extensions.OfType<GenerativeDesignExtension>().FirstOrDefault();
            if (!dynamoViewModel.Model.CLIMode)
            {
                // The player server is only started with a UI; the menu handler logs an error and
                // returns when it is absent.
                RefineryClientProcess.GetOrCreatePlayerServer(viewLoadedParams);
            }

            AddRefineryMenu();

            Utils.LanguageFlag();

            //Init pack and go.
            InitializeStudiesManager(p);

            // Assigned before the event subscriptions, because the handlers read it.
            this.DynamoWindow = viewLoadedParams.DynamoWindow;

            // subscribe to the current workspace changed
            viewLoadedParams.CurrentWorkspaceChanged += OnCurrentWorkspaceChanged;
            viewLoadedParams.CurrentWorkspaceCleared += OnCurrentWorkspaceCleared;

            // subscribe to the graph model loaded and unloaded
            GenerativeDesignExtension.GraphModelLoaded += OnGraphModelLoaded;
            GenerativeDesignExtension.GraphModelUnloaded += OnGraphModelUnloaded;

            // Subscribing the shutdown event to suppress the study save warning 
            dynamoViewModel.Model.ShutdownStarted += OnShutdownStarted;

            // Subscribing the WorkspaceSaved event to detect GD Studies and start the upgrade process
            // This is only applicable to Dynamo workflows that are not detected as a study but which contain a Study.info file
            dynamoViewModel.Model.CommandStarting += OnModelCommandStarted;
            dynamoViewModel.Model.CommandCompleted += OnModelCommandCompleted;
            dynamoViewModel.Model.WorkspaceSaved += OnWorkspaceSaved;
        }

        #region Study Upgrades

        // WorkspaceModel for the graph properties
        private GraphMetadataViewModel graphPropertiesViewModel = null;

        /// <summary>
        /// Tries to find the workspace model of the Graph Properties. Only used when upgrading a Study
        /// </summary>
        private void TryGetGraphPropertiesViewModel()
        {
            // Cached after the first success. A failure leaves it null, so the next call retries
            // the reflection.
            if (graphPropertiesViewModel != null)
                return;

            try
            {
                // Relies on private field names. If a field or the extension is not found, the
                // resulting exception is swallowed and the caller falls back to the workspace
                // model.
                var fieldInfo = typeof(DynamoView).GetField("viewExtensionManager", BindingFlags.NonPublic | BindingFlags.Instance);
                var viewExtensionManager = fieldInfo.GetValue(this.DynamoWindow) as IViewExtensionManager;

                // This is a work around to obtain the viewmodel of the Graph Properties. This view extension is internal within Dynamo.
                // The linter has a similar workaround to obtain the graph info. Will be improved with a linting refactor work.
                var showInfoViewExtension = viewExtensionManager.ViewExtensions.FirstOrDefault(x => x.UniqueId == "28992e1d-abb9-417f-8b1b-05e053bee670");

                var viewModelFieldInfo = showInfoViewExtension.GetType().GetField("viewModel", BindingFlags.NonPublic | BindingFlags.Instance);
                graphPropertiesViewModel = viewModelFieldInfo.GetValue(showInfoViewExtension) as GraphMetadataViewModel;
            }
            catch
            {

            }
        }

        #endregion

        #region Study Notifications

        /// <summary>
        /// A flag to suppress the study save warning
        /// If the dynamo app is closed
        /// </summary>
        internal static event Action ShutDownStarted;

        /// <summary>
        /// A static event, so it reaches subscribers regardless of which instance raised it.
        /// </summary>
        private void OnShutdownStarted(DynamoModel model) => ShutDownStarted?.Invoke();

        #endregion

        #region Pack And Go

        private void InitializeStudiesManager(ViewLoadedParams p)
        {
            IPreferences preferences = p.StartupParams.Preferences;
            var dynamoModel = (p.DynamoWindow.DataContext as DynamoViewModel).Model;
            var customNodeManager = dynamoModel.CustomNodeManager;
            IPathManager pathManager = p.StartupParams.PathManager;
            var logger = dynamoModel.Logger;

            studiesManager = new PackAndGoManager(dynamoModel, customNodeManager, preferences, pathManager, logger)
            {
                OnResolveDependencies = () =>
                {
                    DependenciesResolveViewModel vm = new DependenciesResolveViewModel();

                    var view = new DependenciesResolveView(vm);

                    // ShowDialog blocks; a closed dialog (false or null result) is treated as
                    // Cancel.
                    var dialogResult = view.ShowDialog();

                    if (dialogResult.HasValue && dialogResult.Value)
                    {
                        return vm.Selection;
                    }

                    return DependenciesResolveType.Cancel;
                },
                OnResolveDependenciesFail = () =>
                {
                    MessageBox.Show(PackAndGo.Properties.Resources.ResolveDependencies_UI_Failed_To_Install_Dependencies);
                }
            };
        }

        #endregion

        #region Extension lifecycle (startup, loaded, shutdown)

        private void AddRefineryMenu()
        {
            // builds the connection path to the Load View Extension into Dynamo
            exploreOutcomesMenuItem = new MenuItem { Header = Properties.Resources.DynamoMenuItem_Header_Explore };
            createStudyMenuItem = new MenuItem { Header = Properties.Resources.DynamoMenuItem_Header_Create };
            exportFileDependecies = new MenuItem { Header = Properties.Resources.DynamoMenuItem_Header_ExportFileDependencies, IsCheckable = true };

            exploreOutcomesMenuItem.Click += (sender, args) =>
            {
                this.RefineryClientStartup(false);
            };

            createStudyMenuItem.Click += (sender, args) =>
            {
                this.RefineryClientStartup(true);
            };

            exportFileDependecies.Checked += OnExportFileDependeciesClick;
            exportFileDependecies.Unchecked += ExportFileDependecies_Unchecked;

            var mainMenuItem = new MenuItem { Header = Properties.Resources.DynamoMenu_Header };

            // Insert throws ArgumentOutOfRangeException if the Dynamo menu has fewer than 5 items.
            this.viewLoadedParams.dynamoMenu.Items.Insert(5, mainMenuItem); // insert into Extension menu
            mainMenuItem.Items.Add(createStudyMenuItem);
            mainMenuItem.Items.Add(exploreOutcomesMenuItem);
            mainMenuItem.Items.Add(exportFileDependecies);

            // Enabled state is re-read each time an item is loaded, so it follows the client's
            // current ability to run.
            createStudyMenuItem.Loaded += RefreshItemState;
            exploreOutcomesMenuItem.Loaded += RefreshItemState;
        }

        private void RefreshItemState(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                menuItem.IsEnabled = RefineryClientProcess.CanExecute();
            }
        }

        private void ExportFileDependecies_Unchecked(object sender, RoutedEventArgs e)
        {
            // A static flag, so it also changes the rule's evaluation and the dependency export in
            // OnWorkspaceSaved.
            DuplicateFileReferenceNamesRule.isEnabled = false;
        }

        private void OnExportFileDependeciesClick(object sender, RoutedEventArgs e)
        {
            DuplicateFileReferenceNamesRule.isEnabled = true;
            // Initializing with the current workspace evaluates the rule immediately instead of
            // waiting for the next "Value" change.
            var rule = generativeDesignExtension.LinterRules.OfType<DuplicateFileReferenceNamesRule>().FirstOrDefault();
            rule.InitializeBase(viewLoadedParams.CurrentWorkspaceModel as WorkspaceModel);
        }

        /// <summary>
        /// Starts the Refinery app each time it gets shown
        /// </summary>
        private void RefineryClientStartup(bool showCreateStudy)
        {
            // The client process is created once and reused. Without a player server nothing is
            // created, and the next click tries again.
            if (this.clientProcess == null)
            {
                var playerServer = RefineryClientProcess.GetExistingPlayerServer();
                if (playerServer == null)
                {
                    LogMessage.Error("GD Extension Player Server missing");
                    return;
                }
                this.clientProcess = new RefineryClientProcess();
                if (playerServer.PlayerHost is DynamoPlayer.PlayerHostDynamo playerHostDynamo)
                {
                    playerHostDynamo.AppProcess = this.clientProcess;
                }
            }
            if (!this.clientProcess.TestForMultipleInstancesRestriction("appMode=\"GenerativeDesign\""))
            {
                MessageBoxService.Show(
                    this.DynamoWindow,
                    Properties.Resources.ErrorState_AnotherInstanceRunning,
                    Properties.Resources.DynamoMenu_Header,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            this.clientProcess.ShowCreateStudy = showCreateStudy;
            this.clientProcess.StartPlaylistApp();

            // Reported as "<assembly name>:<version>:Started", using the four-part assembly
            // version.
            string asmName = Assembly.GetExecutingAssembly().GetName().Name;
            string asmVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Analytics.TrackCommandEvent("ExtensionAction", asmName + ":" + asmVersion + ":Started", null);
        }

        private void OnModelCommandStarted(DynamoModel.RecordableCommand command)
        {
            // Need to ensure additional file handling is only applied when an actual file is being opened
            if (command.GetType().Name == "OpenFileCommand")
            {
                // Only the exact type name counts, so other recordable commands skip this. The
                // flag stays true until the completion handler has run the study upgrade.
                generativeDesignExtension.OpenFileInProgress = true;
                // Check to see if the opening workspace has file dependencies
                // and if it does, pop up the upgrade dialog
                var openFileCommand = command as DynamoModel.OpenFileCommand;
                studiesManager.CheckIfWorkspaceHasExistingDependenciesAndResolve(openFileCommand?.FilePath);
            }
        }

        private void OnModelCommandCompleted(DynamoModel.RecordableCommand command)
        {
            // Need to ensure additional file handling is only applied when an actual file is being opened
            if (command.GetType().Name == "OpenFileCommand")
            {
                // Runs before the in-progress flag is cleared and before the linter is linked, so
                // both see the upgraded workspace.
                CheckAndUpgradeStudyToDyn();
                generativeDesignExtension.OpenFileInProgress = false;

                if (generativeDesignExtension.IsActive)
                {
                    generativeDesignExtension.OnLinterLinked();
                }
            }
        }

        private void OnWorkspaceSaved(WorkspaceModel workspace)
        {
            if (generativeDesignExtension.IsActive)
            {
                // Exports dependencies on every save while the extension is active; dependent
                // files are included only while the menu toggle is checked.
                studiesManager.Export(workspace, DuplicateFileReferenceNamesRule.isEnabled);
            }
        }

        private void CheckAndUpgradeStudyToDyn()
        {
            var homeWorkspace = dynamoViewModel.Model.CurrentWorkspace as HomeWorkspaceModel;
            if (homeWorkspace == null)
                return;

            // Only saved home workspaces whose dependencies folder holds a study info are
            // upgraded; any other case returns with nothing changed.
            if (string.IsNullOrEmpty(dynamoViewModel.Model.CurrentWorkspace.FileName))
                return;

            var dependenciesDir = studiesManager.GetDependenciesDirectory(dynamoViewModel.Model.CurrentWorkspace.FileName);

            if (dependenciesDir == null)
                return;

            var studyInfo = Study.FindStudyInfo(dependenciesDir);
            if (studyInfo == null)
                return;

            // Guid and file name are recorded so that the save and clear handlers act only on this
            // workspace.
            upgradedWorkspaceGuid = dynamoViewModel.Model.CurrentWorkspace.Guid;
            upgradedWorkspaceFileName = dynamoViewModel.Model.CurrentWorkspace.FileName;
            upgradedStudy = new Study(dynamoViewModel.Model.CurrentWorkspace.FileName);

            // Temporarily store the image and description for later use
            // The image/thumbnail cannot be stored until the file is saved
            // and the description will be lost when the workspace gets cleared.
            var studyImage = upgradedStudy.Image;
            // Captured now: the image can only be stored after a save, and the description is lost
            // when the workspace is cleared.
            var studyDescription = studyInfo.Description;

            // Need to account for studies with study settings that ran on different client/Dynamo versions
            generativeDesignExtension.existingDefaultStudySettings = studyInfo.DefaultStudySettings?.ToString();
            TryGetGraphPropertiesViewModel();
            // If the graph workspace properties can be found through reflection then use that to store the data
            // Otherwise, store in the workspace model directly
            if (graphPropertiesViewModel != null)
            {
                // Existing description and thumbnail are kept; only empty ones are filled from the
                // study.
                if (string.IsNullOrEmpty(graphPropertiesViewModel.GraphDescription))
                    graphPropertiesViewModel.GraphDescription = studyDescription;

                if (graphPropertiesViewModel.Thumbnail == null)
                    graphPropertiesViewModel.Thumbnail = studyImage;
            }
            else
            {
                if (string.IsNullOrEmpty(dynamoViewModel.Model.CurrentWorkspace.Description))
                    dynamoViewModel.Model.CurrentWorkspace.Description = studyDescription;

                // The thumbnail is stored as a base64 JPEG; Base64FromImage throws if the study
                // has no image.
                if (homeWorkspace.Thumbnail == null)
                    homeWorkspace.Thumbnail = Base64FromImage(studyImage);
            }

            // Set Linter Active
            var linterManager = viewLoadedParams.StartupParams.LinterManager;
            var desiredLinter = linterManager.AvailableLinters.FirstOrDefault(x => x.Id == generativeDesignExtension.UniqueId);
            // save: true persists the active linter choice beyond this session.
            linterManager.SetActiveLinter(desiredLinter, save: true);

            // Hooks to perform study cleanup when the workspace has been saved / closed / cleared
            dynamoViewModel.Model.WorkspaceRemoved += OnClearingAfterUpgradeComplete;
            // Each upgrade adds one subscription per event; UpgradeCallbackCleanUp removes exactly
            // one of each.
            dynamoViewModel.Model.WorkspaceCleared += OnClearingAfterUpgradeComplete;
            dynamoViewModel.Model.WorkspaceSaved += OnSaveAfterUpgradeComplete;

            if (Properties.Settings.Default.DisableSaveStudyWarnings == false)
            {
                // Skipped when save warnings are disabled; Shutdown resets that setting to false.
                StudyNotification notification = new StudyNotification(Properties.Resources.UpdateStudyType_Title, Properties.Resources.UpdateStudyType_Message, Properties.Resources.UpdateStudyType_Button, null, false);
                notification.Owner = DynamoWindow;
                notification.ShowDialog();
            }

        }

        private static string Base64FromImage(System.Windows.Media.Imaging.BitmapImage source)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            byte[] data;
            // Encodes as JPEG, so any transparency in the source is not preserved.
            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                data = ms.ToArray();
            }

            return Convert.ToBase64String(data);
        }

        private void OnCurrentWorkspaceChanged(IWorkspaceModel workspaceModel)
        {
            // Rebinds the visualization to the new space's view model on every switch or clear.
            BaseVisualizationViewModel.InitializeWorkspaceElement(((DynamoViewModel)DynamoWindow.DataContext).CurrentSpaceViewModel);
        }

        private void OnCurrentWorkspaceCleared(IWorkspaceModel workspaceModel)
        {
            BaseVisualizationViewModel.InitializeWorkspaceElement(((DynamoViewModel)DynamoWindow.DataContext).CurrentSpaceViewModel);
        }

        /// <summary>
        /// A callback when a graph model is loaded.
        /// </summary>
        /// <param name="graphModel">The loaded graph model</param>
        private void OnGraphModelLoaded(DynamoGraphModel graphModel)
        {
            // will only visualize if the dynamo window is visible
            if (!DynamoWindow.IsVisible)
            {
                return;
            }

            // ApplicationIdle defers loading until the UI is idle, after the workspace view has
            // been built.
            if (dynamoViewModel.CurrentSpaceViewModel != null)
            {
                // load the visualization if the workspace contains a visualization node.
                this.DynamoWindow.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (Action)(() => LoadGraphModelVisualization(graphModel)));
            }
        }

        /// <summary>
        /// loads the graph visualization
        /// </summary>
        /// <param name="graphModel">The graph model to load visualization for</param>
        private void LoadGraphModelVisualization(DynamoGraphModel graphModel)
        {
            // init the base visualization
            // this will do all the wireup
            // this will initialize visualization of all the 
            // visualization view models
            if (viewLoadedParams.CurrentWorkspaceModel == null)
            {
                // When Rhino app is closing, the CurrentWorkspaceModel is null
                // which causes unhandled exception
                return;
            }
            try
            {
                this.baseVisualizationViewModel = new BaseVisualizationViewModel(
                    viewLoadedParams.CurrentWorkspaceModel,
                    dynamoViewModel.CurrentSpaceViewModel,
                    dynamoViewModel,
                    DynamoWindow,
                    graphModel,
                    this.dispatcher);
            }
            catch
            {
                // A failed construction leaves no visualization instead of letting the exception
                // escape the dispatcher callback.
                this.baseVisualizationViewModel = null;
            }
        }

        /// <summary>
        /// callback called when the active graph model is unloaded.
        /// </summary>
        private void OnGraphModelUnloaded()
        {
            // Can be called repeatedly; Shutdown calls it again after the event may already have
            // fired.
            this.baseVisualizationViewModel?.Dispose();
            this.baseVisualizationViewModel = null;
        }

        /// <summary>
        /// unique id of the extension
        /// </summary>
        public string UniqueId => "DFBD9CC0-DB40-457A-939E-8C8555555A9D";

        /// <summary>
        /// display name of the extension.
        /// </summary>
        public string Name => Properties.Resources.ViewExtension_Name;

        /// <summary>
        /// Called to let extension free resources before shutdown.
        /// Make sure all references to Dynamo Instance are released.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        #region Message Handlers

        /// <summary>
        /// Shuts down the RefineryClient for this extension instance.
        /// </summary>
        public void Shutdown()
        {
            // The client process is ended before handlers are detached; null when the menu was
            // never used.
            this.clientProcess?.End();

            if (dynamoViewModel != null && dynamoViewModel.Model != null)
            {
                dynamoViewModel.Model.WorkspaceSaved -= OnWorkspaceSaved;
                dynamoViewModel.Model.CommandCompleted -= OnModelCommandCompleted;
                dynamoViewModel.Model.CommandStarting -= OnModelCommandStarted;
            }

            viewLoadedParams.CurrentWorkspaceChanged -= OnCurrentWorkspaceChanged;
            viewLoadedParams.CurrentWorkspaceCleared -= OnCurrentWorkspaceCleared;

            studiesManager?.Dispose();

            OnGraphModelUnloaded();

            //revert the settings to false
            Properties.Settings.Default.DisableSaveStudyWarnings = false;
        }

        #region Study upgrade helpers

        // Store information while the workspace is being saved
        private Study upgradedStudy = null;
        private Guid upgradedWorkspaceGuid;
        private string upgradedWorkspaceFileName = "";

        private void reactivateMenuItems()
        {
            DynamoWindow.Dispatcher.Invoke(() =>
            {
                exploreOutcomesMenuItem.IsEnabled = true;
                createStudyMenuItem.IsEnabled = true;
            });
        }

        private void OnSaveAfterUpgradeComplete(WorkspaceModel workspace)
        {
            // Saves of other workspaces are ignored, and the callbacks stay attached until this
            // workspace is saved, removed or cleared.
            if (workspace.Guid == upgradedWorkspaceGuid)
            {
                // Only remove the image/study info in the dependency folder if the workspace was saved in the same folder.
                // If the user is saving it in a different directory, it is assumed that they are not going to be pack and go
                // and do not want the asssociated study deleted.
                if (workspace.FileName.Equals(upgradedWorkspaceFileName, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Remove the thumbnail and other study upgrade artifacts from the Dependencies folder
                    upgradedStudy?.DeleteImage();
                    // Study files are deleted only for a save to the same path, compared
                    // case-insensitively; saving elsewhere keeps them.
                    upgradedStudy?.DeleteStudyInfo();
                }
                UpgradeCallbackCleanUp();
            }
        }

        private void OnClearingAfterUpgradeComplete(IWorkspaceModel workspace)
        {
            var model = workspace as WorkspaceModel;
            if (model != null && model.Guid == upgradedWorkspaceGuid)
            {
                // Since the properties/image has already been saved to the workspace, the only step remaining is cleaning up the callbacks
                UpgradeCallbackCleanUp();
            }
        }

        private void UpgradeCallbackCleanUp()
        {
            upgradedStudy = null;
            // Resets to Guid.Empty, so later events match only a workspace whose Guid is empty.
            upgradedWorkspaceGuid = new Guid();
            upgradedWorkspaceFileName = "";
            generativeDesignExtension.existingDefaultStudySettings = null;

            dynamoViewModel.Model.WorkspaceSaved -= OnSaveAfterUpgradeComplete;
            dynamoViewModel.Model.WorkspaceRemoved -= OnClearingAfterUpgradeComplete;
            dynamoViewModel.Model.WorkspaceCleared -= OnClearingAfterUpgradeComplete;
        }

        #endregion
    }

    #endregion
}
