using Dynamo.ViewModels;
using Dynamo.Wpf.Extensions;
using DynamoPlayer;
using System;
using System.IO;
using System.Reflection;
using Dynamo.Logging;

namespace GenerativeDesign.Dynamo.ViewExtension
{
    public class RefineryClientProcess : PlayerAppProcess
    {
        public bool ShowCreateStudy { get; set; }
        private string DynamoWorkerPath { get; set; }

        #region Dynamo Viewer default message handling
        /// <summary>
        /// Defines the string name of the Dynamo Viewer App process (excluding .exe)
        /// </summary>
        protected override string AppProcessName()
        {
            return "GenerativeDesign";
        }

        /// <summary>
        /// Defines that a single instance of the process is allowed 
        /// for each Dynamo PlayerHost.
        /// </summary>
        protected override bool MultipleInstancesAllowed()
        {
            // Only one instance of the client process is allowed.
            return false;
        }

        /// <summary>
        /// Creates a new Player Server so that the Viewer App can communicate with Dynamo.
        /// </summary>
        private static PlayerServer CreateServer(ViewLoadedParams viewParams)
        {
            // If the DataContext is not a DynamoViewModel, "as" gives null and the next line
            // throws NullReferenceException.
            var dynamoViewModel = viewParams.DynamoWindow.DataContext as DynamoViewModel;

            var dynamoHost = new PlayerHostDynamoDefault(dynamoViewModel.Model, new DynamoPlayerLogger<PlayerHostDynamoDefault>());
            dynamoHost.DynamoViewModel = dynamoViewModel;
            dynamoHost.ExecutionThread = viewParams.DynamoWindow.Dispatcher;

            var dynamoWorkflows = new DynamoModelWorkflows(dynamoHost, new DynamoPlayerLogger<DynamoModelWorkflows>());
            var dynamoController = new DynamoController(new DynamoControllerImplementation(dynamoHost, dynamoWorkflows, new DynamoPlayerLogger<DynamoControllerImplementation>()));

            DynamoPlayerLogger.Initialize(dynamoHost);

            var playerServer = new PlayerServer(dynamoHost, new DynamoPlayerLogger<PlayerServer>(), dynamoController);
            playerServer.Start(PlayerServer.Owner.Extension);
            PlayerServer.Store(playerServer);

            return playerServer;
        }

        /// <summary>
        /// Tries to find a Player Server already created by the Visualizer
        /// or by this extension.
        /// </summary>
        /// <returns>Returns the Player Server if one is found, otherwise returns null.</returns>
        public static PlayerServer GetExistingPlayerServer()
        {
            // The Visualizer's server is checked first, so when both servers exist the
            // Visualizer's is used.
            var server = PlayerServer.GetExistingServer(PlayerServer.Owner.Visualizer);
            if (server != null)
            {
                return server;
            }

            server = PlayerServer.GetExistingServer(PlayerServer.Owner.Extension);
            if (server != null)
            {
                return server;
            }

            return null;
        }

        /// <summary>
        /// Tries to find a PlayerServer, if none is found, it creates a new one using the given viewLoadedParams.
        /// </summary>
        /// <returns>The created or found server associated to this Dynamo session.</returns>
        public static PlayerServer GetOrCreatePlayerServer(ViewLoadedParams viewLoadedParams)
        {
            var playerServer = GetExistingPlayerServer();
            if (playerServer == null)
            {
                // A new server is created only when neither the Visualizer nor the extension
                // already owns one.
                playerServer = CreateServer(viewLoadedParams);
            }

            return playerServer;
        }
        #endregion

        #region Methods specific for Generative Design
        /// <summary>
        /// True only when a server exists and its app process is either absent or Closed.
        /// </summary>
        public static bool CanExecute()
        {
            PlayerServer playerServer = GetExistingPlayerServer();
            if (playerServer == null)
            {
                LogMessage.Error("GD Extension Player Server missing");
                return false;
            }
            // This is the DynamoPlayer library's PlayerHostDynamo, not the internal class of the
            // same name in this namespace. A host of any other type makes "as" give null, and the
            // member access then throws.
            PlayerAppProcess appProcess = (playerServer.PlayerHost as DynamoPlayer.PlayerHostDynamo).AppProcess;
            if (appProcess != null && appProcess.State != PlayerAppProcess.AppState.Closed)
            {
                return false; // process already running
            }
            return true;
        }

        public bool StartPlaylistApp()
        {
            if (!CanExecute())
            {
                return false;
            }

            // CanExecute has already made this lookup; it is repeated here to get the server
            // instance itself.
            PlayerServer playerServer = GetExistingPlayerServer();
            if (playerServer == null)
            {
                LogMessage.Error("GD Extension Player Server missing");
                return false;
            }

            string lang = Utils.LanguageFlag();
            string appPath = Utils.appPathRelease;
            if (!System.IO.File.Exists(appPath))
            {
                LogMessage.Error("GD Client missing, looked for: " + appPath);
                return false;
            }

            int port = playerServer.Port;

            StartApp();
            // The worker path is worked out once and kept for later starts.
            if (string.IsNullOrEmpty(DynamoWorkerPath))
            {
                // create worker path, the default is the folder of the Dynamo assembly
                UriBuilder uri = new UriBuilder(typeof(DynamoViewModel).Assembly.Location);
                // Going through a URI and unescaping keeps spaces in the path. For example,
                // "C:\Program Files\Dynamo\X.dll" has the URI path
                // "C:/Program%20Files/Dynamo/X.dll", which becomes "C:\Program Files\Dynamo".
                String executeLocation = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                DynamoWorkerPath = Path.Combine(executeLocation, "DynamoWPFCLI.exe");
            }

            // Paths and names are wrapped in quotes, but port, lang and the version values are
            // not, so those must not contain spaces. A path that contains a quote would split its
            // argument. For example, port 5000 with lang en-US starts "--port=5000 --lang=en-US
            // --appMode=...".
            string appArgs = "--port=" + port;

            appArgs += " --lang=" + lang;
            appArgs += " --appMode=\"GenerativeDesign\"";
            appArgs += " --entryPoint=\"Dynamo\"";
            appArgs += " --startMode=" + (ShowCreateStudy ? "\"createStudy\"" : "\"exploreResults\"");
            appArgs += " --dynamoWorkerPath=\"" + DynamoWorkerPath + "\"";
            appArgs += " --user-data-dir=\"" + Utils.appUserData + "\"";
            appArgs += " --samples=\"" + Utils.samplesPath + "\"";
            appArgs += " --version=" + Utils.hostVersion;
            // The same hostVersion value is sent under two argument names.
            appArgs += " --versionNumber=" + Utils.hostVersion;
            appArgs += " --displayVersion=" + global::Dynamo.Models.DynamoModel.Version;
            
            StartNewProcess(appPath, appArgs);
            return true;
        }

        public void End()
        {
            // Only the server owned by the extension is dismissed; a Visualizer server that
            // StartPlaylistApp may have used is left running.
            PlayerServer serverDynamo = PlayerServer.GetExistingServer(PlayerServer.Owner.Extension);
            if (serverDynamo != null)
            {
                DynamoPlayer.PlayerHostDynamo playerHost = serverDynamo.PlayerHost as DynamoPlayer.PlayerHostDynamo;
                // If the host is of another type or has no process, Terminate is skipped, but the
                // server is still dismissed.
                playerHost?.AppProcess?.Terminate();
                PlayerServer.Dismiss(serverDynamo);
            }
        }
        #endregion
    }
}
