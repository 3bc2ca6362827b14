/*
 * Holds one conversion job: its input and output locations, formats and server connections, a
 * large set of switch values, and live status fields that the UI binds to. Most status setters
 * compare against the old value and raise PropertyChanged only on a real change. FolderInfo,
 * subfoldercount, isSubFolderConverting and progressCommand raise it on every set. Persistence
 * goes through the QueueDocument singleton: QueueNode is handed to it for build and update, and
 * DeleteQueueNode removes the entry by ID and then clears the node.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Converter
{
    public class Command : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing strings start empty, so bindings see "" rather than null before the first
        /// assignment.
        /// </summary>
        private string _folderinfo = string.Empty;
        private int _subfoldercount;
        private string _outputValue = string.Empty;
        private bool _swDeleteValue;
        private ConvertStatus _commandStatusValue;
        private string _commandStatusTextValue = string.Empty;
        private Command _progressCommand;
        private int _commandProgressValue;
        private string _ProgressText = string.Empty;
        private String _commandErrorlogValue = string.Empty;
        private Boolean _finishedsuccess;

        #region Properties
        /// <summary>
        /// ID is the key DeleteQueueNode passes to RemoveXMLItem, so it has to match the entry in
        /// the queue document.
        /// </summary>
        public int ID { get; set; }

        public ConverterService.SlideFormat InputFormat { get; set; }
        public FileType InputType { get; set; }
        public SlideData InputSlide { get; set; }
        public bool timestamped { get; set; }
        public bool isFolderAdd { get; set; }
        public string FolderInfo
        {
            get { return _folderinfo; }
            set
            {
                _folderinfo = value;
                NotifyPropertyChanged("FolderInfo");
            }
        }

        public int subfoldercount
        {
            get { return _subfoldercount; }
            set
            {
                _subfoldercount = value;
                NotifyPropertyChanged("subfoldercount");
            }
        }

        /// <summary>
        /// This backing field is public, so writing it directly bypasses the change notification
        /// raised by the property below.
        /// </summary>
        public bool _isSubFolderConverting;
        public bool isSubFolderConverting
        {
            get { return _isSubFolderConverting; }
            set
            {
                _isSubFolderConverting = value;
                NotifyPropertyChanged("isSubFolderConverting");
            }
        }

        /// <summary>
        /// Neither list is created here; both stay null until a caller assigns them.
        /// </summary>
        public List<SubCommand> errorcommands { get; set; }
        public List<string> finishcommands { get; set; }
        public bool isWarning { get; set; }
        public String warningMessage { get; set; }

        public string OutputFile
        {
            get { return _outputValue; }
            // Assigning the current value again raises no notification.
            set { if (value != _outputValue) { _outputValue = value; NotifyPropertyChanged("OutputFile"); } }
        }
        public string OutputFolder { get; set; }
        public ConverterService.SlideFormat OutputFormat { get; set; }
        public FileType OutputType { get; set; }
        public FolderData OutputServerFolder { get; set; }
        public string OutputServerPath { get; set; }
        public SlideData OutputSlide { get; set; }
        public ServerFolderType OutputServerFolderType { get; set; }
        public BarcodeSource OutputBarcodeSource { get; set; }

        public FolderData InputServerFolder { get; set; }

        public ServerConnection InputConnection { get; set; }
        public ServerConnection OutputConnection { get; set; }

        public int ThumbnailImage { get; set; }

        public string[] Switches { get; set; }
        /// <summary>
        /// Nothing in this class keeps SwitchText consistent with Switches; whoever sets one must
        /// set the other.
        /// </summary>
        public string SwitchText { get; set; } // Switches in string type

        public bool swTiffCompressionChange { get; set; }
        public int swTiffCompressionType { get; set; }
        public int swTiffCompressionRate { get; set; }
        public int swTiledTiffCompressionType { get; set; }
        public int swTiledTiffCompressionRate { get; set; }
        public int swTiledTiffColor { get; set; }
        public int swTiledTiffFileGeneration { get; set; }
        public int swTiffType { get; set; }
        public bool swTiffZeroBasedIndex { get; set; }
        public double swHamaBrightness { get; set; }
        public double swHamaContrast { get; set; }
        public double swHamaGamma { get; set; }
        public int swOutputTileSize { get; set; }
        public bool swRotate { get; set; }

        public bool swTransferOnly { get; set; }
        /// <summary>
        /// Notifies only on an actual change, like OutputFile.
        /// </summary>
        public bool swDeleteInput
        {
            get { return _swDeleteValue; }
            set { if (value != _swDeleteValue) { _swDeleteValue = value; NotifyPropertyChanged("swDeleteInput"); } }
        }

        public int swDicomMaxFrame { get; set; }
        public int swDicomOpticalPath { get; set; }
        public bool swDicomBasicOffset { get; set; }
        public int swDicomUtcBias { get; set; }
        public int swDicomPixelAcc { get; set; }
        public int swDicomXYAcc { get; set; }
        public int swDicomDepthAcc { get; set; }
        public bool swDicomPlanePos { get; set; }
        public bool swDicomOpticalRef { get; set; }
        public int swDicomTilePool { get; set; }

        public int swZoomlevelResolution { get; set; }
        public double swXResolution { get; set; }
        public double swYResolution { get; set; }

        public bool swCopyOrganStaining { get; set; }

        public bool swArchiveAnnotations { get; set; }
        public bool swExportAnnotationMetadata { get; set; }

        public string swBarcodeParseRegex { get; set; }

        public bool swAlwaysJpegInMrxsOutput { get; set; }
        public int swJpegInMrxsCompressionRate { get; set; }
        public bool swAnonymizeSlide { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every caller in this class passes the property name explicitly, and the name must match
        /// the property's spelling exactly or bindings will miss the update. The event is raised on
        /// the caller's thread, with no dispatch to the UI thread.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region Status

        public ConvertStatus Status
        {
            get { return _commandStatusValue; }
            // The enum is compared by value, so re-setting the same status stays silent.
            set { if (value != _commandStatusValue) { _commandStatusValue = value; NotifyPropertyChanged("Status"); } }
        }

        public Command progressCommand
        {
            get { return _progressCommand; }
            set
            {
                // There is no equality check here, so assigning the same command again still
                // notifies listeners.
                _progressCommand = value;
                NotifyPropertyChanged("progressCommand");
            }
        }

        public string StatusText
        {
            get { return _commandStatusTextValue; }
            set { if (value != _commandStatusTextValue) { _commandStatusTextValue = value; NotifyPropertyChanged("StatusText"); } }
        }

        public int Progress
        {
            get { return _commandProgressValue; }
            set { if (value != _commandProgressValue) { _commandProgressValue = value; NotifyPropertyChanged("Progress"); } }
        }

        public string ProgressText
        {
            get { return _ProgressText; }
            set { if (value != _ProgressText) { _ProgressText = value; NotifyPropertyChanged("ProgressText"); } }
        }

        /// <summary>
        /// Adding to this public list raises no notification, so bound views do not see new log
        /// lines.
        /// </summary>
        public List<String> convertlog = new List<String>();
        public String errormessage
        {
            get { return _commandErrorlogValue; }
            set { if (value != _commandErrorlogValue) { _commandErrorlogValue = value; NotifyPropertyChanged("errormessage"); } }
        }

        public bool finishedsuccess
        {
            get { return _finishedsuccess; }
            set { if (value != _finishedsuccess) { _finishedsuccess = value; NotifyPropertyChanged("finishedsuccess"); } }
        }

        /// <summary>
        /// These timestamps are plain auto-properties with no notification, and they are unset
        /// until a caller assigns them.
        /// </summary>
        public DateTime conversionStart { get; set; }
        public DateTime conversionEnd { get; set; }

        #endregion

        #region Functions

        /// <summary>
        /// Passes the current QueueNode together with this command; the returned flag comes
        /// straight from QueueDocument.
        /// </summary>
        public bool BuildQueueNode()
        {
            return QueueDocument.Instance.BuildXMLNode(QueueNode, this);
        }

        public bool UpdateQueueNodeConversionStatus()
        {
            return QueueDocument.Instance.UpdateXMLNodeConversionStatus(QueueNode, this);
        }

        public bool UpdateQueueNodeDeleteFlag()
        {
            return QueueDocument.Instance.UpdateXMLNodeDeleteFlag(QueueNode, this);
        }

        public bool DeleteQueueNode()
        {
            // The node reference is cleared even when RemoveXMLItem reports failure, so later
            // update calls pass a null node.
            bool removed = QueueDocument.Instance.RemoveXMLItem(ID);
            QueueNode = null;

            return removed;
        }

        public XElement QueueNode { get; set; }

        /// <summary>
        /// Drops only the local reference and always returns true; no document is modified here.
        /// </summary>
        public bool DeleteConversionLogNode()
        {
            ConversionLogNode = null;

            return true;
        }

        public XElement ConversionLogNode { get; set; }

        #endregion

        #region Destructor
        /// <summary>
        /// The body runs no code, but because a finalizer exists, the garbage collector still
        /// queues each instance for finalization before it can be reclaimed.
        /// </summary>
        ~Command()
        {
        }
        #endregion
    }
}
