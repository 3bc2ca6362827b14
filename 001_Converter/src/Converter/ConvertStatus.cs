/*
 * Enumerates job statuses, server scanning states and folder kinds. ConvertStatus uses 0–13 and
 * ServerScanningState uses 20–23, so a raw integer from either enum cannot be mistaken for the
 * other.
 */
using System;

namespace Converter {
    public enum ConvertStatus {
        Queued = 0,
        InProgress = 1,
        Error = 2,
        InitError = 3,
        UploadError = 4,
        DownloadError = 5,
        Stopping = 6,
        Stopped = 7,
        MissingInput = 8,
        Finished = 9,
        ConnectionError = 10,
        Warning = 11,
        Searching = 12,
        NotConnected = 13
    }

    public enum ServerScanningState { 
        NotScanned = 20,
        Scanned = 21,
        Scanning = 22,
        Failed = 23
    }

    public enum FolderType {
        FT_FOLDER = 0,
        FT_CASE = 1,
        FT_BLOCK = 2,
        FT_NULL = 3
    }
}
