// Stand-in for the slide server client (ClCHand.wrapper: SeClientConnectionHandlerClass): a small
// working replacement in which the slide server is a folder on this machine. The environment
// variable SLIDE_SERVER_ROOT names the root (by default "SlideServer" under the user's local
// application data); each server name is a folder under it holding:
//   users.txt            one "user<TAB>password" a line
//   sessions/<id>.txt    an open session: the user's name
//   folders/<id>.txt     a folder: "tag=value" lines (2 name, 3 parent id, the root when left
//                        out, 4-6 free fields, 7 type id, 8 type description; read, write,
//                        save, underdelete as 0/1); the root folder's id is ROOTFOLDERGUID
//   slides/<id>.txt      a slide: "tag=value" lines (2 folder id, 3 name, 5 state, 2001 staining,
//                        2002 organ, 2004 description, 2007 barcode, ..., scantype)
//   slides/<id>.data     the slide's data, a file or a folder
//   enums.txt            one "key<TAB>type<TAB>name" a line (type 1000 staining, 1001 organ)
// An unknown server throws 0x80072EFD, a wrong user or password 0x810300FE, a session that no
// longer exists 0x81030101.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SlideIOModuleInterface.wrapper;

namespace ClCHand.wrapper
{
    public class SeClientConnectionHandlerClass : SeClientConnectionHandler, ISeClientConnectionHandler8
    {
        private const int E_SERVER_NOT_FOUND = unchecked((int)0x80072EFD);
        private const int E_WRONG_USER_OR_PASSWORD = unchecked((int)0x810300FE);
        private const int E_SLOT_EXPIRED_OR_DOES_NOT_EXIST = unchecked((int)0x81030101);
        private const int E_NOT_FOUND = unchecked((int)0x80070002);
        private const int E_ACCESS_DENIED = unchecked((int)0x80070005);
        private const string RootFolderID = "ROOTFOLDERGUID";

        /// <summary>
        /// The server version this replacement implements.
        /// </summary>
        private const double ServerVersion = 2.0801;

        private ClCHandlerConnectionType m_eType = ClCHandlerConnectionType.ClCHandlerNone;
        private string m_strServer = string.Empty;
        private bool m_bSecure;
        private string m_strSessionID = string.Empty;
        private string m_strUser = string.Empty;
        private string m_strPassword = string.Empty;
        private string m_strServerFolder;

        public void ConnectToServer(string server, bool secure, string user, string password, int timeout, bool membership, ref bool passwordExpired, ref bool administrator, int flags, ref string singleSignOnFirst, ref string singleSignOnSecond)
        {
            string folder = ServerFolder(server);
            string usersFile = Path.Combine(folder, "users.txt");
            bool bKnown = File.Exists(usersFile) && File.ReadAllLines(usersFile).Any(x => x == user + "\t" + password);
            if (!bKnown)
            {
                throw new COMException("The user name or the password is wrong.", E_WRONG_USER_OR_PASSWORD);
            }

            string sessionID = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(folder, "sessions"));
            File.WriteAllText(Path.Combine(folder, "sessions", sessionID + ".txt"), user);
            Open(ClCHandlerConnectionType.ClCHandlerLogin, server, folder, secure, sessionID, user, password);
            passwordExpired = false;
            administrator = false;
        }

        public void AttachToSession(string server, bool secure, string sessionID, int timeout, bool membership, ref bool passwordExpired, ref bool administrator, ref bool additional, int flags, ref string singleSignOnFirst, ref string singleSignOnSecond)
        {
            string folder = ServerFolder(server);
            string sessionFile = Path.Combine(folder, "sessions", sessionID + ".txt");
            if (!File.Exists(sessionFile))
            {
                throw new COMException("The session has expired or does not exist.", E_SLOT_EXPIRED_OR_DOES_NOT_EXIST);
            }

            Open(ClCHandlerConnectionType.ClCHandlerSession, server, folder, secure, sessionID, File.ReadAllText(sessionFile), string.Empty);
            passwordExpired = false;
            administrator = false;
        }

        /// <summary>
        /// The type reads ClCHandlerNone when the handler never connected or its session is gone.
        /// </summary>
        public void GetConnectionParams(ref ClCHandlerConnectionType type, ref string enteredServer, ref bool secure, ref string sessionID, ref string user, ref bool readOnly, ref string fullServer, ref string password)
        {
            type = IsConnected() ? m_eType : ClCHandlerConnectionType.ClCHandlerNone;
            enteredServer = m_strServer;
            secure = m_bSecure;
            sessionID = m_strSessionID;
            user = m_strUser;
            readOnly = false;
            fullServer = (m_bSecure ? "https://" : "http://") + m_strServer;
            password = m_strPassword;
        }

