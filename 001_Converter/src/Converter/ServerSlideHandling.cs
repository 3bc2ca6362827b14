/*
 * Reads slide and folder metadata from an image server through a pooled client connection and
 * turns it into SlideData and FolderData objects. It also looks up or creates organ and staining
 * enumeration values. Every server call goes through the shared ConnectionPoolSingleton: when a
 * call fails, the pooled connection is dropped if the HResult marks its slot as expired or
 * missing. The slide and folder loaders then reconnect and retry their first query once. Folder
 * paths are built by walking parent GUIDs upward, one GetFolderParams call per level, until the
 * special "ROOTFOLDERGUID" is reached, while the enum lookups fetch both enum lists on every call
 * and search them in memory.
 */
using ClCHand.wrapper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Converter
{
    internal class ServerSlideHandling
    {
        /// <summary>
        /// Enum type ID for organ values; GetEnumList sorts entries into the organ list by
        /// comparing the string form of this constant with each entry's type column.
        /// </summary>
        public const int organ_id = 0x3E9;
        /// <summary>
        /// Enum type ID for staining values, matched the same way as organ_id.
        /// </summary>
        public const int staining_id = 0x3E8;
        /// <summary>
        /// Loads slide and folder properties for the slide with the given ID; returns 0 or an HRESULT.
        /// </summary>
        public static int GetSlideAndFolderParams(SeClientConnectionHandler client, SlideData s)
        {
            // Of these connection parameters only username is used below; the rest are just
            // out-parameter targets.
            ClCHandlerConnectionType clientType = default(ClCHandlerConnectionType);
            string server = null;
            bool secureConnection = false;
            string sessionID = null;
            bool isDemoServer = false;
            string adminUserName = null;
            string adminPassword = null;
            try
            {
                // Thrown inside the outer try, so a null slide is reported as this exception's
                // HResult instead of escaping the method.
                if (s == null) { throw (new ArgumentException("SlideData cannot be null.")); }
                string username = string.Empty;
                ((ISeClientConnectionHandler)client).GetConnectionParams(ref clientType, ref server, ref secureConnection, ref sessionID, ref username, ref isDemoServer, ref adminUserName, ref adminPassword);
                // Stored before the slide query so that a reconnect below can reattach with this
                // user name.
                s.username = username;
                // The value row of the returned table follows this order, so ds[1, 2] is the name,
                // ds[1, 1] is used as the containing folder's GUID, and columns 3 to 6 are
                // staining, organ, description and barcode.
                int[] slideParams = {
                                                    (int)ServerSlideParameters.ssParameterID,
                                                    (int)ServerSlideParameters.ssParameterHierarchyUUID,
                                                    (int)ServerSlideParameters.ssParameterName,
                                                    (int)ServerSlideParameters.ssParameterStaining,
                                                    (int)ServerSlideParameters.ssParameterOrgan,
                                                    (int)ServerSlideParameters.ssParameterDescription,
                                                    (int)ServerSlideParameters.ssParameterBarcode
                                                  };
                object parameterIDs = null, propertyContent = null;

                try
                {
                    ((ISeClientConnectionHandler)client).GetSlideParams(s.id, slideParams, out propertyContent, out parameterIDs);
                }
                catch (Exception ex)
                {
                    // Only an expired or missing connection slot leads to a retry: the stale
                    // client is dropped, a fresh one is attached with the slide's server, user,
                    // security flag and session, and the query is repeated once. Any other error
                    // returns its HResult at once.
                    if (ConverterService.ConnectionPoolSingleton.Instance.IsHResultSlotExpiredOrDoesNotExist((uint)ex.HResult))
                    {
                        ConverterService.ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, client);
                        client = ConverterService.ConnectionPoolSingleton.Instance.AttachServer(s.servername, s.username,s.secureconnection, s.sessionid);
                        if (client == null)
                        {
                            client = null;
                            // When the reattach or the retry fails, the HResult of the first
                            // exception is returned, not that of the retry.
                            return ex.HResult;
                        }
                        try
                        {
                            ((ISeClientConnectionHandler)client).GetSlideParams(s.id, slideParams, out propertyContent, out parameterIDs);
                        }
                        catch
                        {
                            client = null;
                            return ex.HResult;
                        }
                    }
                    else
                    {
                        return ex.HResult;
                    }
                }
                // A missing or non-table result makes ds null, and the indexing below then throws
                // into the outer catch.
                object[,] ds = propertyContent as object[,];
                // Trailing whitespace is trimmed from the name. The display name set here is
                // provisional and is replaced once the full path is known.
                s.name = ds[1, 2].ToString().TrimEnd();
                s.displayname = s.name;
                if (s.annotationdata != null && s.annotationdata.annotationname != string.Empty)
                {
                    s.displayname += " - " + s.annotationdata.annotationname;
                }

                // Staining and organ are stored exactly as the server returned them, without any
                // enum lookup.
                s.ccdata = new CaseCenterSlideData();
                s.ccdata.stainingvalue = ds[1, 3].ToString();
                s.ccdata.organvalue = ds[1, 4].ToString();
                s.ccdata.description = ds[1, 5].ToString();
                s.ccdata.barcode = ds[1, 6].ToString();
                FolderData folder = new FolderData();

                // Folder queries need the second interface; if the client doesn't implement it,
                // the cast throws and the outer catch turns that into an HResult.
                ISeClientConnectionHandler2 client2 = (ISeClientConnectionHandler2)client;

                int[] folderParams = {
                                                            (int)ServerFolderParameters.sfParameterName,
                                                            (int)ServerFolderParameters.sfParameterFolderRights,
                                                            (int)ServerFolderParameters.sfParameterHierarchyUUID
                                                         };
                object ids = null;
                object content = null;
                object rights = null;
                try
                {
                    // Queries the slide's folder GUID (ds[1, 1]) for its name, rights and parent
                    // GUID. Unlike the slide query, a failure here is not retried.
                    client2.GetFolderParams(ds[1, 1].ToString(), folderParams, out ids, out content, out rights);
                }
                catch (Exception ex)
                {
                    ConverterService.ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, client);
                    return ex.HResult;
                }

                // Rights come back as a separate table, and columns 0 to 2 of row 1 are parsed as
                // read, write and save. Without that table the folder keeps its default rights; a
                // non-numeric entry makes int.Parse throw into the outer catch.
                object[,] srt = rights as object[,];
                if (srt != null)
                {
                    folder.read = int.Parse(srt[1, 0].ToString());
                    folder.write = int.Parse(srt[1, 1].ToString());
                    folder.save = int.Parse(srt[1, 2].ToString());
                }
                folder.servername = s.servername;
                folder.username = s.username;
                folder.sessionid = s.sessionid;
                folder.secureconnection = s.secureconnection;
                object[,] ds1 = content as object[,];
                // Column 1 of the content row holds the folder name and column 2 its parent's
                // GUID, which seeds the walk below.
                folder.name = ds1[1, 1].ToString();
                folder.displayname = ds1[1, 1].ToString();
                folder.id = ds[1, 1].ToString();
                folder.type = FolderType.FT_FOLDER;
                folder.folderloaded = false;
                folder.slidesloaded = false;

                // The scheme follows the connection's security flag, and the URL always continues
                // with the literal "/Root directory", which stands for the tree's root.
                string serverPath = (folder.secureconnection ? "https://" : "http://") + folder.servername + @"/Root directory";
                string path = "";

                //Get folder hierarchy 
                Int32[] pars = {
                                                    (int)ServerFolderParameters.sfParameterName,            // Name of the item as a string
                                                    (int)ServerFolderParameters.sfParameterFolderRights,    // The current user rights
                                                    (int)ServerFolderParameters.sfParameterHierarchyUUID    // Unique identifier of the item
                                                 };
                string currentguid = ds1[1, 2].ToString();
                try
                {
                    while (currentguid != "ROOTFOLDERGUID")
                    {
                        client2.GetFolderParams(currentguid, pars, out ids, out content, out rights);
                        ds1 = content as object[,];
                        string newpath = @"/" + ds1[1, 1].ToString();
                        path = path.Insert(0, newpath);
                        currentguid = ds1[1, 2].ToString();
                    }
                }
                catch (Exception ex)
                {
                    ConverterService.ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, client);
                    return ex.HResult;
                }
                // The folder's own name is appended only when the folder isn't the root, so a
                // slide in the root folder gets ".../Root directory/S".
                if (folder.id != "ROOTFOLDERGUID")
                    serverPath += path + "/" + folder.name;

                folder.path = serverPath;
                s.path = folder.path + "/" + s.name;
                // Rebuilds the display name from the full path and appends the annotation name
                // when it is non-empty, replacing the provisional name set above.
                if (s.annotationdata != null)
                {
                    s.displayname = s.path;
                    if (s.annotationdata.annotationname != string.Empty)
                    {
                        s.displayname += " - " + s.annotationdata.annotationname;
                    }
                }
                else
                {
                    s.displayname = s.path;
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including parsing and casting errors, is reported only
                // through the HResult; 0 means every step succeeded.
                return ex.HResult;
            }
            return 0;
        }

        /// <summary>
        /// Loads one folder by GUID with its rights and computed paths, opening or reusing a pooled
        /// connection for the given credentials. It returns null on any failure. iHResult receives
        /// the HResult of a failed first query and keeps it even when the retry succeeds.
        /// </summary>
        public static FolderData GetDefaultFolder(string servername,bool secureconnection,string username,string password, string folderguid,string sessionid, out int iHResult)
        {
            iHResult = 0;
            #region ConnectServer
            // If the pool can't connect, the method returns null with iHResult still 0.
            SeClientConnectionHandler client = ConverterService.ConnectionPoolSingleton.Instance.ConnectServer(servername, username, password, secureconnection,out string servernameB, out string sessionIDB, out ConverterService.ConnectionPool.ConnectionResult connectionResultB);
            if (client == null) { return null; }
            #endregion
            FolderData folder = new FolderData();

            try
            {
                ISeClientConnectionHandler2 client2 = (ISeClientConnectionHandler2)client;
                Int32[] pars = {
                                                                    (int)ServerFolderParameters.sfParameterName,            // Name of the item as a string
                                                                    (int)ServerFolderParameters.sfParameterFolderRights,    // The current user rights
                                                                    (int)ServerFolderParameters.sfParameterHierarchyUUID    // Unique identifier of the item
                                                                };
                object ids = null;
                object content = null;
                object rights = null;

                try
                {
                    client2.GetFolderParams(folderguid, pars, out ids, out content, out rights);
                }
                catch (Exception ex)
                {
                    iHResult = ex.HResult;
                    // For an expired or missing slot the stale client is dropped. A known session
                    // ID is reattached; otherwise the credential-based connection is removed and
                    // opened again. The folder query is then retried once.
                    if (ConverterService.ConnectionPoolSingleton.Instance.IsHResultSlotExpiredOrDoesNotExist((uint)ex.HResult)) {
                        ConverterService.ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, client);
                        if (sessionid != null) {
                            client = ConverterService.ConnectionPoolSingleton.Instance.AttachSession(sessionid, servername,secureconnection);
                        } else {
                            ConverterService.ConnectionPoolSingleton.Instance.RemoveConnection(servername, username,secureconnection);
                            client = ConverterService.ConnectionPoolSingleton.Instance.ConnectServer(servername, username, password, secureconnection, out string sname, out string sessid, out ConverterService.ConnectionPool.ConnectionResult updconn);
                        }
                        if (client == null) { return null; }
                        client2 = (ISeClientConnectionHandler2)client;
                        try {
                            client2.GetFolderParams(folderguid, pars, out ids, out content, out rights);
                        }
                        catch {
                            return null;
                        }
                    }
                    else {
                        return null;
                    }
                }

                object[,] srt = rights as object[,];
                if (srt != null)
                {
                    folder.read = int.Parse(srt[1, 0].ToString());
                    folder.write = int.Parse(srt[1, 1].ToString());
                    folder.save = int.Parse(srt[1, 2].ToString());
                }
                folder.servername = servername;
                folder.username = username;
                folder.password = password;
                folder.secureconnection = secureconnection;
                object[,] ds1 = content as object[,];
                folder.name = ds1[1, 1].ToString();
                folder.displayname = ds1[1, 1].ToString();
                folder.id = folderguid;
                folder.type = FolderType.FT_FOLDER;
                folder.folderloaded = false;
                folder.slidesloaded = false;

                // serverpath holds only the scheme and host; path and directorypath add the
                // folder's location.
                string serverPath = (folder.secureconnection ? "https://" : "http://") + folder.servername ;
                folder.serverpath = serverPath;
                string directoryPath = "";
                // A non-root folder starts both strings at "Root directory", while the root folder
                // starts directoryPath empty so that its own name stands alone.
                if (folder.id != "ROOTFOLDERGUID")
                {
                    serverPath += @"/Root directory";
                    directoryPath = @"Root directory";
                }
                string path = "";

                //Get folder hierarchy 
                Int32[] pars1 = {
                                                    (int)ServerFolderParameters.sfParameterName,            // Name of the item as a string
                                                    (int)ServerFolderParameters.sfParameterFolderRights,    // The current user rights
                                                    (int)ServerFolderParameters.sfParameterHierarchyUUID    // Unique identifier of the item
                                                 };
                string currentguid = ds1[1, 2].ToString();
                // The same upward walk as in GetSlideAndFolderParams, but without its own catch: a
                // failure falls to the outer catch and returns null without removing the
                // connection.
                while (currentguid != "ROOTFOLDERGUID")
                {
                    client2.GetFolderParams(currentguid, pars1, out ids, out content, out rights);
                    ds1 = content as object[,];
                    string newpath = "/" + ds1[1, 1].ToString();
                    path = path.Insert(0, newpath);
                    currentguid = ds1[1, 2].ToString();
                }
                serverPath += path;
                serverPath = serverPath + "/" + folder.name;
                if (path == "")
                {
                    if (folder.id != "ROOTFOLDERGUID")
                        directoryPath = directoryPath + "/" + folder.name;
                    else
                        directoryPath += folder.name;
                }
                else
                {
                    directoryPath = directoryPath + path + "/" + folder.name;
                }
                folder.directorypath = directoryPath;

                folder.path = serverPath;
                return folder;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Does the same folder load as the other overload, but from an existing ServerConnection.
        /// It also records the parent chain, and after a reconnect it writes the new client back
        /// into sc.client so the caller keeps using it.
        /// </summary>
        public static FolderData GetDefaultFolder(ServerConnection sc, string folderguid)
        {
            if (sc == null) { return null; }
            FolderData folder = new FolderData();

            try
            {
                ISeClientConnectionHandler2 client2 = (ISeClientConnectionHandler2)sc.client;
                Int32[] pars = {
                                                                    (int)ServerFolderParameters.sfParameterName,            // Name of the item as a string
                                                                    (int)ServerFolderParameters.sfParameterFolderRights,    // The current user rights
                                                                    (int)ServerFolderParameters.sfParameterHierarchyUUID    // Unique identifier of the item
                                                                };
                object ids = null;
                object content = null;
                object rights = null;

                try
                {
                    client2.GetFolderParams(folderguid, pars, out ids, out content, out rights);
                }
                catch (Exception ex)
                {
                    // Any failure here, not only an expired slot, drops the pooled connection and
                    // reconnects with the stored credentials before a single retry.
                    ConverterService.ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, sc.client);
                    ConverterService.ConnectionPoolSingleton.Instance.RemoveConnection(sc.server, sc.username, sc.secure);
                    #region ConnectServer
                    SeClientConnectionHandler client = ConverterService.ConnectionPoolSingleton.Instance.ConnectServer(sc.server, sc.username, sc.password, sc.secure, out string server, out string sessionID, out ConverterService.ConnectionPool.ConnectionResult connectionResult);
                    if (client == null) { return null; }
                    #endregion
                    client2 = (ISeClientConnectionHandler2)client;
                    try {
                        client2.GetFolderParams(folderguid, pars, out ids, out content, out rights);
                    }
                    catch {
                        return null;
                    }
                    // Stored only after the retry succeeds; when the retry fails, sc keeps its old
                    // client.
                    sc.client = client;
                }

                object[,] srt = rights as object[,];
                if (srt != null)
                {
                    folder.read = int.Parse(srt[1, 0].ToString());
                    folder.write = int.Parse(srt[1, 1].ToString());
                    folder.save = int.Parse(srt[1, 2].ToString());
                }
                folder.servername = sc.server;
                folder.username = sc.username;
                folder.password = sc.password;
                folder.secureconnection = sc.secure;
                object[,] ds1 = content as object[,];
                folder.name = ds1[1, 1].ToString();
                folder.displayname = ds1[1, 1].ToString();
                folder.id = folderguid;
                folder.type = FolderType.FT_FOLDER;
                folder.folderloaded = false;
                folder.slidesloaded = false;

                string serverPath = (folder.secureconnection ? "https://" : "http://") + folder.servername;
                folder.serverpath = serverPath;
                string directoryPath = "";
                if (folder.id != "ROOTFOLDERGUID")
                {
                    serverPath += @"/Root directory";
                    directoryPath = @"Root directory";
                }
                string path = "";

                //Get folder hierarchy 
                Int32[] pars1 = {
                                                    (int)ServerFolderParameters.sfParameterName,            // Name of the item as a string
                                                    (int)ServerFolderParameters.sfParameterFolderRights,    // The current user rights
                                                    (int)ServerFolderParameters.sfParameterHierarchyUUID    // Unique identifier of the item
                                                 };

                // Builds a chain of placeholder FolderData objects that hold only IDs:
                // folder.parent is the direct parent, and each loop step links the next ancestor.
                // The chain ends at a node whose id is "ROOTFOLDERGUID"; for a folder directly
                // under the root, that node is folder.parent itself.
                folder.parent = new FolderData() { id = ds1[1, 2].ToString() };
                FolderData f = folder.parent;

                string currentguid = ds1[1, 2].ToString();
                while (currentguid != "ROOTFOLDERGUID")
                {
                    client2.GetFolderParams(currentguid, pars1, out ids, out content, out rights);
                    ds1 = content as object[,];
                    string newpath = "/" + ds1[1, 1].ToString();
                    path = path.Insert(0, newpath);
                    currentguid = ds1[1, 2].ToString();
                    f.parent = new FolderData() { id = ds1[1, 2].ToString() };
                    f = f.parent;
                }

                serverPath += path;
                serverPath = serverPath + "/" + folder.name;
                // Uses the same path rules as the other overload, with the two branches in reverse
                // order.
                if (path != "")
                {
                    directoryPath = directoryPath + path + "/" + folder.name;
                }
                else
                {
                    if (folder.id != "ROOTFOLDERGUID")
                        directoryPath = directoryPath + "/" + folder.name;
                    else
                        directoryPath += folder.name;
                }
                folder.directorypath = directoryPath;

                folder.path = serverPath;
                return folder;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Asks the server to create a new enum value with an empty third argument and returns the
        /// server's result. On failure it flags the command with a warning, drops a dead connection
        /// and returns 0.
        /// </summary>
        public static int CreateEnum(Command c, SeClientConnectionHandler client, int enumtype, string enumname)
        {
            try
            {
                return ((ISeClientConnectionHandler8)client).CreateEnumValue(enumtype, enumname, string.Empty);
            }
            catch (Exception ex)
            {
                c.isWarning = true;
                c.warningMessage = Properties.Resources.labelWarningEnumCreationFailed;
                ConverterService.ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, client);
                return 0;
            }
        }
        /// <summary>
        /// Finds the key of the entry whose name equals enumname, in the organ or staining list
        /// chosen by enumtype. No match, or an enumtype other than the two constants, gives null,
        /// because FirstOrDefault returns a default pair whose Key is null. If names repeat, the
        /// first one in server order wins.
        /// </summary>
        public static string GetEnumId(SeClientConnectionHandler client, int enumtype, string enumname)
        {
            string result = null;
            object[] arr_en = GetEnumList(client);
            if (arr_en== null) {return result;}
            List<KeyValuePair<string, string>> listOrganKVP = arr_en[0] as List<KeyValuePair<string, string>>;
            List<KeyValuePair<string, string>> listStainingKVP = arr_en[1] as List<KeyValuePair<string, string>>;
            if (enumtype == ServerSlideHandling.organ_id)
            {
                result = listOrganKVP.Where((x) => { return x.Value == enumname; }).FirstOrDefault().Key;
            }
            else if (enumtype == ServerSlideHandling.staining_id)
            {
                result = listStainingKVP.Where((x) => { return x.Value == enumname; }).FirstOrDefault().Key;
            }
            return result;
        }
        /// <summary>
        /// Works in reverse of GetEnumId: it maps a key to its name, with the same null results and
        /// first-match rule.
        /// </summary>
        public static string GetEnumName(SeClientConnectionHandler client, int enumtype, string enumvalue)
        {
            string result = null;
            object[] arr_en = GetEnumList(client);
            if (arr_en == null) {  return result; }
            List<KeyValuePair<string, string>> listOrganKVP = arr_en[0] as List<KeyValuePair<string, string>>;
            List<KeyValuePair<string, string>> listStainingKVP = arr_en[1] as List<KeyValuePair<string, string>>;
            if (enumtype == ServerSlideHandling.organ_id)
            {
                result = listOrganKVP.Where((x) => { return x.Key == enumvalue; }).FirstOrDefault().Value;
            }
            else if (enumtype == ServerSlideHandling.staining_id)
            {
                result = listStainingKVP.Where((x) => { return x.Key == enumvalue; }).FirstOrDefault().Value;
            }
            return result;
        }
        /// <summary>
        /// Fetches both enum types in one call and splits the rows into two key/name lists. data[0]
        /// holds the organ entries and data[1] the staining entries, whatever the order of the
        /// types array.
        /// </summary>
        private static object[] GetEnumList(SeClientConnectionHandler client)
        {
            object[] data = new object[2];
            int[] types = { ServerSlideHandling.staining_id, ServerSlideHandling.organ_id };
            object returnedTypes = null;
            object returnedValues = null;
            // A failure is rethrown as a plain Exception after a dead connection is dropped.
            // GetEnumId and GetEnumName don't catch it, so it reaches their callers.
            try { ((ISeClientConnectionHandler)client).GetEnumList(types, out returnedTypes, out returnedValues); }
            catch (Exception ex) { ConverterService.ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, client); throw new Exception("GetEnumList Failed"); }
            object[,,] rocVal = returnedValues as object[,,];
            List<KeyValuePair<string, string>> listOrganKVP = new List<KeyValuePair<string, string>>();
            List<KeyValuePair<string, string>> listStainingKVP = new List<KeyValuePair<string, string>>();
            // Entries run along the third dimension. In row 1, column 1 is the type ID, compared
            // as a string, column 0 is the key and column 2 the name. Two separate passes keep
            // each list in server order.
            for (int i = 0; i < rocVal.GetLength(2); i++)
            {
                if (rocVal[1, 1, i].ToString() == ServerSlideHandling.organ_id.ToString())
                {
                    listOrganKVP.Add(new KeyValuePair<string, string>(rocVal[1, 0, i].ToString(), rocVal[1, 2, i].ToString()));
                }
            }
            for (int i = 0; i < rocVal.GetLength(2); i++)
            {
                if (rocVal[1, 1, i].ToString() == ServerSlideHandling.staining_id.ToString())
                {
                    listStainingKVP.Add(new KeyValuePair<string, string>(rocVal[1, 0, i].ToString(), rocVal[1, 2, i].ToString()));
                }
            }
            data[0] = listOrganKVP;
            data[1] = listStainingKVP;
            return data;
        }
    }
}
