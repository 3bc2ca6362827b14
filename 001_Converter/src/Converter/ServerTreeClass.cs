/*
 * Builds a tree of server folders over a ServerConnection, loaded one level at a time, and lists
 * their slides, logging in through ServerLoginWindow when the connection does not answer.
 * initContent and refreshserver decide whether a login is needed by probing GetCurrentUser.
 * initTree then reads the root folder on a BackgroundWorker through initRoot and, back on the UI
 * thread, either enables the tree or hands the root to MainWindow or ServerFolderWindow to select
 * a path. Subfolders and getFolderContent each fetch one level on demand, copying server, user,
 * password and secure flag onto every node. IsLoggedIn is shared state that the constructor, the
 * login flow and each failed server call update, and the refresh methods branch on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClCHand.wrapper;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.ComponentModel;

using System.Windows.Threading;
using System.Runtime.CompilerServices;
using ConverterService;

namespace Converter
{
    public class ServerTreeClass
    {
        /// <summary>
        /// initContent replaces this with initLogin's return value, so it becomes null when a login
        /// started there is cancelled.
        /// </summary>
        public ServerConnection m_connectionServer;
        Window m_wndParent;
        TreeView m_TreeView;
        StackPanel m_StackPanel;

        public bool IsLoggedIn { get; set; }

        // --- constructor for caller without server logon function
        public ServerTreeClass(ServerConnection c, Window win, TreeView t, StackPanel l)
        {
            IsLoggedIn = false;
            m_connectionServer = c;
            // A null connection leaves IsLoggedIn false; otherwise any exception from the
            // GetCurrentUser probe counts as logged out.
            if (m_connectionServer != null)
            {
                try
                {
                    m_connectionServer.client.GetCurrentUser();
                    IsLoggedIn = true;
                }
                catch
                {
                    IsLoggedIn = false;
                }
            }
            m_wndParent = win;
            m_TreeView = t;
            m_StackPanel = l;
        }

        // --- login to server
        public ServerConnection initLogin()
        {
            if (m_wndParent.GetType() == typeof(ServerFolderWindow))
            {
                m_wndParent.Opacity = 0;   // hidden because nested login windows confused navigation after session timeouts
            }


            if (m_connectionServer != null)
            { // pass the most current server instantiation settings; otherwise "https://" will get stripped off the beginning of this.server and not make a secure connection
                ServerLoginWindow.LoginInfoInstance = new ServerLoginWindow.LoginInfo
                {
                    servername = m_connectionServer.server,
                    username = m_connectionServer.username,
                    password = m_connectionServer.password,
                    secureconnection = m_connectionServer.secure
                };
            } 
            else {
                // With no connection yet, the dialog starts with no login data.
                ServerLoginWindow.LoginInfoInstance = null;
            }

            ServerLoginWindow logonDialog = new ServerLoginWindow();
            // show logon dialog
            logonDialog.Owner = m_wndParent;
            // LoginInfoInstance is static, so the values set above, or whatever the dialog leaves
            // there, are what GetConnection uses below.
            logonDialog.LoginFunction = ConnectionPoolSingleton.Instance.BeginConnectServer;
            logonDialog.ShowDialog();

            // unless cancelled
            if (logonDialog.DialogResult != false)
            {
                if (m_connectionServer == null)
                {
                    m_connectionServer = new ServerConnection();
                }

                // connect with the login data
                if (ServerLoginWindow.LoginInfoInstance != null)
                {
                    try
                    {
                        // Only server, user and the secure flag pick the pooled connection; the
                        // password is copied onto m_connectionServer afterwards.
                        SeClientConnectionHandler conn = ConnectionPoolSingleton.Instance.GetConnection(
                            ServerLoginWindow.LoginInfoInstance.servername,
                            ServerLoginWindow.LoginInfoInstance.username,
                            ServerLoginWindow.LoginInfoInstance.secureconnection); 

                        if (conn != null)
                        {
                            m_connectionServer.client = conn;
                            m_connectionServer.server = ServerLoginWindow.LoginInfoInstance.servername;
                            m_connectionServer.username = ServerLoginWindow.LoginInfoInstance.username;
                            m_connectionServer.secure = ServerLoginWindow.LoginInfoInstance.secureconnection;
                            m_connectionServer.password = ServerLoginWindow.LoginInfoInstance.password;
                            IsLoggedIn = true;
                        }
                        else
                        {
                            ServerLoginWindow.LoginInfoInstance = null; // kill this if a bad connection was intended and start over.
                            // The nested call shows the dialog again with no login data. Its
                            // return value is dropped, and its effect reaches this call through
                            // m_connectionServer and IsLoggedIn.
                            initLogin();
                        }

                    }
                    catch
                    {
                        ServerLoginWindow.LoginInfoInstance = null; // kill this if a bad connection was intended and start over.
                        initLogin();
                    }

                }

                // Opacity is set back to 1 on both paths, undoing the hiding above when the owner
                // is a ServerFolderWindow.
                m_wndParent.Opacity = 1;

                return m_connectionServer;

            }
            else
            {
                m_wndParent.Opacity = 1;

                return null;

            }
        }

        /// <summary>
        /// Returns null on any failure. Otherwise it returns a root FolderData whose name and
        /// description come from the content array and whose rights come from the rights array,
        /// both read at row 1.
        /// </summary>
        public FolderData initRoot()
        {
            FolderData rootfolder = new FolderData();
            try
            {
                ClCHand.wrapper.ISeClientConnectionHandler2 cch = (ISeClientConnectionHandler2)m_connectionServer.client;
                // get root folder info
                object ids = null;
                object content = null;
                object rights = null;

                int[] requestedTags = { 1, 2, 3, 4, 5, 6, 7, 8 };

                try
                {
                    cch.GetFolderParams("ROOTFOLDERGUID", requestedTags, out ids, out content, out rights);

                }
                catch(Exception e2)
                {
                    // After a first failure the pooled connection is dropped, a new one is made
                    // with the stored password and the request is tried once more. If either step
                    // fails, initRoot returns null.
                    ConverterService.ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((UInt32)e2.HResult, m_connectionServer.client);
                    ConverterService.ConnectionPoolSingleton.Instance.RemoveConnection(m_connectionServer.server, m_connectionServer.username, m_connectionServer.secure);

                    ClCHand.wrapper.SeClientConnectionHandler cnew = ConverterService.ConnectionPoolSingleton.Instance.ConnectServer(
                        m_connectionServer.server, m_connectionServer.username, m_connectionServer.password, m_connectionServer.secure,
                        out string fullServerName,
                        out string sessionID,
                        out ConverterService.ConnectionPool.ConnectionResult cresult);
                    if (cnew == null)
                        return null;

                    cch = (ISeClientConnectionHandler2)cnew;  
                    
                    try
                    {
                        cch.GetFolderParams("ROOTFOLDERGUID", requestedTags, out ids, out content, out rights);

                    }
                    catch
                    {
                        return null;
                    }

                    // The new client replaces the old one only after the retry has succeeded.
                    m_connectionServer.client = cnew;

                }

                // The as casts give null if the server returns another shape. If rights is null,
                // the default read, write and save values are kept; if content is null, the name
                // lookup below throws, and the outer catch turns that into null.
                object[,] adRootFolder = rights as object[,];
                object[,] attr3RootFolder = content as object[,];

                // set security attributes based on ownership
                if (adRootFolder != null)
                {
                    // int.Parse throws on a value that is not a number, and the outer catch turns
                    // that into a null result.
                    rootfolder.read = int.Parse((adRootFolder[1, 0].ToString()));
                    rootfolder.write = int.Parse((adRootFolder[1, 1].ToString()));
                    rootfolder.save = int.Parse((adRootFolder[1, 2].ToString()));
                }

                rootfolder.servername = m_connectionServer.server;
                rootfolder.username = m_connectionServer.username;
                rootfolder.password = m_connectionServer.password;
                rootfolder.secureconnection = m_connectionServer.secure;

                string envelope = (rootfolder.secureconnection) ? "https://" : "http://";

                // An extra child of type FT_NULL gives the node an item before its real subfolders
                // are read; folderloaded stays false here.
                rootfolder.Items.Add(new FolderData() { type = FolderType.FT_NULL });

                rootfolder.name = attr3RootFolder[1, 1].ToString();
                rootfolder.displayname = envelope + rootfolder.servername + "/" + rootfolder.name + " (" + m_connectionServer.username + ")";

                rootfolder.id = "ROOTFOLDERGUID";
                rootfolder.type = FolderType.FT_FOLDER;
                rootfolder.folderloaded = false;
                rootfolder.slidesloaded = false;
                rootfolder.parent = null;
                rootfolder.serverpath = envelope + rootfolder.servername;
                // Subfolders extend this with "/" and each folder name.
                rootfolder.directorypath = rootfolder.name;

                rootfolder.ccdata = new CaseCenterFolderData();
                rootfolder.ccdata.description = attr3RootFolder[1, 7].ToString(); 

                rootfolder.path = envelope + rootfolder.servername + "/" + rootfolder.name;

                rootfolder.folderhierarchy = new List<FolderHierarchy>();
                // The root is entry 0 of the hierarchy list that Subfolders copies into each
                // child.
                rootfolder.folderhierarchy.Add(new FolderHierarchy { id = 0, folder = rootfolder });

                return rootfolder;
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Returns the direct subfolders of guid as children of node. node supplies parent,
        /// serverpath, directorypath and the hierarchy list, so it must already have those set, as
        /// initRoot and earlier Subfolders calls do.
        /// </summary>
        public ObservableCollection<FolderData> Subfolders(FolderData node, string guid)
        {
            // this gets the folderlist
            object foldersLevel, foldersName, foldersAttributes, foldersType, foldersTypeSpecificAttributes;
            object attrProperty, attrPropertyAD;
            ObservableCollection<FolderData> collection = new ObservableCollection<FolderData>();

            try
            {
                m_connectionServer.client.GetSubFolderList(guid, false, out foldersLevel, out foldersName, out foldersAttributes, out foldersType, out foldersTypeSpecificAttributes, out attrProperty, out attrPropertyAD);

                // foldersLevel holds the folder ids. fN, iFolderType and foldersAttr3 are read at
                // the same index i, so each needs at least list.Length entries.
                string[] list = foldersLevel as string[];
                string[] fN = foldersName as string[];

                int[] iFolderType = attrPropertyAD as int[];
                object[,,] foldersAttr3 = foldersAttributes as object[,,];

                if (list != null)
                {
                    for (int i = 0; i < list.Length; i++)     // loop through folders
                    {
                        string sL = list[i].ToString();

                        FolderData folder = new FolderData();
                        folder.id = sL;

                        folder.name = fN[i];
                        folder.displayname = fN[i];
                        folder.type = (FolderType)iFolderType[i];

                        // Parse out the ownership attributes
                        folder.read = int.Parse((foldersAttr3[1, 0, i].ToString()));
                        folder.write = int.Parse((foldersAttr3[1, 1, i].ToString()));
                        folder.save = int.Parse((foldersAttr3[1, 2, i].ToString()));
                        // Row 1 of the attribute array gives read, write, save and underdelete in
                        // columns 0 to 3.
                        folder.underdelete = int.Parse((foldersAttr3[1, 3, i].ToString())); 

                        folder.parent = node;
                        folder.servername = m_connectionServer.server;
                        folder.username = m_connectionServer.username;
                        folder.password = m_connectionServer.password;
                        folder.secureconnection = m_connectionServer.secure;
                        folder.folderloaded = false;
                        folder.slidesloaded = false;
                        // getFolderPath walks the parent chain, so parent is set before this call.
                        folder.path = getFolderPath(folder);
                        folder.IsSelected = false;

                        folder.Items.Add(new FolderData() { type = FolderType.FT_NULL });
                        folder.serverpath = folder.parent.serverpath;
                        folder.directorypath = folder.parent.directorypath + "/" + folder.name;

                        folder.folderhierarchy = new List<FolderHierarchy>();
                        folder.folderhierarchy.AddRange(node.folderhierarchy);
                        // Count is read after the parent's entries are copied and before the Add.
                        // So root [0] gives a child [0, 2] and a grandchild [0, 2, 3].
                        folder.folderhierarchy.Add(new FolderHierarchy { id = folder.folderhierarchy.Count + 1, folder = folder });
                        collection.Add(folder);
                    }
                }
            }
            catch
            {
                // Any failure ends the loop, for example an array that came back null. Folders
                // added before it are still returned, and a GetCurrentUser probe refreshes
                // IsLoggedIn.
                if (m_connectionServer != null)
                {
                    try
                    {
                        m_connectionServer.client.GetCurrentUser();
                        IsLoggedIn = true;
                    }
                    catch
                    {
                        IsLoggedIn = false;
                    }
                }
            }

            return collection;
        }

        string getFolderPath(FolderData folder)
        {
            string subfolder = folder.name;
            List<string> hierarchy = new List<string>();

            while (folder != null)
            {
                if (folder.id == "ROOTFOLDERGUID")
                    hierarchy.Insert(0, folder.path);
                else
                    hierarchy.Insert(0, folder.name);

                folder = folder.parent;
            }

            return string.Join("/", hierarchy.ToArray());
        }

        /// <summary>
        /// Refreshes the tree; collapses all the expanded folders.
        /// </summary>
        public void initTree()
        {
            // The StackPanel is shown and the tree dimmed and disabled while the root is read.
            // bwroot_RunWorkerCompleted hides the panel again, but re-enables the tree only in its
            // manual-expand branches.
            m_TreeView.Items.Clear();

            m_StackPanel.Visibility = Visibility.Visible;
            m_TreeView.IsEnabled = false;
            m_TreeView.Opacity = 0.2;

            // start worker thread
            BackgroundWorker bwroot = new BackgroundWorker();

            // the root folder is read from the server on the worker thread
            bwroot.DoWork += new DoWorkEventHandler(bwroot_DoWork);
            // called when the thread has returned, back on the UI thread
            bwroot.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwroot_RunWorkerCompleted);
            bwroot.RunWorkerAsync();
        }


        void bwroot_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            FolderData result = e.Result as FolderData;
            m_StackPanel.Visibility = Visibility.Hidden;

            if (result != null)
            {
                m_TreeView.Items.Add(result);
                result.IsExpanded = true;
                result.IsSelected = true;

                // The runtime type must match exactly. For other owner windows nothing more runs
                // after the root is added and selected.
                if (m_wndParent.GetType() == typeof(MainWindow))
                {
                    if (Converter.MainWindow.m_bIsManualExpand)
                    {
                        m_StackPanel.Visibility = Visibility.Hidden;
                        m_TreeView.IsEnabled = true;
                        m_TreeView.Opacity = 1;
                    }
                    else
                    {
                        MainWindow mw = (MainWindow)m_wndParent;
                        mw.m_ServerTree = this; // required since initTree does not load mw.m_ServerTree
                        mw.SelectServerFolderPath(result);
                    }
                }
                else if (m_wndParent.GetType() == typeof(ServerFolderWindow))
                {

                    if (ServerFolderWindow.manualexpand)
                    {

                        m_StackPanel.Visibility = Visibility.Hidden;
                        m_TreeView.IsEnabled = true;
                        m_TreeView.Opacity = 1;
                    }
                    else
                    {
                        ServerFolderWindow w = (ServerFolderWindow)m_wndParent;
                        w.tree = this;
                        w.selectServerFolderPath(result);
                    }
                }
            }
            else
            {
                // A failed root read marks the session as logged out, so refreshserver(false) goes
                // to initContent(false). That opens the login dialog and, on success, runs
                // initTree again.
                IsLoggedIn = false;
                refreshserver(false);
            }
            
        }
        /// <summary>
        /// Reads the root folder on the worker thread and passes it on as the result.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void bwroot_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread; initRoot only uses the connection and does not touch the
            // controls.
            e.Result = initRoot();
        }

        /// <summary>
        /// If the probe throws, which also happens when the connection or client is null, initLogin
        /// runs and its return value replaces m_connectionServer. The tree is rebuilt only if
        /// IsLoggedIn ends up true.
        /// </summary>
        public void initContent()
        {
            try
            {
                m_connectionServer.client.GetCurrentUser();
                IsLoggedIn = true;
            }
            catch
            {
                m_connectionServer = initLogin();
            }
            if (IsLoggedIn)
                initTree();
        }

        /// <summary>
        /// With isRootReady false the probe is skipped and a login is forced, even if the current
        /// connection still answers.
        /// </summary>
        public void initContent(bool isRootReady)
        {
            if (isRootReady)
            {
                try
                {
                    // this works if we are already logged in
                    m_connectionServer.client.GetCurrentUser();
                    IsLoggedIn = true;
                }
                catch
                {
                    m_connectionServer = initLogin();
                }
            }
            else
            {
                IsLoggedIn = false;
                m_connectionServer = initLogin();
            }

            if (IsLoggedIn)
                initTree();
        }

        /// <summary>
        /// When logged in, the tree is rebuilt with no connection check; otherwise initContent
        /// probes and may log in.
        /// </summary>
        public void refreshserver()
        {
            if (IsLoggedIn)
            {
                m_TreeView.Items.Clear();
                initTree();
            }
            else
            {
                initContent();
            }
        }

        /// <summary>
        /// Works like refreshserver() except that a false isRootReady forces a new login through
        /// initContent(false).
        /// </summary>
        public void refreshserver(bool isRootReady)
        {
            if (IsLoggedIn)
            {
                m_TreeView.Items.Clear();
                initTree();
            }
            else
            {
                if (isRootReady)
                {
                    initContent();
                }
                else if (!isRootReady)
                {
                    initContent(isRootReady);
                }
            }
        }

        /// <summary>
        /// Nulling the client makes the probe in initContent throw, so a login dialog opens with no
        /// login data, since LoginInfoInstance is cleared. When IsLoggedIn was already false the
        /// client is kept, and the probe may still succeed without a dialog.
        /// </summary>
        public void switchserver()
        {
            if (IsLoggedIn)
            {
                m_connectionServer.client = null;
            }

            ServerLoginWindow.LoginInfoInstance = null;

            IsLoggedIn = false;
            m_TreeView.Items.Clear();
            initContent();
        }
        

        /// <summary>
        /// Returns only the entries of folder that pass the tag and type checks below, and none at
        /// all unless folder.read and folder.write are both 1.
        /// </summary>
        public ObservableCollection<SlideData> getFolderContent(FolderData folder)
        {
            object slideIDs,
                   slideParams,
                   slideNames,
                   slideTypes,
                   slideAttr3,
                   slideAttr,
                   slideAD;

            int[] requestedTags = { 14, 2001, 2002, 2004, 2007 };

            ObservableCollection<SlideData> slides = new ObservableCollection<SlideData>();

            try
            {
                m_connectionServer.client.GetFolderContent(folder.id, requestedTags,
                out slideIDs,
                out slideParams,
                out slideNames,
                out slideTypes,
                out slideAttr3,
                out slideAttr,
                out slideAD);

                string[] list = slideIDs as string[];
                string[] lnames = slideNames as string[];
                int[] types = slideTypes as int[];
                object[,,] objAttr3 = slideAttr3 as object[,,];
                object[,,] objADData = slideAD as object[,,];
                // objAttrData and objADData are both casts of slideAD. So the filter value and the
                // organ, staining, description and barcode values all come from row 1 of the same
                // array, columns 0 to 4.
                object[,,] objAttrData = slideAD as object[,,];

                // loop through all slides in the current folder and build a list
                if (list != null)
                {
                    // lnames, types, objAttr3 and objADData are each read at the same index i as
                    // list.
                    for (int i = 0; i < Enumerable.Count(list); i++)
                    {
                        // slide images only
                        if (objAttr3[1, 0, i].ToString() == "21")
                            if (types[i] == 41 || types[i] == 45)
                                if (objADData[1, 0, i].ToString() == "121" && folder.read == 1 && folder.write == 1)
                                {
                                    SlideData data = new SlideData();

                                    data.id = list[i];
                                    data.name = lnames[i];
                                    data.displayname = lnames[i];
                                    data.inputtype = FileType.FT_SERVER;
                                    // The slide path extends the folder path, which starts with
                                    // the server URL; getFolderContentRecursive relies on that to
                                    // build display names.
                                    data.path = folder.path + "/" + data.name;
                                    data.servername = folder.servername;
                                    data.secureconnection = folder.secureconnection;
                                    data.username = folder.username;
                                    data.password = folder.password;
                                    data.annotationdata = null;

                                    data.write = folder.write;
                                    data.read = folder.read;
                                    data.save = folder.save;

                                    data.ccdata = new CaseCenterSlideData();

                                    data.ccdata.organvalue = objAttrData[1, 2, i].ToString();
                                    data.ccdata.stainingvalue = objAttrData[1, 1, i].ToString();
                                    data.ccdata.description = objAttrData[1, 3, i].ToString();
                                    data.ccdata.barcode = objAttrData[1, 4, i].ToString();

                                    data.parentfolder = folder;

                                    slides.Add(data);
                                }
                    }
                }
            }
            catch
            {
                // As in Subfolders, slides added before a failure are returned, and a
                // GetCurrentUser probe refreshes IsLoggedIn.
                if (m_connectionServer != null)
                {
                    try
                    {
                        m_connectionServer.client.GetCurrentUser();
                        IsLoggedIn = true;
                    }
                    catch
                    {
                        IsLoggedIn = false;
                    }
                }
            }

            return slides;
        }

        // recursively fetch slides from the subfolders of a certain folder
        public ObservableCollection<SlideData> getFolderContentRecursive(FolderData folder)
        {
            // Collects slides depth first: the folder's own slides, then each subfolder's slides
            // in full before the next subfolder. Each folder visited costs one GetFolderContent
            // and one GetSubFolderList call.
            ObservableCollection<SlideData> collection = new ObservableCollection<SlideData>();
            ObservableCollection<SlideData> folderSlides = getFolderContent(folder);

            foreach (SlideData sl in folderSlides)
            {
                sl.displayname = sl.path.Substring(sl.path.IndexOf(sl.servername) + sl.servername.Length + 1);
                collection.Add(sl);
            }

            foreach (FolderData child in this.Subfolders(folder, folder.id))
            {
                foreach (SlideData childslide in getFolderContentRecursive(child))
                {
                    // Slides from deeper levels already got this display name in the nested call;
                    // working it out again gives the same text.
                    childslide.displayname = childslide.path.Substring(childslide.path.IndexOf(childslide.servername) + childslide.servername.Length + 1);
                    collection.Add(childslide);
                }
            }

            return collection;
        }
    }
}