        public double GetServerVersion()
        {
            SessionFolder();
            return ServerVersion;
        }

        public string GetCurrentUser()
        {
            SessionFolder();
            return m_strUser;
        }

        /// <summary>
        /// Lists the slides of a folder: ids, names, scan types, states (row 1 of a 2x1xn array),
        /// and the values of the requested tags (row 1 of a 2 x tags x n array).
        /// </summary>
        public void GetFolderContent(string folderID, int[] tags, out object ids, out object requestedTags, out object names, out object scanTypes, out object states, out object reserved, out object values)
        {
            Folder(folderID);
            List<KeyValuePair<string, Dictionary<string, string>>> slides = Records("slides").Where(x => Value(x.Value, "2") == folderID).ToList();
            object[,,] stateValues = new object[2, 1, slides.Count];
            object[,,] tagValues = new object[2, tags.Length, slides.Count];
            for (int i = 0; i < slides.Count; ++i)
            {
                stateValues[0, 0, i] = 5;
                stateValues[1, 0, i] = Value(slides[i].Value, "5");
                for (int j = 0; j < tags.Length; ++j)
                {
                    tagValues[0, j, i] = tags[j];
                    tagValues[1, j, i] = Value(slides[i].Value, tags[j].ToString());
                }
            }
            ids = slides.Select(x => x.Key).ToArray();
            requestedTags = tags;
            names = slides.Select(x => Value(x.Value, "3")).ToArray();
            scanTypes = slides.Select(x => int.Parse(Value(x.Value, "scantype", "0"))).ToArray();
            states = stateValues;
            reserved = null;
            values = tagValues;
        }

        /// <summary>
        /// Lists the direct subfolders: ids, names, rights (row 1 of a 2x4xn array: read, write,
        /// save, underdelete) and type ids.
        /// </summary>
        public void GetSubFolderList(string folderID, bool reserved, out object ids, out object names, out object rights, out object types, out object reserved1, out object reserved2, out object folderTypes)
        {
            Folder(folderID);
            List<KeyValuePair<string, Dictionary<string, string>>> folders = Records("folders").Where(x => x.Key != RootFolderID && Value(x.Value, "3", RootFolderID) == folderID).ToList();
            object[,,] rightValues = new object[2, 4, folders.Count];
            for (int i = 0; i < folders.Count; ++i)
            {
                string[] rightNames = { "read", "write", "save", "underdelete" };
                for (int j = 0; j < rightNames.Length; ++j)
                {
                    rightValues[0, j, i] = rightNames[j];
                    rightValues[1, j, i] = Right(folders[i].Value, rightNames[j]);
                }
            }
            ids = folders.Select(x => x.Key).ToArray();
            names = folders.Select(x => Value(x.Value, "2")).ToArray();
            rights = rightValues;
            types = folders.Select(x => int.Parse(Value(x.Value, "7", "0"))).ToArray();
            reserved1 = null;
            reserved2 = null;
            folderTypes = types;
        }

        /// <summary>
        /// Answers the requested tags of a folder: values hold tags 1 to 8 in columns 0 to 7 (row
        /// 0 the tag, row 1 its value), rights hold read, write and save.
        /// </summary>
        public void GetFolderParams(string folderID, int[] tags, out object requestedTags, out object values, out object rights)
        {
            Dictionary<string, string> folder = Folder(folderID);
            object[,] folderValues = new object[2, 8];
            for (int i = 0; i < 8; ++i)
            {
                folderValues[0, i] = i + 1;
                folderValues[1, i] = i == 0 ? folderID : Value(folder, (i + 1).ToString(), i == 2 ? RootFolderID : string.Empty);
            }
            object[,] rightValues = new object[2, 3];
            string[] rightNames = { "read", "write", "save" };
            for (int i = 0; i < rightNames.Length; ++i)
            {
                rightValues[0, i] = rightNames[i];
                rightValues[1, i] = Right(folder, rightNames[i]);
            }
            requestedTags = tags;
            values = folderValues;
            rights = rightValues;
        }

        /// <summary>
        /// Answers the requested tags of a slide in their order: row 0 the tag, row 1 its value.
        /// </summary>
        public void GetSlideParams(string slideID, int[] tags, out object values, out object requestedTags)
        {
            Dictionary<string, string> slide = Slide(slideID);
            object[,] slideValues = new object[2, tags.Length];
            for (int i = 0; i < tags.Length; ++i)
            {
                slideValues[0, i] = tags[i];
                slideValues[1, i] = tags[i] == 1 ? slideID : Value(slide, tags[i].ToString());
            }
            values = slideValues;
            requestedTags = tags;
        }

