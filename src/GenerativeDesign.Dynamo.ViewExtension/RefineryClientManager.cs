/*
 * Launches the client executable as a child process and tracks whether it is running. The command
 * line carries the UI language and the WebSocket port taken from the host. When the process exits,
 * the Exited handler disconnects the host's socket, clears the running flag and then raises
 * ClientDidExit. ShowCreateStudy must be set before Start to have any effect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Autodesk.GenerativeDesign.Utilities;
using Dynamo.Utilities;
using Path = Autodesk.GenerativeDesign.Utilities.Path;

namespace GenerativeDesign.Dynamo.ViewExtension
{
    public class RefineryClientManager
    {
        /// <summary>
        /// Invoked last in the exit handler, so subscribers run after the socket is closed and
        /// IsOpen already returns false.
        /// </summary>
        public Action ClientDidExit { get; set; }

        /// <summary>
        /// One Process object serves the manager's whole lifetime, and Start fills in its
        /// StartInfo.
        /// </summary>
        private readonly Process clientProcess = new Process();
        /// <summary>
        /// Set from the return value of Process.Start and cleared when the client exits; IsOpen
        /// reports it.
        /// </summary>
        private bool processStarted;
        private readonly RefineryDynamoHost host;

        public RefineryClientManager(RefineryDynamoHost host)
        {
            this.host = host;
        }

        /// <summary>
        /// Read only by Start, where true adds the createStudy start mode to the arguments.
        /// </summary>
        public bool ShowCreateStudy { get; set; }

        private void ClientProcess_Exited(object sender, EventArgs e)
        {
            host.UnbindEvents();
            if (processStarted)
            {
                processStarted = false;
            }

            ClientDidExit?.Invoke();
        }

        public bool IsOpen()
        {
            return processStarted;
        }

        public void Start()
        {
            var lang = Utils.LanguageFlag();
            // The port is the string chosen in the host constructor, so "4002" becomes
            // --wsPort=4002, unquoted, while lang is quoted.
            var wsPort = host.Port;

            clientProcess.StartInfo.FileName = Path.ClientPath;

            if (ShowCreateStudy)
            {
                clientProcess.StartInfo.Arguments = @"--host=""DynamoWebSocketHost"" --entryPoint=""Dynamo"" --startMode=""createStudy"" --lang=""" + lang + @""" --wsPort=" + wsPort;
            }
            else
            {
                clientProcess.StartInfo.Arguments = @"--host=""DynamoWebSocketHost"" --entryPoint=""Dynamo"" --lang=""" + lang + @""" --wsPort=" + wsPort;
            }

            // Without EnableRaisingEvents, Process never raises Exited and the socket cleanup
            // below would not run.
            clientProcess.EnableRaisingEvents = true;
            clientProcess.Exited += ClientProcess_Exited;

            // If launching throws, the exception text is shown in a dialog and processStarted
            // keeps its earlier value.
            try
            {
                processStarted = clientProcess.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        public void End()
        {
            // Forcibly terminates the client, and the Exited handler then does the cleanup.
            clientProcess.Kill();
        }
    }
}
