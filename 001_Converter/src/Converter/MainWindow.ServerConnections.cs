/*
 * Manages the server side of queued conversion jobs in the main window: it builds
 * folder-conversion commands from the input trees and the chosen output, and logs their input and
 * output servers in through a shared connection pool. Each server endpoint of a command is named
 * by a (server name, username, secure flag) triple, stored on InputSlide for input and on
 * OutputServerFolder for output, and pool lookups key on such triples. ConnectServers opens
 * sessions and stores their IDs, and AttachServers reattaches to them later. CheckConnections and
 * UpdateQueuePostConnection move commands between NotConnected and Queued, and the latter can
 * re-prompt for a login and share the result with all matching commands. The checkbox handlers
 * keep the anonymize, barcode and slide-name options consistent with the input format and output
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Converter
{
    public partial class MainWindow : System.Windows.Window
    {
        #region Private functions
        /// <summary>
        /// Sets the output login info.
        /// </summary>
        /// <param name="bLoggedIn">if set to <c>true</c> [b logged in].</param>
        private void SetOutputLoginInfo(bool bLoggedIn)
        {
            // Switches the output-server area between its logged-in and logged-out looks. When
            // bLoggedIn is true, m_connectionSelectedOutput must already hold the connection,
            // since its username, server and secure flag are read here.
            if (bLoggedIn)
            {
                // set image to log out image
                string packAppName = this.GetType().Assembly.GetName().Name;
                // A pack URI names a resource compiled into this assembly, and the assembly name
                // is read at run time so the URI always points at this assembly.
                string uri = string.Format(@"pack://application:,,,/{0};component/{1}", packAppName, @"Resources/Icons/cc-mu-btnico-logout.png");
                OutputServerSessionImage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(uri, System.UriKind.RelativeOrAbsolute));

                // enable input
                panelServerOutput.IsEnabled = true;
                // set server name on button as tooltip
                btnSelectOutputServer.ToolTip = Properties.Resources.labelButtonLoggedInAs + " " + m_connectionSelectedOutput.username;

                // if box empty, fill server path and clear browse path
                // if server path not empty and usernames don't match, set as empty
                string strServerName = (m_connectionSelectedOutput.secure ? @"https://" : @"http://") + m_connectionSelectedOutput.server + " (" + m_connectionSelectedOutput.username + ")";
                if ((txtOutputServer.Text != strServerName) || ((m_SelectedServerOutputFolder != null) && (m_SelectedServerOutputFolder.username != m_connectionSelectedOutput.username)))
                {
                    txtOutputServer.Text = strServerName;
                    txtOutputServerFolder.Text = string.Empty;
                }
            }
            else
            {
                // set image to login button
                string packAppName = this.GetType().Assembly.GetName().Name;
                string uri = string.Format(@"pack://application:,,,/{0};component/{1}", packAppName, @"Resources/Icons/cc-mu-btnico-login.png");
                OutputServerSessionImage.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(uri, System.UriKind.RelativeOrAbsolute));

                // hide server selection panel
                panelServerOutput.IsEnabled = false;
                // Logged out: the panel is disabled and every field tied to the old session is
                // cleared.
                btnSelectOutputServer.ToolTip = string.Empty;
                // clear boxes
                txtOutputServer.Text = string.Empty;
                txtOutputServerFolder.Text = string.Empty;
            }
        }

        /// <summary>
        /// Queues SetOutputLoginInfo on the application dispatcher at Background priority and
        /// returns at once without waiting, so callers on other threads can still update the
        /// controls, which WPF lets only the dispatcher thread touch. The update runs after
        /// higher-priority dispatcher work such as input and rendering.
        /// </summary>
        private void SetOutputLoginInfoAsync(bool bLoggedIn)
        {
            // need to make sure that this gets on the proper dispatcher
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
              System.Windows.Threading.DispatcherPriority.Background, new System.Action(() => SetOutputLoginInfo(bLoggedIn)));
        }

        /// <summary>
        /// Appends a warning line to the command's error message, but only while its status is
        /// Warning; otherwise the text is dropped. Messages are joined with CRLF, so adding "a" and
        /// then "b" gives "a\r\nb". errormessage must not be null, since its Length is read.
        /// </summary>
        public void AddWarningText(Command c, string warning)
        {
            if (c.Status == ConvertStatus.Warning)
            {
                if (c.errormessage.Length == 0)
                {
                    c.errormessage = warning;
                }
                else
                {
                    c.errormessage = c.errormessage + "\r\n" + warning;
                }
            }
        }

        /// <summary>
        /// Determines whether [is sub path of] [the specified base dir path].
        /// </summary>
        /// <param name="baseDirPath">The base dir path.</param>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        private bool IsSubPathOf(string baseDirPath, string path)
        {
            // Both paths are turned to backslash form so mixed separators compare alike. The base
            // gets a trailing separator (a backslash on Windows) before the case-insensitive
            // prefix test, so "C:/data" contains "C:\data\sub" but not "C:\database", and a path
            // equal to the base does not count.
            string newPath = path.Replace('/', '\\');
            string baseDir = baseDirPath.Replace('/', '\\');
            return newPath.StartsWith(baseDir + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase);
        }

        #endregion Private functions

        #region Event handlers

        /// <summary>
        /// Handles the Click event of the btnAddFolderWithDefault control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void btnAddFolderWithDefault_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Builds one folder-conversion command from the visible input tree and the chosen
            // output, and checks that the input and output folders don't overlap. It then stores
            // the command both in the XML queue file and in m_Commands. Nothing is queued when
            // validation fails, when InitOutput returns null or when the folders overlap.
            if (!OutputValidationSave())
            {
                // bad validation... do nothing
                return;
            }

            // generate command to add folder
            #region Create command for slide adding
            Command c = new Command();

            // init variables
            c.ID = OrderNumber;
            // The ID is the current OrderNumber, which is raised only after the command has been
            // added at the end, so each queued command gets its own ID; btnStatusOpen finds
            // commands by it.
            c.isFolderAdd = true;
            c.InputFormat = GetInputFormat();
            string str = string.Empty;
            string[] InitOutputValues;

            // create input param
            if (treeviewServerFolder.Visibility == System.Windows.Visibility.Visible)
            {
                // server input
                FolderData ChoosenInput = treeviewServerFolder.SelectedItem as FolderData;
                // Server input: the tree's selected item must be a FolderData. Its path, name,
                // server triple and password are copied onto a new InputSlide, and the FolderData
                // itself is kept as InputServerFolder, whose password UpdateQueuePostConnection
                // later refreshes.
                str = ChoosenInput.name;

                c.InputType = FileType.FT_SERVER;
                c.InputSlide = new SlideData();
                c.InputSlide.isFolderAdd = true;
                c.InputSlide.path = ChoosenInput.path;
                // The queue's Input column shows the folder as its display path, with "[...]".
                c.InputSlide.displayname = c.InputSlide.displaypath;
                c.InputSlide.name = ChoosenInput.name;
                c.InputSlide.inputtype = FileType.FT_SERVER;
                c.InputSlide.servername = ChoosenInput.servername;
                c.InputSlide.secureconnection = ChoosenInput.secureconnection;
                c.InputSlide.username = ChoosenInput.username;
                c.InputSlide.password = ChoosenInput.password;
                c.InputSlide.caller = CallerApp.Manual;

                c.InputServerFolder = ChoosenInput;
            }
            else if (treeviewInputFolder.Visibility == System.Windows.Visibility.Visible)
            {
                // local input
                str = (treeviewInputFolder.SelectedItem as System.Windows.Controls.TreeViewItem).Header.ToString();
                // Local input: the selected TreeViewItem's header gives the name and
                // SelectedItemFullPath gives the folder path. No server fields are set, so the
                // connection checks later skip this side.
                string path = SelectedItemFullPath;

                c.InputSlide = new SlideData();
                c.InputSlide.isFolderAdd = true;
                c.InputSlide.path = path;
                c.InputSlide.displayname = c.InputSlide.displaypath;
                c.InputSlide.name = str;
                c.InputSlide.inputtype = FileType.FT_LOCAL;
                c.InputSlide.caller = CallerApp.Manual;
                c.InputType = FileType.FT_LOCAL;
            }

            // create output param
            string outputname = string.Empty;
            string outputfolder = string.Empty;

            if (selectedserverfolder != null) 
            {
                if (GetOutputType() == FileType.FT_LOCAL && c.InputSlide.inputtype == FileType.FT_SERVER)
                {

                    var offendingCharacters = new string(System.IO.Path.GetInvalidFileNameChars()) + new string(System.IO.Path.GetInvalidPathChars());
                    var offendingCharacterPattern = new System.Text.RegularExpressions.Regex(string.Format("[{0}]", System.Text.RegularExpressions.Regex.Escape(offendingCharacters)));
                    str = offendingCharacterPattern.Replace(str, "_");

                }
            }
                // For local output, InitOutput is given the corrected text of the output folder
                // box and returns the output folder at index 0 and the output name at index 1. A
                // null result aborts before anything is queued.
                if (GetOutputType() == FileType.FT_LOCAL)
                {
                    InitOutputValues = InitOutput(c.InputSlide, CorrectPath(txtOutputFolder.Text), GetInputFormat(), GetOutputFormat(), true);
                    if (InitOutputValues != null)
                    {
                        // init output parameters
                        outputname = InitOutputValues[1];
                        outputfolder = InitOutputValues[0];
                    }
                    else
                    {
                        // do not init anything
                        return;
                    }
                }

            // For server output the base is the path of the folder chosen on the server, and the
            // result is read the same way. If neither branch runs, outputfolder and outputname
            // stay empty.
            if (m_SelectedServerOutputFolder != null && GetOutputType() == FileType.FT_SERVER)
            {
                InitOutputValues = InitOutput(c.InputSlide, m_SelectedServerOutputFolder.path, GetInputFormat(), GetOutputFormat(), true);

                if (InitOutputValues != null)
                {
                    // init output parameters
                    outputfolder = InitOutputValues[0];
                    outputname = InitOutputValues[1];
                }
                else
                {
                    // do not init anything
                    return;
                }
            }

            // check for recursion issue
            try
            {
                // Rejects the job when input and output are the same folder or when one lies
                // inside the other, because the folder being traversed would then also receive
                // output. For example, input D:\slides and output D:\slides\out match through the
                // second test. Any exception thrown by the test is ignored and the command is
                // still built.
                if (c.InputSlide.path == outputfolder || IsSubPathOf(c.InputSlide.path, outputfolder) || IsSubPathOf(outputfolder, c.InputSlide.path))
            {
                new ConfirmWindow(ConfirmWindow.DialogType.eOk, Properties.Resources.labelConvertStatusError, Properties.Resources.labelErrorRecursiveTraversalFolderCollision) { Owner = this }.ShowDialog();
                return;
            }
            }
            catch
            {
            }

        // fill remaining command params
        c.OutputFolder = outputfolder;
        // The output name carries the same "[...]" marker as the input's display path.
        c.OutputFile = outputname + "[...]";
            c.OutputFormat = GetOutputFormat();
            c.OutputType = GetOutputType();

            // OutputServerPath mirrors the chosen server folder's path and is null when no server
            // folder is chosen, as with local output.
            c.OutputServerFolder = m_SelectedServerOutputFolder;
            if (m_SelectedServerOutputFolder == null)
            {
                c.OutputServerPath = null;
            }
            else
            {
                c.OutputServerPath = m_SelectedServerOutputFolder.path;
            }

            c.OutputServerFolderType = GetServerFolderType();
            // For a barcode-parse folder with server output, the selected folder is replaced by a
            // new FolderData whose serverpath is the computed output folder and whose server,
            // user, password and secure flag come from the current output connection.
            if (GetServerFolderType() == ServerFolderType.SFT_CCBARCODEPARSE && c.OutputType == FileType.FT_SERVER)
            {
                c.OutputServerFolder = new FolderData();
                c.OutputServerFolder.serverpath = c.OutputFolder;
                c.OutputServerFolder.servername = m_connectionSelectedOutput.server;
                c.OutputServerFolder.username = m_connectionSelectedOutput.username;
                c.OutputServerFolder.password = m_connectionSelectedOutput.password;
                c.OutputServerFolder.secureconnection = m_connectionSelectedOutput.secure;
            }
            // The current output connection is stored even when the output is local.
            c.OutputConnection = m_connectionSelectedOutput;

            // fill fixed status parameters
            c.Status = ConvertStatus.Queued;
            // Every new command starts Queued and unfinished, and these fields are set before
            // AddPropertiesToNew runs.
            c.ProgressText = App.returnStatusText(ConvertStatus.Queued);
            c.finishedsuccess = false;

            // initialize command properties
            AddPropertiesToNew(c);

            // Server-Output does not support the Annotation export
            if (c.OutputType == FileType.FT_SERVER)
            {
                // This overrides whatever AddPropertiesToNew set, so it must come after that call.
                c.swExportAnnotationMetadata = false;
            }

            // add to XMLqueue
            if (c.BuildQueueNode())
            {
                // The node goes under the "queue" root and the file is saved at once. If
                // BuildQueueNode returns false, the command is still added to m_Commands but is
                // not written to the queue file.
                QueueDocument.Instance.Document.Element("queue").Add(c.QueueNode);
                QueueDocument.Instance.Save();
            }

            // finally, add command
            m_Commands.Add(c);
            // ... and increase counter
            OrderNumber++;
            // disable/enable start button
            SetStartButton();
            #endregion Create command for slide adding
        }

        /// <summary>
        /// handler for status icon of DEAD commands clicked
        /// opens a windows for applying a command to all similar items
        /// </summary>
        private void btnStatusOpen(object sender, System.Windows.RoutedEventArgs e)
        {
            // Reads the command ID from the clicked button's CommandParameter and opens the dialog
            // for that command modally. The parameter must parse as an int and match a command in
            // m_Commands, since First throws when nothing matches.
            int MyId = int.Parse(((System.Windows.Controls.Button)sender).CommandParameter.ToString());
            Command myCommand = m_Commands.Where(t => t.ID == MyId).First();
            new Windows.RecursiveFolderErrorCommandsWindow(myCommand) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Connects the input and output servers.
        /// </summary>
        /// <param name="c">The c.</param>
        private bool ConnectServers(Command c)
        {
            // Opens pooled sessions for each server side of the command with its stored
            // credentials. On success the new session ID is stored on InputSlide or
            // OutputServerFolder, and AttachServers later passes it to AttachServer. It returns
            // true in every case, so callers learn of a failure only from Status.
            if (c.InputType == FileType.FT_SERVER)
            {
                // when input is a server, connect it
                string strFullServerName = string.Empty;
                string newSessionID = string.Empty;
                ConverterService.ConnectionPool.ConnectionResult result = ConverterService.ConnectionPool.ConnectionResult.Ok;

                ClCHand.wrapper.SeClientConnectionHandler newClient = ConverterService.ConnectionPoolSingleton.Instance.ConnectServer(c.InputSlide.servername, c.InputSlide.username, c.InputSlide.password, c.InputSlide.secureconnection, out strFullServerName, out newSessionID, out result);
                if (newClient == null)
                {
                    // On failure the command is marked NotConnected, but the output side below is
                    // still tried.
                    c.Status = ConvertStatus.NotConnected;
                    c.ProgressText = App.returnStatusText(ConvertStatus.NotConnected);
                }
                else
                {
                    c.InputSlide.sessionid = newSessionID;
                }
            }
            if (c.OutputType == FileType.FT_SERVER)
            {
                // and the same goes for the output connection
                string strFullServerName = string.Empty;
                string newSessionID = string.Empty;
                ConverterService.ConnectionPool.ConnectionResult result = ConverterService.ConnectionPool.ConnectionResult.Ok;

                // The output side connects with OutputServerFolder's credentials, so that folder
                // must be set for server output.
                ClCHand.wrapper.SeClientConnectionHandler newClient = ConverterService.ConnectionPoolSingleton.Instance.ConnectServer(c.OutputServerFolder.servername, c.OutputServerFolder.username, c.OutputServerFolder.password, c.OutputServerFolder.secureconnection, out strFullServerName, out newSessionID, out result);
                if (newClient == null)
                {
                    c.Status = ConvertStatus.NotConnected;
                    c.ProgressText = App.returnStatusText(ConvertStatus.NotConnected);
                }
                else
                {
                    c.OutputServerFolder.sessionid = newSessionID;
                }
            }

            return true;
        }

        /// <summary>
        /// Reattaches each server side of the command to its saved session and makes sure
        /// InputConnection and OutputConnection hold the pool's current client. listAttachFailed is
        /// shared across calls: each triple whose attach failed is recorded, and later commands
        /// with the same triple are marked NotConnected without another attempt. Returns true only
        /// when every server side is attached; local sides count as attached.
        /// </summary>
        public bool AttachServers(Command c, List<Tuple<string, string, bool>> listAttachFailed)
        {
            bool inputAttached = true;
            if (c.InputType == FileType.FT_SERVER)
            {
                // Example: if command 1's attach to host, user1, secure fails, that triple is
                // added below, and command 2 with the same triple then takes this branch and is
                // not retried.
                if (listAttachFailed.Exists(x => x.Item1 == c.InputSlide.servername && x.Item2 == c.InputSlide.username && x.Item3 == c.InputSlide.secureconnection))
                {
                    c.Status = ConvertStatus.NotConnected;
                    c.ProgressText = App.returnStatusText(ConvertStatus.NotConnected);
                    inputAttached = false;
                }
                else
                {
                    ClCHand.wrapper.SeClientConnectionHandler newClient = ConverterService.ConnectionPoolSingleton.Instance.AttachServer(c.InputSlide.servername, c.InputSlide.username, c.InputSlide.secureconnection, c.InputSlide.sessionid);
                    if (newClient == null)
                    {
                        c.Status = ConvertStatus.NotConnected;
                        c.ProgressText = App.returnStatusText(ConvertStatus.NotConnected);
                        listAttachFailed.Add(new Tuple<string, string, bool>(c.InputSlide.servername, c.InputSlide.username, c.InputSlide.secureconnection));
                        inputAttached = false;
                    }
                    else
                    {
                        // A command without an InputConnection gets a new ServerConnection built
                        // from the slide's triple, with an empty password. An existing one only
                        // has its client replaced, and it keeps its old client when the pool
                        // returns null.
                        if (c.InputConnection == null)
                        {
                            ClCHand.wrapper.SeClientConnectionHandler client = ConverterService.ConnectionPoolSingleton.Instance.GetConnection(c.InputSlide.servername, c.InputSlide.username, c.InputSlide.secureconnection);
                            c.InputConnection = new ServerConnection
                            {
                                client = client,
                                server = c.InputSlide.servername,
                                secure = c.InputSlide.secureconnection,
                                username = c.InputSlide.username,
                                password = string.Empty
                            };
                        }
                        else
                        {
                            ClCHand.wrapper.SeClientConnectionHandler client = ConverterService.ConnectionPoolSingleton.Instance.GetConnection(c.InputConnection.server, c.InputConnection.username, c.InputConnection.secure);
                            if (client != null)
                            {
                                c.InputConnection.client = client;
                            }
                        }
                        // With the input attached, the command goes back to Queued; the output
                        // side below can still turn it NotConnected.
                        c.Status = ConvertStatus.Queued;
                        c.ProgressText = App.returnStatusText(ConvertStatus.Queued);
                        inputAttached = true;
                    }
                }
            }

            bool outputAttached = true;
            if (c.OutputType == FileType.FT_SERVER)
            {
                // The output side follows the same steps, keyed on OutputServerFolder.
                if (listAttachFailed.Exists(x => x.Item1 == c.OutputServerFolder.servername && x.Item2 == c.OutputServerFolder.username && x.Item3 == c.OutputServerFolder.secureconnection))
                {
                    c.Status = ConvertStatus.NotConnected;
                    c.ProgressText = App.returnStatusText(ConvertStatus.NotConnected);
                    outputAttached = false;
                }
                else
                {
                    ClCHand.wrapper.SeClientConnectionHandler newClient = ConverterService.ConnectionPoolSingleton.Instance.AttachServer(c.OutputServerFolder.servername, c.OutputServerFolder.username, c.OutputServerFolder.secureconnection, c.OutputServerFolder.sessionid);
                    if (newClient == null)
                    {
                        c.Status = ConvertStatus.NotConnected;
                        c.ProgressText = App.returnStatusText(ConvertStatus.NotConnected);
                        listAttachFailed.Add(new Tuple<string, string, bool>(c.OutputServerFolder.servername, c.OutputServerFolder.username, c.OutputServerFolder.secureconnection));
                        outputAttached = false;
                    }
                    else
                    {
                        if (c.OutputConnection == null)
                        {
                            ClCHand.wrapper.SeClientConnectionHandler client = ConverterService.ConnectionPoolSingleton.Instance.GetConnection(c.OutputServerFolder.servername, c.OutputServerFolder.username, c.OutputServerFolder.secureconnection);
                            c.OutputConnection = new ServerConnection
                            {
                                client = client,
                                server = c.OutputServerFolder.servername,
                                secure = c.OutputServerFolder.secureconnection,
                                username = c.OutputServerFolder.username,
                                password = string.Empty
                            };
                        }
                        else
                        {
                            ClCHand.wrapper.SeClientConnectionHandler client = ConverterService.ConnectionPoolSingleton.Instance.GetConnection(c.OutputConnection.server, c.OutputConnection.username, c.OutputConnection.secure);
                            if (client != null)
                            {
                                c.OutputConnection.client = client;
                            }
                        }
                        // Queued is restored only when the input side did not fail, so an input
                        // failure set above is not overwritten by a successful output attach.
                        if (inputAttached)
                        {
                            c.Status = ConvertStatus.Queued;
                            c.ProgressText = App.returnStatusText(ConvertStatus.Queued);
                        }
                        outputAttached = true;
                    }
                }
            }
            return inputAttached && outputAttached;
        }

        /// <summary>
        /// Asks the pool for the client keyed on the input slide's triple and returns null at once
        /// when the command has no InputSlide.
        /// </summary>
        public ClCHand.wrapper.SeClientConnectionHandler GetInputConnection(Command c)
        {
            if (c.InputSlide == null)
            {
                return null;
            }
            return ConverterService.ConnectionPoolSingleton.Instance.GetConnection(c.InputSlide.servername,
                                                                         c.InputSlide.username,
                                                                         c.InputSlide.secureconnection);
            
        }

        public ClCHand.wrapper.SeClientConnectionHandler GetOutputConnection(Command c)
        {
            // Same lookup for the output side, keyed on OutputServerFolder, returning null when
            // that folder is not set.
            if (c.OutputServerFolder == null)
            {
                return null;
            }
            return ConverterService.ConnectionPoolSingleton.Instance.GetConnection(c.OutputServerFolder.servername,
                                                                         c.OutputServerFolder.username,
                                                                         c.OutputServerFolder.secureconnection);
        }

        /// <summary>
        /// Checks that every server side of the command has a pooled connection, without
        /// connecting. A missing one marks the command NotConnected and returns false, while a
        /// command with only local sides always passes.
        /// </summary>
        private bool CheckConnections(Command c)
        {
            ClCHand.wrapper.SeClientConnectionHandler client = null;
            ClCHand.wrapper.SeClientConnectionHandler clientOut = null;

            if (c.InputType == FileType.FT_SERVER)
            {
                client = GetInputConnection(c);
            }

            if (c.OutputType == FileType.FT_SERVER)
            {
                clientOut = GetOutputConnection(c);
            }

            if ((c.InputType == FileType.FT_SERVER && client == null) ||
                (c.OutputType == FileType.FT_SERVER && clientOut == null))
            {
                c.Status = ConvertStatus.NotConnected;
                c.ProgressText = App.returnStatusText(ConvertStatus.NotConnected);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Updates the queue post connection.
        /// </summary>
        /// <param name="cmdSelected">The CMD selected.</param>
        /// <param name="bShowLoginDialogIfNoConnection">if true, show server login dialog if no connection was found, otherwise don't</param>
        /// <returns></returns>
        public bool UpdateQueuePostConnection(Command cmdSelected, bool bShowLoginDialogIfNoConnection)
        {
            // Brings a NotConnected command, and every other NotConnected command with the same
            // endpoint types and server triples, back to Queued once its server can be reached.
            // Each server side is checked first through the command's stored connection, then by a
            // pool lookup on its own triple, and only when bShowLoginDialogIfNoConnection is true
            // through the login dialog. Local-to-local commands are left alone, and the method
            // returns true in every case.
            string strUserName = (cmdSelected.InputSlide == null) ? string.Empty : cmdSelected.InputSlide.username;
            // Both usernames are captured before the loops because the loops overwrite usernames
            // with the login's, and cmdSelected itself can be one of the commands updated;
            // matching keeps using the names the commands were queued with.
            string strOutputUserName = (cmdSelected.OutputServerFolder == null) ? string.Empty : cmdSelected.OutputServerFolder.username;

            if (cmdSelected.InputType == FileType.FT_SERVER && cmdSelected.OutputType == FileType.FT_LOCAL)
            {
                // LoginInfoInstance is static and shared with ServerLoginWindow: it prefills the
                // dialog, and after login holds the entered username and password. When a pooled
                // connection spares the dialog, it keeps the command's own.
                ServerLoginWindow.LoginInfoInstance = new ServerLoginWindow.LoginInfo
                {
                    servername = cmdSelected.InputSlide.servername,
                    username = cmdSelected.InputSlide.username,
                    password = cmdSelected.InputSlide.password,
                    secureconnection = cmdSelected.InputSlide.secureconnection
                };
                // The value stays true, and the dialog is skipped, when the stored
                // InputConnection's triple still has a pooled client.
                bool loginSuccessful = true;
                if ((cmdSelected.InputConnection == null) ||
                    (ConverterService.ConnectionPoolSingleton.Instance.GetConnection(cmdSelected.InputConnection.server,
                                                                         cmdSelected.InputConnection.username,
                                                                         cmdSelected.InputConnection.secure) == null
                    )
                   )
                {
                    // Without a usable stored connection, a pooled client for the slide's own
                    // triple also counts as logged in.
                    loginSuccessful = (ConverterService.ConnectionPoolSingleton.Instance.GetConnection(cmdSelected.InputSlide.servername,
                                                                             cmdSelected.InputSlide.username,
                                                                             cmdSelected.InputSlide.secureconnection) != null);
                    if (bShowLoginDialogIfNoConnection && !loginSuccessful)
                    {
                        // login dialog if not connected after connect server failed; it opens
                        // with an empty password
                        ServerLoginWindow.LoginInfoInstance.password = string.Empty;
                        // Server name and secure flag are locked so that only username and
                        // password can change. The dialog logs in through the pool's
                        // BeginConnectServer, and its DialogResult decides success.
                        ServerLoginWindow loginWindow = new ServerLoginWindow {
                            Owner = this,
                            textboxServerName = { IsEnabled = false },
                            chbxSecureConnection = { IsEnabled = false },
                            LoginFunction = ConverterService.ConnectionPoolSingleton.Instance.BeginConnectServer
                        };
                        loginWindow.ShowDialog();
                        loginSuccessful = (bool)loginWindow.DialogResult;
                    }
                }
                if (loginSuccessful)
                {
                    if (cmdSelected.InputServerFolder != null)
                    {
                        // The input folder keeps the password held in LoginInfoInstance: the one
                        // typed in the dialog, or the command's own when no dialog ran.
                        cmdSelected.InputServerFolder.password = ServerLoginWindow.LoginInfoInstance.password;
                    }

                    foreach (Command c in m_Commands)
                    {
                        if (c.Status == ConvertStatus.NotConnected)
                        {
                            if (c.InputType == FileType.FT_SERVER && c.OutputType == FileType.FT_LOCAL)
                            {
                                // Matching uses cmdSelected's server and secure flag with the
                                // captured username. For each match the stored connection's client
                                // is refreshed when the pool has one, the login's username and
                                // password are copied onto the slide, and the command returns to
                                // Queued.
                                if (cmdSelected.InputSlide.servername == c.InputSlide.servername && strUserName == c.InputSlide.username && cmdSelected.InputSlide.secureconnection == c.InputSlide.secureconnection)
                                {
                                    if (c.InputConnection != null)
                                    {
                                        ClCHand.wrapper.SeClientConnectionHandler client = ConverterService.ConnectionPoolSingleton.Instance.GetConnection(c.InputConnection.server,
                                                                                     c.InputConnection.username,
                                                                                     c.InputConnection.secure);
                                        if (client != null)
                                        {
                                            c.InputConnection.client = client;
                                        }
                                    }

                                    c.InputSlide.username = ServerLoginWindow.LoginInfoInstance.username;
                                    c.InputSlide.password = ServerLoginWindow.LoginInfoInstance.password;
                                    c.Status = ConvertStatus.Queued;
                                    c.ProgressText = App.returnStatusText(ConvertStatus.Queued);
                                }
                            }
                        }
                    }
                }
            }
            else if (cmdSelected.InputType == FileType.FT_LOCAL && cmdSelected.OutputType == FileType.FT_SERVER)
            {
                // Local input to server output runs the same sequence keyed on OutputServerFolder,
                // which must therefore be set.
                ServerLoginWindow.LoginInfoInstance = new ServerLoginWindow.LoginInfo
                {
                    servername = cmdSelected.OutputServerFolder.servername,
                    username = cmdSelected.OutputServerFolder.username,
                    password = cmdSelected.OutputServerFolder.password,
                    secureconnection = cmdSelected.OutputServerFolder.secureconnection
                };
                bool loginSuccessful = true;

                if ((cmdSelected.OutputConnection == null) ||
                    (ConverterService.ConnectionPoolSingleton.Instance.GetConnection(cmdSelected.OutputConnection.server,
                                                                         cmdSelected.OutputConnection.username,
                                                                         cmdSelected.OutputConnection.secure) == null
                    )
                   )
                {
                    loginSuccessful = (ConverterService.ConnectionPoolSingleton.Instance.GetConnection(cmdSelected.OutputServerFolder.servername,
                                                                             cmdSelected.OutputServerFolder.username,
                                                                             cmdSelected.OutputServerFolder.secureconnection) != null);
                    if (bShowLoginDialogIfNoConnection && !loginSuccessful)
                    {
                        // login dialog if not connected after connect server failed; it opens
                        // with an empty password
                        ServerLoginWindow.LoginInfoInstance.password = string.Empty;
                        ServerLoginWindow loginWindow = new ServerLoginWindow
                        {
                            Owner = this,
                            textboxServerName = { IsEnabled = false },
                            chbxSecureConnection = { IsEnabled = false },
                            LoginFunction = ConverterService.ConnectionPoolSingleton.Instance.BeginConnectServer
                        };
                        loginWindow.ShowDialog();
                        loginSuccessful = (bool)loginWindow.DialogResult;
                    }
                }
                if (loginSuccessful)
                {
                    // The login's password is stored on the selected command's output folder
                    // before the matching commands are updated.
                    cmdSelected.OutputServerFolder.password = ServerLoginWindow.LoginInfoInstance.password;
                    foreach (Command c in m_Commands)
                    {
                        if (c.Status == ConvertStatus.NotConnected)
                        {
                            if (c.InputType == FileType.FT_LOCAL && c.OutputType == FileType.FT_SERVER)
                            {
                                // Matches other local-to-server commands on the output triple,
                                // using the captured output username.
                                if (cmdSelected.OutputServerFolder.servername == c.OutputServerFolder.servername && strOutputUserName == c.OutputServerFolder.username && cmdSelected.OutputServerFolder.secureconnection == c.OutputServerFolder.secureconnection)
                                {
                                    if (c.OutputConnection != null)
                                    {
                                        ClCHand.wrapper.SeClientConnectionHandler client = ConverterService.ConnectionPoolSingleton.Instance.GetConnection(c.OutputConnection.server,
                                                                                     c.OutputConnection.username,
                                                                                     c.OutputConnection.secure);
                                        if (client != null)
                                        {
                                            c.OutputConnection.client = client;
                                        }
                                    }

                                    c.OutputServerFolder.username = ServerLoginWindow.LoginInfoInstance.username;
                                    c.OutputServerFolder.password = ServerLoginWindow.LoginInfoInstance.password;
                                    c.Status = ConvertStatus.Queued;
                                    c.ProgressText = App.returnStatusText(ConvertStatus.Queued);
                                }
                            }
                        }
                    }
                }
            }
            else if (cmdSelected.InputType == FileType.FT_SERVER && cmdSelected.OutputType == FileType.FT_SERVER)
            {
                // Server to server: the input is logged in first and the output second, each with
                // its own check-then-dialog pass, and both must succeed before any command is
                // changed.
                ServerLoginWindow.LoginInfoInstance = new ServerLoginWindow.LoginInfo
                {
                    servername = cmdSelected.InputSlide.servername,
                    username = cmdSelected.InputSlide.username,
                    password = cmdSelected.InputSlide.password,
                    secureconnection = cmdSelected.InputSlide.secureconnection
                };
                bool loginSuccessful = true;
                if ((cmdSelected.InputConnection == null) ||
                    (ConverterService.ConnectionPoolSingleton.Instance.GetConnection(cmdSelected.InputConnection.server,
                                                                         cmdSelected.InputConnection.username,
                                                                         cmdSelected.InputConnection.secure) == null
                    )
                   )
                {
                    loginSuccessful = (ConverterService.ConnectionPoolSingleton.Instance.GetConnection(cmdSelected.InputSlide.servername,
                                                                             cmdSelected.InputSlide.username,
                                                                             cmdSelected.InputSlide.secureconnection) != null);
                    if (bShowLoginDialogIfNoConnection && !loginSuccessful)
                    {
                        // login dialog if not connected after connect server failed; it opens
                        // with an empty password
                        ServerLoginWindow.LoginInfoInstance.password = string.Empty;
                        ServerLoginWindow loginWindow = new ServerLoginWindow
                        {
                            Owner = this,
                            textboxServerName = { IsEnabled = false },
                            chbxSecureConnection = { IsEnabled = false },
                            LoginFunction = ConverterService.ConnectionPoolSingleton.Instance.BeginConnectServer
                        };
                        loginWindow.ShowDialog();
                        loginSuccessful = (bool)loginWindow.DialogResult;
                    }
                }

                // The input login is copied out before LoginInfoInstance is replaced for the
                // output login; otherwise the input credentials would be lost. A failed attempt
                // that was then cancelled leaves no login to copy.
                ServerLoginWindow.LoginInfo loginInfoInput = new ServerLoginWindow.LoginInfo
                {
                    servername = ServerLoginWindow.LoginInfoInstance?.servername,
                    username = ServerLoginWindow.LoginInfoInstance?.username,
                    password = ServerLoginWindow.LoginInfoInstance?.password,
                    secureconnection = ServerLoginWindow.LoginInfoInstance?.secureconnection == true
                };

                ServerLoginWindow.LoginInfoInstance = new ServerLoginWindow.LoginInfo
                {
                    servername = cmdSelected.OutputServerFolder.servername,
                    username = cmdSelected.OutputServerFolder.username,
                    password = cmdSelected.OutputServerFolder.password,
                    secureconnection = cmdSelected.OutputServerFolder.secureconnection
                };
                // The output side repeats the steps used for the input side above.
                bool loginSuccessful2 = true;
                if ((cmdSelected.OutputConnection == null) ||
                    (ConverterService.ConnectionPoolSingleton.Instance.GetConnection(cmdSelected.OutputConnection.server,
                                                                         cmdSelected.OutputConnection.username,
                                                                         cmdSelected.OutputConnection.secure) == null
                    )
                   )
                {
                    loginSuccessful2 = (ConverterService.ConnectionPoolSingleton.Instance.GetConnection(cmdSelected.OutputServerFolder.servername,
                                                                             cmdSelected.OutputServerFolder.username,
                                                                             cmdSelected.OutputServerFolder.secureconnection) != null);
                    if (bShowLoginDialogIfNoConnection && !loginSuccessful2)
                    {
                        // login dialog if not connected after connect server failed; it opens
                        // with an empty password
                        ServerLoginWindow.LoginInfoInstance.password = string.Empty;
                        ServerLoginWindow loginWindow = new ServerLoginWindow
                        {
                            Owner = this,
                            textboxServerName = { IsEnabled = false },
                            chbxSecureConnection = { IsEnabled = false },
                            LoginFunction = ConverterService.ConnectionPoolSingleton.Instance.BeginConnectServer
                        };
                        loginWindow.ShowDialog();
                        loginSuccessful2 = (bool)loginWindow.DialogResult;
                    }
                }

                // The output login is copied out the same way so that both sets of credentials can
                // be applied after the checks.
                ServerLoginWindow.LoginInfo loginInfoOutput = new ServerLoginWindow.LoginInfo
                {
                    servername = ServerLoginWindow.LoginInfoInstance?.servername,
                    username = ServerLoginWindow.LoginInfoInstance?.username,
                    password = ServerLoginWindow.LoginInfoInstance?.password,
                    secureconnection = ServerLoginWindow.LoginInfoInstance?.secureconnection == true
                };

                // If either side failed, no command changes status, even when the other side
                // logged in.
                if (loginSuccessful && loginSuccessful2)
                {
                    if (cmdSelected.InputServerFolder != null)
                    {
                        cmdSelected.InputServerFolder.password = loginInfoInput.password;
                    }
                    cmdSelected.OutputServerFolder.password = loginInfoOutput.password;

                    foreach (Command c in m_Commands)
                    {
                        if (c.Status == ConvertStatus.NotConnected)
                        {
                            if (c.InputType == FileType.FT_SERVER && c.OutputType == FileType.FT_SERVER)
                            {
                                // A command matches only when both server names, both captured
                                // usernames and both secure flags equal the selected command's.
                                // Each side's connection is then refreshed and its credentials are
                                // replaced.
                                if (cmdSelected.InputSlide.servername == c.InputSlide.servername
                                    && cmdSelected.OutputServerFolder.servername == c.OutputServerFolder.servername
                                    && strUserName == c.InputSlide.username
                                    && strOutputUserName == c.OutputServerFolder.username
                                    && cmdSelected.InputSlide.secureconnection == c.InputSlide.secureconnection
                                    && cmdSelected.OutputServerFolder.secureconnection == c.OutputServerFolder.secureconnection)
                                {
                                    if (c.InputConnection != null)
                                    {
                                        ClCHand.wrapper.SeClientConnectionHandler client = ConverterService.ConnectionPoolSingleton.Instance.GetConnection(c.InputConnection.server,
                                                                                     c.InputConnection.username,
                                                                                     c.InputConnection.secure);
                                        if (client != null)
                                        {
                                            c.InputConnection.client = client;
                                        }
                                    }
                                    if (c.OutputConnection != null)
                                    {
                                        ClCHand.wrapper.SeClientConnectionHandler client = ConverterService.ConnectionPoolSingleton.Instance.GetConnection(c.OutputConnection.server,
                                                                                     c.OutputConnection.username,
                                                                                     c.OutputConnection.secure);
                                        if (client != null)
                                        {
                                            c.OutputConnection.client = client;
                                        }
                                    }
                                    c.InputSlide.username = loginInfoInput.username;
                                    c.InputSlide.password = loginInfoInput.password;
                                    c.OutputServerFolder.username = loginInfoOutput.username;
                                    c.OutputServerFolder.password = loginInfoOutput.password;
                                    c.Status = ConvertStatus.Queued;
                                    c.ProgressText = App.returnStatusText(ConvertStatus.Queued);
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        private void switchLocalOutput_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Local output re-enables the anonymize option and the add-folder button; the null
            // checks let this run before those controls are created.
            if (checkboxAnonymizeSlide != null) { checkboxAnonymizeSlide.IsEnabled = true; }
            if (btnAddFolderWithDefault != null) { btnAddFolderWithDefault.IsEnabled = true; }
        }
        private void switchLocalOutput_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
        }
        private void switchServerOutput_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Turning server output on reapplies the parsed-folder rules when that option is
            // already checked.
            if (chbxServerParsedFolder.IsChecked.Value)
            {
                HandleServerParsedFolderChecked();
            }
        }
        private void switchServerOutput_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
        }
        private void switchServerParsedFolder_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            HandleServerParsedFolderChecked();
        }
        private void switchServerParsedFolder_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            // When parsed-folder mode is turned off, MRXS input with barcode naming on allows
            // anonymizing again, and the add-folder button is re-enabled.
            if (GetInputFormat() == ConverterService.SlideFormat.MRXS)
            {
                if (chbxServerUseBarcode.IsChecked.Value)
                {
                    checkboxAnonymizeSlide.IsEnabled = true;
                }
            }
            if (btnAddFolderWithDefault != null) { btnAddFolderWithDefault.IsEnabled = true; }
        }
        private void switchServerUseBarcode_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Barcode naming together with server output rules out anonymizing, so the anonymize
            // box is disabled.
            if (chbxServerOutput.IsChecked.Value)
            {
                checkboxAnonymizeSlide.IsEnabled = false;
            }
        }
        private void switchServerUseBarcode_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Without barcode naming, anonymizing is offered again, whatever the output mode.
            checkboxAnonymizeSlide.IsEnabled = true;
        }
        private void switchAnonymizeSlide_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // For MRXS input in parsed-folder mode, anonymizing and barcode naming exclude each
            // other: checking anonymize turns barcode naming off and locks it, and selects
            // slide-name naming instead.
            if (GetInputFormat() == ConverterService.SlideFormat.MRXS)
            {
                if (chbxServerParsedFolder.IsChecked.Value)
                {
                    chbxServerUseBarcode.IsEnabled = false;
                    chbxServerUseBarcode.IsChecked = false;
                    chbxServerUseSlideName.IsChecked = true;
                }
            }
        }
        private void switchAnonymizeSlide_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Unchecking anonymize unlocks barcode naming but does not check it again.
            if (GetInputFormat() == ConverterService.SlideFormat.MRXS)
            {
                if (chbxServerParsedFolder.IsChecked.Value)
                {
                    chbxServerUseBarcode.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Applies the parsed-folder rules. For MRXS input, barcode naming disables anonymizing,
        /// and barcode naming is offered only while anonymize is unchecked; when anonymize is
        /// checked, slide-name naming is forced. For other inputs barcode naming is turned off and
        /// locked, with slide-name naming. For example, MRXS with anonymize checked ends with
        /// barcode naming off and disabled and slide name checked.
        /// </summary>
        private void HandleServerParsedFolderChecked()
        {
            if (GetInputFormat() == ConverterService.SlideFormat.MRXS)
            { 
                if (chbxServerUseBarcode.IsChecked.Value)
                {
                    checkboxAnonymizeSlide.IsEnabled = false;
                }
                chbxServerUseBarcode.IsEnabled = !checkboxAnonymizeSlide.IsChecked.Value;
                if (checkboxAnonymizeSlide.IsChecked.Value)
                {
                    chbxServerUseBarcode.IsChecked = false;
                    chbxServerUseSlideName.IsChecked = true;
                }
            }
            else
            {
                chbxServerUseBarcode.IsEnabled = false;
                chbxServerUseBarcode.IsChecked = false;
                chbxServerUseSlideName.IsChecked = true;
            }
            if (btnAddFolderWithDefault != null)
            {
                // With server output checked, parsed-folder mode disables the add-folder button,
                // and turning parsed-folder mode off re-enables it.
                if ((chbxServerOutput.IsChecked != null) && (chbxServerOutput.IsChecked == true)) { btnAddFolderWithDefault.IsEnabled = false; }
            }
        }

        private void HandleAnonymizeSlideCheckboxVisibilityState()
        {
            // Shows the anonymize box only when both formats are among MRXS, SVS, NDPI and DICOM.
            // For example, MRXS to SVS shows it, while an input or output outside that set
            // collapses it, which also frees its layout space.
            var inputFormat = GetInputFormat();
            var outputFormat = GetOutputFormat();

            bool inputSupported =
                inputFormat == ConverterService.SlideFormat.MRXS ||
                inputFormat == ConverterService.SlideFormat.SVS ||
                inputFormat == ConverterService.SlideFormat.NDPI ||
                inputFormat == ConverterService.SlideFormat.DICOM;
            bool outputSupported =
                outputFormat == ConverterService.SlideFormat.MRXS ||
                outputFormat == ConverterService.SlideFormat.SVS ||
                outputFormat == ConverterService.SlideFormat.NDPI ||
                outputFormat == ConverterService.SlideFormat.DICOM;
            bool visible = inputSupported && outputSupported;
            checkboxAnonymizeSlide.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        #endregion Event handlers
    }
}