        /// <summary>
        /// Makes a slide in the folder (an empty id puts it into the root folder) from the tag/value
        /// columns of parameters and returns the slide object its data is written through.
        /// </summary>
        public object CreateSlide(string folderID, string name, int scanType, string guid, string profile, int reserved1, int reserved2, object[,] parameters, object reserved3, long flags, out string slideID)
        {
            string folder = folderID == string.Empty ? RootFolderID : folderID;
            Writable(Folder(folder));
            Dictionary<string, string> slide = new Dictionary<string, string>();
            slide["2"] = folder;
            slide["3"] = name;
            slide["scantype"] = scanType.ToString();
            SetValues(slide, parameters);
            slideID = Guid.NewGuid().ToString("N");
            Save("slides", slideID, slide);

            SeSlideInOutClass slideInOut = new SeSlideInOutClass();
            slideInOut.CreateSlide(DataPath(slideID), guid, name, profile, reserved1, reserved2);
            return slideInOut;
        }

        /// <summary>
        /// Opens the slide's data; info holds id, name and whether the data is there (1 or 0), and
        /// without data the slide object is null.
        /// </summary>
        public object OpenSlide(string slideID, int fileType, out object info)
        {
            Dictionary<string, string> slide = Slide(slideID);
            string data = DataPath(slideID);
            bool bAvailable = File.Exists(data) || Directory.Exists(data);
            object[,] slideInfo = new object[2, 3];
            slideInfo[0, 0] = 1;
            slideInfo[1, 0] = slideID;
            slideInfo[0, 1] = 3;
            slideInfo[1, 1] = Value(slide, "3");
            slideInfo[0, 2] = "data";
            slideInfo[1, 2] = bAvailable ? 1 : 0;
            info = slideInfo;

            if (!bAvailable)
            {
                return null;
            }
            SeSlideInOutClass slideInOut = new SeSlideInOutClass();
            slideInOut.OpenSlide(data, CSeSlideOpenMode.SO_READ);
            return slideInOut;
        }

        public void DeleteSlide(string slideID)
        {
            Slide(slideID);
            string data = DataPath(slideID);
            if (Directory.Exists(data))
            {
                Directory.Delete(data, true);
            }
            File.Delete(data);
            File.Delete(Path.Combine(SessionFolder(), "slides", slideID + ".txt"));
        }

        public void SetSlideState(string slideID, object[,] state)
        {
            Dictionary<string, string> slide = Slide(slideID);
            SetValues(slide, state);
            Save("slides", slideID, slide);
        }

        /// <summary>
        /// Answers the list values of the given types: row 1 of a 2x3xn array holds key, type and
        /// name.
        /// </summary>
        public void GetEnumList(int[] types, out object requestedTypes, out object values)
        {
            List<string[]> entries = EnumEntries().Where(x => types.Contains(int.Parse(x[1]))).ToList();
            object[,,] enumValues = new object[2, 3, entries.Count];
            string[] columnNames = { "key", "type", "name" };
            for (int i = 0; i < entries.Count; ++i)
            {
                for (int j = 0; j < 3; ++j)
                {
                    enumValues[0, j, i] = columnNames[j];
                    enumValues[1, j, i] = entries[i][j];
                }
            }
            requestedTypes = types;
            values = enumValues;
        }

        /// <summary>
        /// Adds a list value and returns its new key.
        /// </summary>
        public int CreateEnumValue(int type, string name, string description)
        {
            int key = EnumEntries().Select(x => int.Parse(x[0])).DefaultIfEmpty(0).Max() + 1;
            File.AppendAllText(Path.Combine(SessionFolder(), "enums.txt"), key + "\t" + type + "\t" + name + Environment.NewLine);
            return key;
        }

        /// <summary>
        /// Makes a subfolder with the parent's rights and returns its id; a parent without write
        /// right refuses.
        /// </summary>
        public string CreateFolder2(string parentID, string name, string field4, string field5, string field6, int typeID, string typeDescription)
        {
            Dictionary<string, string> parent = Folder(parentID);
            Writable(parent);
            Dictionary<string, string> folder = new Dictionary<string, string>();
            folder["2"] = name;
            folder["3"] = parentID;
            folder["4"] = field4;
            folder["5"] = field5;
            folder["6"] = field6;
            folder["7"] = typeID.ToString();
            folder["8"] = typeDescription;
            foreach (string right in new[] { "read", "write", "save" })
            {
                folder[right] = Right(parent, right);
            }
            string folderID = Guid.NewGuid().ToString("N");
            Save("folders", folderID, folder);
            return folderID;
        }

