/*
 * Builds a FolderData record for one server folder. It asks the server for the folder's
 * attributes, copies the rights and the name into the record, then walks parent IDs up to
 * ROOTFOLDERGUID to build a URL-style path and a directory path. Both overloads do this work: the
 * first gets its client from ConnectionPoolSingleton using credentials, and the second takes an
 * open ServerConnection and also links a chain of parent FolderData objects that hold only IDs.
 * Both return null when there is no connection or when any step throws.
 */
using ClCHand.wrapper;
using ConverterService;
using Converter;

public class FolderInfo
{

    public FolderData getDefaultFolder(string servername, bool secureconnection, string username, string password, string folderguid)
    {
        SeClientConnectionHandler sclient;
        string fullServerName = "";
        string sessionID = "";
        ConverterService.ConnectionPool.ConnectionResult cres;
        sclient = ConnectionPoolSingleton.Instance.ConnectServer(servername, username, password, secureconnection, out fullServerName, out sessionID, out cres);
        // Without a client nothing can be queried, so the caller gets null rather than a partly
        // filled record.
        if (sclient == null)
            return null;
        FolderData folder = new FolderData();
        try
        {
            // If the client does not implement ISeClientConnectionHandler2, the cast throws and
            // the catch below returns null.
            ISeClientConnectionHandler2 ch = (ISeClientConnectionHandler2)sclient;

            int[] idslist = { (int)com.rentavio.or.FolderAttributeOutType.foatSuccsessorsIDs,(int)com.rentavio.or.FolderAttributeOutType.foatParentIDs,(int)com.rentavio.or.FolderAttributeOutType.foatRights };

            // Retrieve folder attributes
            object atts, atts2, tmp;
            // The three out objects carry the requested attribute groups: the rights are read from
            // tmp, and the name and parent ID are read from atts2.
            ch.GetFolderParams(folderguid, idslist, out atts, out atts2, out tmp);
            // Parse rights
            {
                // Rights arrive as a two-dimensional array whose row 1 holds read, write and save
                // in columns 0 to 2. If tmp is not such an array, these fields are left unset.
                var linearray = tmp as object[,];
                if (linearray != null)
                {
                    folder.read = int.Parse(linearray[1, 0].ToString());
                    folder.write = int.Parse(linearray[1, 1].ToString());
                    folder.save = int.Parse(linearray[1, 2].ToString());
                }
            }
            // Fill folder structure
            folder.servername = servername;
            folder.username = username;
            folder.password = password;
            folder.secureconnection = secureconnection;
            {
                // If atts2 is not a two-dimensional array, linearray is null and the index throws,
                // which ends in the catch returning null.
                var linearray = atts2 as object[,];
                folder.name = linearray[1,1].ToString(); // foatFolderName
                folder.displayname =  linearray[1,1].ToString();
            }
            folder.id = folderguid;
            folder.type = FolderType.FT_FOLDER;
            folder.folderloaded = false;
            folder.slidesloaded = false;
            string fspath = folder.secureconnection ? "https://" : "http://";
            fspath += folder.servername;
            folder.serverpath = fspath; //full path fo server
            string dirpath = "";

            // Only non-root folders get the "Root directory" prefix on both paths.
            if (folder.id != "ROOTFOLDERGUID")
            {
                fspath += "/Root directory";
                dirpath = "Root directory";
            }

            string path = string.Empty;
            {
                var linearray = atts2 as object[,];
                string parentid = linearray[1, 2].ToString();
                // Each pass queries the current parent, prepends "/" plus its name and moves to
                // that parent's parent. The path therefore reads from the top-most ancestor down
                // to the nearest parent, and the root's own name is never added. The call
                // overwrites atts2 and tmp, so the rights and name must be read before this loop.
                while (parentid != "ROOTFOLDERGUID")
                    {
                        ch.GetFolderParams(parentid, idslist, out atts, out atts2, out tmp);
                        linearray = atts2 as object[,];
                        string s = "/" + linearray[1, 1].ToString();
                        path = path.Insert(0,s);
                        parentid = linearray[1, 2].ToString();
                    }
            }
            fspath = fspath + path;
            fspath = fspath + "/" + folder.name;
            if (path != "")
                dirpath = dirpath + path + "/" + folder.name;
            else
                if (folder.id != "ROOTFOLDERGUID")
                    dirpath = dirpath + "/" + folder.name;
                else
                    dirpath = dirpath + folder.name;
            folder.directorypath = dirpath;
            folder.path = fspath;	// path file
            // ... and return it
            return folder;
        }
        catch
        {
            // Every exception, whether from the server call, a cast, a null array or int.Parse,
            // becomes a null result.
            return null;
        }

    }

