/*
 * Keeps a shared list of server connection handlers and hands out an existing one when the server
 * name, user and SSL flag match, creating and pooling a new one otherwise. Most lookups first call
 * RemoveNotConnected, which asks each handler for its parameters and drops those whose connection
 * type reports none. ConnectServer logs in with credentials, AttachServer and AttachSession join
 * an existing session, and GetConnection only searches. Every list scan, add and removal outside
 * the finalizer takes m_Lock. BeginConnectServer runs ConnectServer on a BackgroundWorker and
 * hands its outputs to a callback through an eight-slot object array.
 */
using ClCHand.wrapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace ConverterService
{
    public class ConnectionPool
    {
        /// <summary>
        /// Stored as uint so it compares directly with an unsigned HRESULT, whereas
        /// COMException.ErrorCode below is a signed int.
        /// </summary>
        private const uint TDH_ERROR__PHP_SLOT_EXPIRED_OR_DOES_NOT_EXISTS = 2164457729; // 0x81030101

        /// <summary>
        /// Pairs a handler with the server name exactly as the caller typed it, so lookups can
        /// match either that text or the name the handler itself reports.
        /// </summary>
        private class ConnectionParams
        {
            public SeClientConnectionHandler Connection { get; set; }
            public string ServerNameEntered { get; set; }
        }

        private List<ConnectionParams> m_listConnections;
        /// <summary>
        /// Single worker: BeginConnectServer refuses to start while IsPendingBeginConnectServer is
        /// true, and the callback for the run is kept in EndConnectServerAction.
        /// </summary>
        private BackgroundWorker m_bwConnectServer;
        /// <summary>
        /// Guards every scan, add and removal of the list, which the background worker and other
        /// threads share.
        /// </summary>
        private readonly object m_Lock;


        /// <summary>
        /// True while the worker is running or a cancellation has been requested on it.
        /// </summary>
        public bool IsPendingBeginConnectServer
        {
            get
            {
                return (m_bwConnectServer.CancellationPending || m_bwConnectServer.IsBusy == true);
            }
        }

        /// <summary>
        /// Outcome set by ConnectServer; RunWorkerCompleted passes it to the callback as its
        /// underlying int.
        /// </summary>
        public enum ConnectionResult
        {
            WrongVersion, TimeOut, ConnectionError, UserError, Error, Ok
        }

        /// <summary>
        /// Set on each BeginConnectServer call, replacing the previous one; invoked with server
        /// name, user, password, SSL flag, full server name, session ID, result as int and the
        /// handler.
        /// </summary>
        private Action<string, string, string, bool, string, string, int, object> EndConnectServerAction { get; set; }        

        public ConnectionPool()
        {
            m_listConnections = new List<ConnectionParams>();

            m_bwConnectServer = new BackgroundWorker();
            m_bwConnectServer.DoWork += bwBeginConnectServer_DoWork;
            m_bwConnectServer.RunWorkerCompleted += bwBeginConnectServer_RunWorkerCompleted;
            m_bwConnectServer.WorkerSupportsCancellation = true;

            m_Lock = new object();
        }

        /// <summary>
        /// Releases every pooled COM handler without taking m_Lock; any exception from a release is
        /// swallowed so the finalizer does not throw.
        /// </summary>
        ~ConnectionPool()
        {
            foreach (ConnectionParams x in m_listConnections)
            {
                if (x.Connection != null)
                {
                    try
                    {
                        Marshal.FinalReleaseComObject(x.Connection);
                        x.Connection = null;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// An empty or null server name gives Error with empty outputs. Otherwise it searches the
        /// pool, and on a miss logs in, checks the version, then searches again under the lock
        /// before adding, so a handler pooled by another thread in the meantime is returned and the
        /// new one released. strFullServerNameOut receives the entered name the handler reports,
        /// not its full name.
        /// </summary>
        public SeClientConnectionHandler ConnectServer(string strServerNameEntered, string strUserNameEntered, string strPasswordEntered, bool bSecureConnectionEntered, out string strFullServerNameOut, out string strSessionIDOut, out ConnectionResult eConnectionResultOut)
        {
            if (strServerNameEntered == null || strServerNameEntered == string.Empty)
            {
                strFullServerNameOut = string.Empty;
                strSessionIDOut = string.Empty;
                eConnectionResultOut = ConnectionResult.Error;
                return null;
            }

            // Drops handlers that report no connection before searching, so a disconnected one is
            // not returned.
            RemoveNotConnected();
            SeClientConnectionHandler clcReturn = null;
            strFullServerNameOut = string.Empty;
            strSessionIDOut = string.Empty;
            // Ok remains the result whenever a pooled handler is found; only the new-connection
            // path below changes it.
            eConnectionResultOut = ConnectionResult.Ok;

            int i;
            lock (m_Lock)
            {
                for (i = 0; i < m_listConnections.Count; ++i)
                {
                    ClCHandlerConnectionType eType = default(ClCHandlerConnectionType);
                    string strEnteredServerName = null;
                    bool bSecureConnection = false;
                    string strFullServerName = null;
                    string strSessionID = null;
                    bool bRead = false;
                    string strAuthentification = null;
                    string strPassword = null;

                    // GetConnectionParams fills all eight refs; only entered name, session ID,
                    // user and SSL flag are used here.
                    m_listConnections[i].Connection.GetConnectionParams(
                        ref eType,
                        ref strEnteredServerName, ref bSecureConnection,
                        ref strSessionID, ref strAuthentification, ref bRead,
                        ref strFullServerName, ref strPassword);

                    // A handler reporting an empty entered name is skipped here. Example: the
                    // caller passes "srv" and an entry stored ServerNameEntered "srv" while its
                    // handler reports "host1"; the second clause still matches it.
                    if (strEnteredServerName != string.Empty && (strEnteredServerName == strServerNameEntered || m_listConnections[i].ServerNameEntered == strServerNameEntered) && strAuthentification == strUserNameEntered && bSecureConnection == bSecureConnectionEntered)
                    {
                        strFullServerNameOut = strEnteredServerName;
                        strSessionIDOut = strSessionID;
                        clcReturn = m_listConnections[i].Connection;
                        break;
                    }
                }
            }

            //Entered server name was not found in ConnectionPool -> start a new connection
            if (clcReturn == null)
            {
                try
                {
                    // The handler is created and logged in outside m_Lock, so other threads can
                    // use the pool while ConnectToServer blocks.
                    SeClientConnectionHandler newHandler = new SeClientConnectionHandlerClass();
                    bool bPasswordExpired = false;
                    bool bAdministrator = false;
                    string strSingleSignOnFirst = string.Empty;
                    string strSingleSignOnSecond = string.Empty;
                    // On failure this throws and control goes to the catch blocks, which map the
                    // error to a result; nothing is added to the pool.
                    newHandler.ConnectToServer(
                        strServerNameEntered, bSecureConnectionEntered,     // with/without SSL
                        strUserNameEntered, strPasswordEntered,
                        10,                                                 // connect timeout
                        false,                                              // without authentification membership
                        ref bPasswordExpired, ref bAdministrator, 0, 
                        ref strSingleSignOnFirst, ref strSingleSignOnSecond); // without SingleSignOn

                    // Servers at or below this version are rejected with WrongVersion; the new
                    // handler is released, not pooled.
                    if (newHandler.GetServerVersion() > 2.0703067252)
                    {
                        //get connection params
                        ClCHandlerConnectionType eType = default(ClCHandlerConnectionType);
                        string strEnteredServerName = null;
                        bool bSecureConnection = false;
                        string strFullServerName = null;
                        string strSessionID = null;
                        bool bRead = false;
                        string strAuthentification = null;
                        string strPassword = null;

                        // The duplicate check below compares the name, user and SSL flag the
                        // server reported, not the caller's arguments.
                        newHandler.GetConnectionParams(
                            ref eType,
                            ref strEnteredServerName, ref bSecureConnection,
                            ref strSessionID, ref strAuthentification, ref bRead,
                            ref strFullServerName, ref strPassword);

                        int j;
                        lock (m_Lock)
                        {
                            // Second scan under the lock: another thread may have pooled an equal
                            // connection during the login; if so the new handler is released and
                            // the pooled one returned.
                            for (j = 0; j < m_listConnections.Count; ++j)
                            {
                                ClCHandlerConnectionType existingType = default(ClCHandlerConnectionType);
                                string existingEnteredServerName = null;
                                bool existingbSecureConnection = false;
                                string existingFullServerName = null;
                                string existingSessionID = null;
                                bool existingbRead = false;
                                string existingAuthentification = null;
                                string existingPassword = null;

                                m_listConnections[j].Connection.GetConnectionParams(
                                    ref existingType,
                                    ref existingEnteredServerName, ref existingbSecureConnection,
                                    ref existingSessionID, ref existingAuthentification,
                                    ref existingbRead, ref existingFullServerName, ref existingPassword);

                                if ((strEnteredServerName == existingEnteredServerName || m_listConnections[j].ServerNameEntered == strEnteredServerName) && existingAuthentification == strAuthentification && bSecureConnection == existingbSecureConnection)
                                {
                                    Marshal.FinalReleaseComObject(newHandler);
                                    newHandler = null;
                                    strFullServerNameOut = existingEnteredServerName;
                                    strSessionIDOut = existingSessionID;
                                    clcReturn = m_listConnections[j].Connection;
                                    break;
                                }
                            }
                        }

                        //Entered order not yet in ConnectionPool -> Add to list and return it
                        if (clcReturn == null)
                        {
                            // Outputs come from the values the new handler reports.
                            strFullServerNameOut = strEnteredServerName;
                            strSessionIDOut = strSessionID;

                            // ServerNameEntered keeps the caller's text so later lookups with that
                            // text match even if the handler reports a different name.
                            ConnectionParams newParams = new ConnectionParams
                            {
                                Connection = newHandler,
                                ServerNameEntered = strServerNameEntered,
                            };

                            //NOTICE: add to private list is "atomic"
                            lock (m_Lock)
                            {
                                m_listConnections.Add(newParams);
                            }

                            clcReturn = newHandler;
                        }
                    }
                    else
                    {
                        // A rejected version leaves clcReturn null, so the caller receives null
                        // together with WrongVersion.
                        Marshal.FinalReleaseComObject(newHandler);
                        eConnectionResultOut = ConnectionResult.WrongVersion;
                    }
                }
                catch(COMException e)
                {
                    // Two known COM codes map to ConnectionError and UserError; any other COM
                    // code, and any non-COM exception below, gives Error. clcReturn stays null in
                    // every one of these cases.
                    if (e.ErrorCode == -2147012867) // 0x80072EFD
                    {
                        eConnectionResultOut = ConnectionResult.ConnectionError;
                    }
                    else if (e.ErrorCode == -2130509570) // 0x810300FE
                    {
                        eConnectionResultOut = ConnectionResult.UserError;
                    }
                    else
                    {
                        eConnectionResultOut = ConnectionResult.Error;
                    }
                }
                catch
                {
                    eConnectionResultOut = ConnectionResult.Error;
                }
            }

            return clcReturn;
        }

        /// <summary>
        /// Returns false without starting when IsPendingBeginConnectServer is true; otherwise
        /// stores the callback and starts the worker. With a null callback the results are computed
        /// but not delivered.
        /// </summary>
        public bool BeginConnectServer(string strServerNameEntered, string strUserNameEntered, string strPasswordEntered, bool bSecureConnectionEntered, Action<string, string, string, bool, string, string, int, object> actionEndConnectServer = null)
        {
            if (IsPendingBeginConnectServer)
            {
                return false;
            }

            EndConnectServerAction = actionEndConnectServer;

            // [0]: ServerName , [1]: Username , [2]: Password , [3]: secure connection
            object[] aiArgs = new object[4] { strServerNameEntered, strUserNameEntered, strPasswordEntered, bSecureConnectionEntered };
            m_bwConnectServer.RunWorkerAsync(aiArgs);

            return true;
        }

        /// <summary>
        /// Only requests cancellation: DoWork never checks CancellationPending, so a running
        /// ConnectServer still finishes and the callback still fires. Returns false when the worker
        /// is idle.
        /// </summary>
        public bool CancelConnectServer()
        {
            if (m_bwConnectServer.IsBusy)
            {
                m_bwConnectServer.CancelAsync();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs on a thread-pool thread and calls ConnectServer directly, so its pool access relies
        /// on m_Lock like any other caller.
        /// </summary>
        private void bwBeginConnectServer_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] argsIn = e.Argument as object[];
            // ToString on a null slot throws; that error reaches RunWorkerCompleted as e.Error and
            // the callback is skipped.
            string strServerName = argsIn[0].ToString();
            string strUserName = argsIn[1].ToString();
            string strPassword = argsIn[2].ToString();
            bool bSecure = (bool)argsIn[3];

            string strFullServerNameTemp;
            string strSessionIDTemp;
            ConnectionResult eConnectionResultTemp;
            SeClientConnectionHandler clc = ConnectServer(strServerName, strUserName, strPassword, bSecure, out strFullServerNameTemp, out strSessionIDTemp, out eConnectionResultTemp);

            // [0]: ServerName , [1]: Username , [2]: Password , [3]: secure connection
            object[] aiRetVal = new object[8] { strServerName, strUserName, strPassword, bSecure, strFullServerNameTemp, strSessionIDTemp, eConnectionResultTemp, clc };
            // Eight slots: the four inputs, then full server name, session ID, result and handler;
            // RunWorkerCompleted reads them by these indices.
            e.Result = aiRetVal;
        }

        /// <summary>
        /// Skipped when no callback is set or the worker threw; e.Result rethrows the worker's
        /// error, so it is read only when there is none.
        /// </summary>
        private void bwBeginConnectServer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (EndConnectServerAction != null && e.Error == null && e.Result != null)
            {
                object[] aiRetVal = e.Result as object[];

                // [0]: ServerName , [1]: Username , [2]: Password , [3]: secure connection , ...
                string strServerName = aiRetVal[0].ToString();
                string strUserName = aiRetVal[1].ToString();
                string strPassword = aiRetVal[2].ToString();
                bool bSecure = (bool)aiRetVal[3];

                // ... [4]: full ServerName , [5]: Session ID , [6]: ConnectionResult , [7]: calling object
                string strFullServerNameRef = aiRetVal[4].ToString();
                string strSessionIDRef = aiRetVal[5].ToString();
                // Unboxes the boxed ConnectionResult to its underlying int, e.g. Ok, the sixth
                // member, arrives as 5.
                int eConnectionResultRef = (int)aiRetVal[6];
                // Slot 7 holds the handler ConnectServer returned, or null when it failed.
                object clc = aiRetVal[7];

                EndConnectServerAction.Invoke(strServerName, strUserName, strPassword, bSecure, strFullServerNameRef, strSessionIDRef, eConnectionResultRef, clc);
            }
        }

        /// <summary>
        /// Reuses a pooled handler for the server, user and SSL flag; otherwise attaches to the
        /// given session, giving 30 as the timeout. Returns null if attaching fails, and the failed
        /// handler is released, not pooled.
        /// </summary>
        public SeClientConnectionHandler AttachServer(string strServerNameEntered, string strUserNameEntered, bool bSecureConnectionEntered, string strSessionIDEntered)
        {
            // A pooled handler matching server, user and SSL flag is returned even if its session
            // differs from strSessionIDEntered.
            SeClientConnectionHandler clcReturn = GetConnection(strServerNameEntered, strUserNameEntered, bSecureConnectionEntered);

            if (clcReturn == null)
            {
                clcReturn = new SeClientConnectionHandlerClass();
                bool bPasswordExpired = false;
                bool bAdministrator = false;
                bool bAdditionalFlag = false;
                string strSingleSignOnFirst = string.Empty;
                string strSingleSignOnSecond = string.Empty;
                try
                {
                    clcReturn.AttachToSession(
                        strServerNameEntered, bSecureConnectionEntered,
                        strSessionIDEntered, 30, false, 
                        ref bPasswordExpired, ref bAdministrator, ref bAdditionalFlag, 0, ref strSingleSignOnFirst, ref strSingleSignOnSecond);

                    ConnectionParams newParams = new ConnectionParams
                    {
                        Connection = clcReturn,
                        ServerNameEntered = strServerNameEntered,
                    };

                    //NOTICE: add to private list is "atomic"
                    lock (m_Lock)
                    {
                        m_listConnections.Add(newParams);
                    }
                }
                catch
                {
                    try
                    {
                        Marshal.FinalReleaseComObject(clcReturn);
                    }
                    catch { }
                    clcReturn = null;
                }
            }

            return clcReturn;
        }

        /// <summary>
        /// Looks up a pooled handler by session ID alone. On a miss it attaches to that session
        /// with 30 as the timeout and pools the handler only when GetConnection finds no entry for
        /// the server, the user the server reports and the SSL flag; otherwise the attached handler
        /// is returned without being pooled. On failure it is released and null returned.
        /// </summary>
        public SeClientConnectionHandler AttachSession(string strSessionIDEntered, string strServerNameEntered, bool bSecureConnectionEntered)
        {
            RemoveNotConnected();
            SeClientConnectionHandler clcReturn = null;

            int i;
            lock (m_Lock)
            {
                for (i = 0; i < m_listConnections.Count; ++i)
                {
                    ClCHandlerConnectionType eType = default(ClCHandlerConnectionType);
                    string strEnteredServerName = null;
                    bool bSecureConnection = false;
                    string strFullServerName = null;
                    string strSessionID = null;
                    bool bRead = false;
                    string strAuthentification = null;
                    string strPassword = null;

                    m_listConnections[i].Connection.GetConnectionParams(
                        ref eType,
                        ref strEnteredServerName, ref bSecureConnection,
                        ref strSessionID, ref strAuthentification, ref bRead,
                        ref strFullServerName, ref strPassword);

                    // Only the session ID is compared; server name and SSL flag play no part in
                    // this match.
                    if (strSessionID == strSessionIDEntered)
                    {
                        clcReturn = m_listConnections[i].Connection;
                        break;
                    }
                }
            }

            if (clcReturn == null)
            {
                clcReturn = new SeClientConnectionHandlerClass();
                bool bPasswordExpired = false;
                bool bAdministrator = false;
                bool bAdditionalFlag = false;
                string strSingleSignOnFirst = string.Empty;
                string strSingleSignOnSecond = string.Empty;
                try
                {
                    clcReturn.AttachToSession(
                        strServerNameEntered, bSecureConnectionEntered,
                        strSessionIDEntered, 30, false,
                        ref bPasswordExpired, ref bAdministrator, ref bAdditionalFlag, 0, ref strSingleSignOnFirst, ref strSingleSignOnSecond);

                    ClCHandlerConnectionType newType = default(ClCHandlerConnectionType);
                    string newEnteredServerName = null;
                    bool newSecure = false;
                    string newFullServerName = null;
                    string newSessionID = null;
                    bool newRead = false;
                    string newAuthentification = null;
                    string newPassword = null;

                    clcReturn.GetConnectionParams(
                        ref newType,
                        ref newEnteredServerName, ref newSecure,
                        ref newSessionID, ref newAuthentification,
                        ref newRead, ref newFullServerName, ref newPassword);

                    // The user name comes from the attached handler, since this method receives no
                    // user from the caller.
                    if (GetConnection(strServerNameEntered, newAuthentification, bSecureConnectionEntered) == null)
                    {
                        ConnectionParams newParams = new ConnectionParams
                        {
                            Connection = clcReturn,
                            ServerNameEntered = strServerNameEntered,
                        };

                        //NOTICE: add to private list is "atomic"
                        lock (m_Lock)
                        {
                            m_listConnections.Add(newParams);
                        }
                    }
                }
                catch
                {
                    try
                    {
                        Marshal.FinalReleaseComObject(clcReturn);
                    }
                    catch { }
                    clcReturn = null;
                }
            }

            return clcReturn;
        }

        /// <summary>
        /// Returns the first pooled handler whose reported or stored server name, user and SSL flag
        /// all match. An empty or null name, no match, or an exception from GetConnectionParams all
        /// give null. Unlike ConnectServer, an entry reporting an empty name is not skipped.
        /// </summary>
        public SeClientConnectionHandler GetConnection(string strServerNameEntered, string strUserNameEntered, bool bSecureConnectionEntered)
        {
            if (strServerNameEntered == null || strServerNameEntered == string.Empty)
            {
                return null;
            }

            RemoveNotConnected();
            SeClientConnectionHandler clcReturn = null;

            try
            {
                lock (m_Lock)
                {
                    foreach (ConnectionParams x in m_listConnections)
                    {
                        ClCHandlerConnectionType eType = default(ClCHandlerConnectionType);
                        string strEnteredServerName = null;
                        bool bSecureConnection = false;
                        string strFullServerName = null;
                        string strSessionID = null;
                        bool bRead = false;
                        string strAuthentification = null;
                        string strPassword = null;

                        x.Connection.GetConnectionParams(
                            ref eType,
                            ref strEnteredServerName, ref bSecureConnection,
                            ref strSessionID, ref strAuthentification, ref bRead,
                            ref strFullServerName, ref strPassword);

                        if ((strEnteredServerName == strServerNameEntered || x.ServerNameEntered == strServerNameEntered) && strAuthentification == strUserNameEntered && bSecureConnection == bSecureConnectionEntered)
                        {
                            clcReturn = x.Connection;
                            break;
                        }
                    }
                }
            }
            catch
            {
                clcReturn = null;
            }

            return clcReturn;
        }

        /// <summary>
        /// Removes every entry whose handler reports ClCHandlerNone as its connection type and
        /// returns true if at least one was removed.
        /// </summary>
        public bool RemoveNotConnected()
        {
            List<ConnectionParams> listNotConnected = new List<ConnectionParams>();

            lock (m_Lock)
            {
                m_listConnections.ForEach(x =>
                {
                    ClCHandlerConnectionType eType = default(ClCHandlerConnectionType);
                    string strEnteredServerName = null;
                    bool bSecureConnection = false;
                    string strFullServerName = null;
                    string strSessionID = null;
                    bool bRead = false;
                    string strAuthentification = null;
                    string strPassword = null;

                    x.Connection.GetConnectionParams(
                        ref eType,
                        ref strEnteredServerName, ref bSecureConnection,
                        ref strSessionID, ref strAuthentification,
                        ref bRead, ref strFullServerName, ref strPassword);

                    if (eType == ClCHandlerConnectionType.ClCHandlerNone)
                    {
                        listNotConnected.Add(x);
                    }
                });

                // Removal runs after the scan because List.ForEach throws if the list is changed
                // while it iterates.
                listNotConnected.ForEach(x => m_listConnections.RemoveAll(y => y == x));
            }

            return (listNotConnected.Count > 0);
        }

        /// <summary>
        /// Removes every entry holding this exact handler reference, compared by reference, and
        /// returns whether any existed; the handler is not released here.
        /// </summary>
        public bool RemoveConnection(SeClientConnectionHandler clc)
        {
            lock (m_Lock)
            {
                List<ConnectionParams> listFound = m_listConnections.FindAll(x => x.Connection == clc);

                listFound.ForEach(x => m_listConnections.RemoveAll(y => y == x));

                return (listFound.Count > 0);
            }
        }

        /// <summary>
        /// Removes entries matching server name, user and SSL flag, and also every entry whose
        /// handler reports an empty entered name whatever the arguments are, because &amp;&amp;
        /// binds tighter than || in the condition below.
        /// </summary>
        public bool RemoveConnection(string strServerNameEntered, string strUserNameEntered, bool bSecureConnectionEntered)
        {
            if (strServerNameEntered == null || strServerNameEntered == string.Empty)
            {
                return false;
            }

            List<ConnectionParams> listToBeRemoved = new List<ConnectionParams>();

            lock (m_Lock)
            {
                m_listConnections.ForEach(x =>
                {
                    ClCHandlerConnectionType eType = default(ClCHandlerConnectionType);
                    string strEnteredServerName = null;
                    bool bSecureConnection = false;
                    string strFullServerName = null;
                    string strSessionID = null;
                    bool bRead = false;
                    string strAuthentification = null;
                    string strPassword = null;

                    x.Connection.GetConnectionParams(
                        ref eType,
                        ref strEnteredServerName, ref bSecureConnection,
                        ref strSessionID, ref strAuthentification, ref bRead, 
                        ref strFullServerName, ref strPassword);

                    // Example: with arguments "srv", "u", true, an entry reporting name "" is
                    // removed, one reporting "srv", "u", true is removed, and one reporting "srv",
                    // "u", false is kept.
                    if ((strEnteredServerName == string.Empty) || (strServerNameEntered == strEnteredServerName || strServerNameEntered == x.ServerNameEntered) && (strUserNameEntered == strAuthentification && bSecureConnectionEntered == bSecureConnection))
                    {
                        listToBeRemoved.Add(x);
                    }
                });

                listToBeRemoved.ForEach(x => m_listConnections.RemoveAll(y => y == x));
            }

            return (listToBeRemoved.Count > 0);
        }

        /// <summary>
        /// RemoveConnection runs only when the code matches the slot-expired constant; any other
        /// code returns false and leaves the pool unchanged.
        /// </summary>
        public bool RemoveConnectionIfSlotExpiredOrDoesNotExist(uint uiHResult, SeClientConnectionHandler clc)
        {
            return IsHResultSlotExpiredOrDoesNotExist(uiHResult) && RemoveConnection(clc);
        }

        /// <summary>
        /// Compares as unsigned, so a signed COMException.ErrorCode must be cast to uint first; as
        /// an int the constant's bit pattern is negative.
        /// </summary>
        public bool IsHResultSlotExpiredOrDoesNotExist(uint uiHResult)
        {
            return (uiHResult == TDH_ERROR__PHP_SLOT_EXPIRED_OR_DOES_NOT_EXISTS);
        }
    }
}