        private void Open(ClCHandlerConnectionType eType, string server, string folder, bool secure, string sessionID, string user, string password)
        {
            m_eType = eType;
            m_strServer = server;
            m_strServerFolder = folder;
            m_bSecure = secure;
            m_strSessionID = sessionID;
            m_strUser = user;
            m_strPassword = password;
        }

        private static string ServerFolder(string server)
        {
            string root = Environment.GetEnvironmentVariable("SLIDE_SERVER_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SlideServer");
            }
            string folder = Path.Combine(root, server);
            if (server.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !Directory.Exists(folder))
            {
                throw new COMException("The server cannot be reached: " + server, E_SERVER_NOT_FOUND);
            }
            return folder;
        }

        private bool IsConnected()
        {
            return m_strServerFolder != null && File.Exists(Path.Combine(m_strServerFolder, "sessions", m_strSessionID + ".txt"));
        }

        /// <summary>
        /// The server's folder for a call in this handler's session; throws when the session is gone.
        /// </summary>
        private string SessionFolder()
        {
            if (!IsConnected())
            {
                throw new COMException("The session has expired or does not exist.", E_SLOT_EXPIRED_OR_DOES_NOT_EXIST);
            }
            return m_strServerFolder;
        }

        private IEnumerable<KeyValuePair<string, Dictionary<string, string>>> Records(string kind)
        {
            string folder = Path.Combine(SessionFolder(), kind);
            return (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.txt") : new string[0])
                .OrderBy(x => x, StringComparer.Ordinal)
                .Select(x => new KeyValuePair<string, Dictionary<string, string>>(Path.GetFileNameWithoutExtension(x), Read(x)));
        }

        private Dictionary<string, string> Record(string kind, string id)
        {
            string file = Path.Combine(SessionFolder(), kind, id + ".txt");
            if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(file))
            {
                throw new COMException("No such item: " + id, E_NOT_FOUND);
            }
            return Read(file);
        }

        private Dictionary<string, string> Folder(string folderID)
        {
            return Record("folders", folderID);
        }

        private Dictionary<string, string> Slide(string slideID)
        {
            return Record("slides", slideID);
        }

        private string DataPath(string slideID)
        {
            return Path.Combine(SessionFolder(), "slides", slideID + ".data");
        }

        private void Save(string kind, string id, Dictionary<string, string> record)
        {
            Directory.CreateDirectory(Path.Combine(SessionFolder(), kind));
            File.WriteAllLines(Path.Combine(SessionFolder(), kind, id + ".txt"), record.Select(x => x.Key + "=" + x.Value.Replace("\r", " ").Replace("\n", " ")));
        }

        private List<string[]> EnumEntries()
        {
            string file = Path.Combine(SessionFolder(), "enums.txt");
            return (File.Exists(file) ? File.ReadAllLines(file) : new string[0]).Where(x => x.Trim() != string.Empty).Select(x => x.Split('\t')).ToList();
        }

        private static Dictionary<string, string> Read(string file)
        {
            Dictionary<string, string> record = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file))
            {
                int i = line.IndexOf('=');
                if (i > 0)
                {
                    record[line.Substring(0, i)] = line.Substring(i + 1);
                }
            }
            return record;
        }

        /// <summary>
        /// Stores tag/value columns (row 0 the tag, row 1 the value); enum values as their number.
        /// </summary>
        private static void SetValues(Dictionary<string, string> record, object[,] parameters)
        {
            for (int i = 0; parameters != null && i < parameters.GetLength(1); ++i)
            {
                if (parameters[0, i] != null)
                {
                    object value = parameters[1, i];
                    record[Convert.ToString(parameters[0, i], CultureInfo.InvariantCulture)] = value is Enum ? Convert.ToInt64(value).ToString() : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
                }
            }
        }

        private static string Value(Dictionary<string, string> record, string key, string defaultValue = "")
        {
            string value;
            return record.TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// A right missing from a folder record is granted (1), except underdelete (0).
        /// </summary>
        private static string Right(Dictionary<string, string> folder, string right)
        {
            return Value(folder, right, right == "underdelete" ? "0" : "1");
        }

        private static void Writable(Dictionary<string, string> folder)
        {
            if (Right(folder, "write") != "1")
            {
                throw new COMException("No write right on the folder.", E_ACCESS_DENIED);
            }
        }
    }
}