    /// <summary>
    /// Create FolderData
    /// </summary>
    /// <param name="sc">Connection to server</param>
    /// <param name="folderguid"></param>
    /// <returns></returns>
    public FolderData getDefaultFolder(ServerConnection sc, string folderguid)
    {
        if (sc == null)
            return null;
        FolderData folder = new FolderData();
        try
        {
            // The cast relies on sc.client implementing ISeClientConnectionHandler2. If it does
            // not, the cast throws and the method returns null.
            ISeClientConnectionHandler2 ch = (ISeClientConnectionHandler2)sc.client;

            int[] idslist = { (int)com.rentavio.or.FolderAttributeOutType.foatSuccsessorsIDs, (int)com.rentavio.or.FolderAttributeOutType.foatParentIDs, (int)com.rentavio.or.FolderAttributeOutType.foatRights };

            // Retrieve folder attributes
            object atts, atts2, tmp;
            ch.GetFolderParams(folderguid, idslist, out atts, out atts2, out tmp);
            // Parse rights
            {
                var linearray = tmp as object[,];
                if (linearray != null)
                {
                    folder.read = int.Parse(linearray[1, 0].ToString());
                    folder.write = int.Parse(linearray[1, 1].ToString());
                    folder.save = int.Parse(linearray[1, 2].ToString());
                }
            }
            // Fill folder structure
            folder.servername = sc.server;
            folder.username = sc.username;
            folder.password = sc.password;
            folder.secureconnection = sc.secure;
            {
                var linearray = atts2 as object[,];
                folder.name = linearray[1, 1].ToString(); // foatFolderName
                folder.displayname = linearray[1, 1].ToString();
            }
            folder.id = folderguid;
            folder.type = FolderType.FT_FOLDER;
            folder.folderloaded = false;
            folder.slidesloaded = false;
            string fspath = folder.secureconnection ? "https://" : "http://";
            fspath += folder.servername;
            folder.serverpath = fspath; //full path fo server
            string dirpath = "";

            if (folder.id != "ROOTFOLDERGUID") //if not root folder then path now starts with "/Root directory"
            {
                fspath += "/Root directory"; 
                dirpath = "Root directory";
            }

            string path = string.Empty;
            {
                var linearray = atts2 as object[,];
                string parentid = linearray[1, 2].ToString();
                // The parent chain starts with a node holding only the immediate parent's ID. A
                // folder directly under the root therefore gets a parent whose id is
                // ROOTFOLDERGUID.
                folder.parent = new FolderData() { id = linearray[1, 2].ToString() };
                FolderData currFolder = folder.parent; 
                while (parentid != "ROOTFOLDERGUID")
                {
                    ch.GetFolderParams(parentid, idslist, out atts, out atts2, out tmp);
                    linearray = atts2 as object[,];
                    string s = "/" + linearray[1, 1].ToString();
                    path = path.Insert(0, s);
                    parentid = linearray[1, 2].ToString();
                    // Each pass hangs the next ancestor's ID under the current node and then
                    // descends to it, so the last node added holds ROOTFOLDERGUID. No node in the
                    // chain gets a name or rights.
                    currFolder.parent = new FolderData() { id = linearray[1, 2].ToString() };
                    currFolder = currFolder.parent;

                }
            }
            fspath = fspath + path;
            fspath = fspath + "/" + folder.name;
            if (path != "")
                dirpath = dirpath + path + "/" + folder.name;
            else
                if (folder.id != "ROOTFOLDERGUID")
                    dirpath = dirpath + "/" + folder.name;
                else
                    dirpath = dirpath + folder.name;
            folder.directorypath = dirpath;
            folder.path = fspath;	// path file
                                    // ... and return it
            return folder;
        }
        catch
        {
            // Any failure while walking ancestors discards the partly built chain and returns
            // null.
            return null;
        }

    }
}
