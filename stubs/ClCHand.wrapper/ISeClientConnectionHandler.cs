// Stand-in for the slide server client's interfaces and enums (ClCHand.wrapper), holding only the
// members that ConverterService and the Converter call. SeClientConnectionHandlerClass implements
// them over a slide server kept in a folder on this machine.
namespace ClCHand.wrapper
{
    public enum ClCHandlerConnectionType
    {
        ClCHandlerNone,
        ClCHandlerLogin,
        ClCHandlerSession
    }

    /// <summary>
    /// Slide parameter tags, as GetSlideParams, CreateSlide and GetFolderContent take them.
    /// </summary>
    public enum ServerSlideParameters
    {
        ssParameterID = 1,
        ssParameterHierarchyUUID = 2,
        ssParameterName = 3,
        ssParameterStaining = 2001,
        ssParameterOrgan = 2002,
        ssParameterDescription = 2004,
        ssParameterBarcode = 2007
    }

    /// <summary>
    /// Folder parameter tags; GetFolderParams answers tag n in column n - 1.
    /// </summary>
    public enum ServerFolderParameters
    {
        sfParameterName = 2,
        sfParameterHierarchyUUID = 3,
        sfParameterFolderRights = 4
    }

    public interface ISeClientConnectionHandler
    {
        void ConnectToServer(string server, bool secure, string user, string password, int timeout, bool membership, ref bool passwordExpired, ref bool administrator, int flags, ref string singleSignOnFirst, ref string singleSignOnSecond);
        void AttachToSession(string server, bool secure, string sessionID, int timeout, bool membership, ref bool passwordExpired, ref bool administrator, ref bool additional, int flags, ref string singleSignOnFirst, ref string singleSignOnSecond);
        void GetConnectionParams(ref ClCHandlerConnectionType type, ref string enteredServer, ref bool secure, ref string sessionID, ref string user, ref bool readOnly, ref string fullServer, ref string password);
        double GetServerVersion();
        string GetCurrentUser();
        void GetFolderContent(string folderID, int[] tags, out object ids, out object requestedTags, out object names, out object scanTypes, out object states, out object reserved, out object values);
        void GetSubFolderList(string folderID, bool reserved, out object ids, out object names, out object rights, out object types, out object reserved1, out object reserved2, out object folderTypes);
        void GetSlideParams(string slideID, int[] tags, out object values, out object requestedTags);
        object CreateSlide(string folderID, string name, int scanType, string guid, string profile, int reserved1, int reserved2, object[,] parameters, object reserved3, long flags, out string slideID);
        object OpenSlide(string slideID, int fileType, out object info);
        void DeleteSlide(string slideID);
        void SetSlideState(string slideID, object[,] state);
        void GetEnumList(int[] types, out object requestedTypes, out object values);
    }

    public interface ISeClientConnectionHandler2 : ISeClientConnectionHandler
    {
        void GetFolderParams(string folderID, int[] tags, out object requestedTags, out object values, out object rights);
    }

    public interface ISeClientConnectionHandler8 : ISeClientConnectionHandler2
    {
        int CreateEnumValue(int type, string name, string description);
        string CreateFolder2(string parentID, string name, string field4, string field5, string field6, int typeID, string typeDescription);
    }

    public interface SeClientConnectionHandler : ISeClientConnectionHandler
    {
    }
}
