/*
 * Holds the folder and slide model that the server tree in the converter window binds to.
 * FolderData nodes form a tree through Items and a parent link. They raise PropertyChanged so that
 * changes to expansion, selection and child collections reach bound views, and they carry
 * permission flags and loaded flags for on-demand loading. SlideData builds a display string from
 * its path and optional annotation. AnnotationData and FolderHierarchy are plain holders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Converter
{
    /// <summary>
    /// Implements the INotifyPropertyChanged interface so that the UI can be automatically updated with changes made to the underlying data source.
    /// </summary>
    public class FolderData : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the expansion and selection state that ServerFolderWindow sets from
        /// code to open or select a node.
        /// </summary>
        private bool isExpanded;
        private bool isSelected;
        /// <summary>
        /// Both collections are replaced as a whole through their setters, so a bound view is told
        /// to re-read the collection itself.
        /// </summary>
        private ObservableCollection<FolderData> _items;
        private ObservableCollection<SlideData> _slides;

        public string name { get; set; }
        public string displayname { get; set; }
        /// <summary>
        /// Permission flags are compared against 1: ServerFolderWindow.initAddButton enables OK
        /// only when read and write are both 1.
        /// </summary>
        public int read { get; set; }
        public int write { get; set; }
        public int save { get; set; }
        public int underdelete { get; set; }
        public string id { get; set; }
        public FolderType type { get; set; }
        /// <summary>
        /// Set to true once a subfolder fetch for this node has been started or done, so a later
        /// expansion does not fetch again.
        /// </summary>
        public bool folderloaded { get; set; }
        public bool slidesloaded { get; set; }
        /// <summary>
        /// Followed upward by ServerFolderWindow when it rebuilds the path to a remembered folder
        /// after a refresh.
        /// </summary>
        public FolderData parent { get; set; }
        //path for view in converter
        public string path { get; set; }
        public string description { get; set; }
        //my folderhierarchy entity
        public List<FolderHierarchy> folderhierarchy { get; set; }

        //my caseCenter data
        public CaseCenterFolderData ccdata { get; set; }

        //path for view in converter
        public string serverpath { get; set; }
        public string directorypath { get; set; }
        public string barcode { get; set; }
        #region Construction
        /// <summary>
        /// Constructs FolderData.
        /// </summary>
        public FolderData()
        {
            // Items starts as an empty collection so that id lookups on a fresh node find nothing
            // instead of failing; Slides stays null until assigned.
            Items = new ObservableCollection<FolderData>();
        }
        #endregion

        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }
            set
            {
                // Re-setting the same value raises no event, so code that marks an already
                // selected or expanded node causes no extra notifications.
                if (value != isExpanded)
                {
                    isExpanded = value;
                    this.OnPropertyChanged("IsExpanded");
                }
            }
        }

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                if (value != isSelected)
                {
                    isSelected = value;
                    this.OnPropertyChanged("IsSelected");
                }
            }
        }

        #region Properties

        public ObservableCollection<FolderData> Items
        {
            get { return _items; }
            set
            {
                // Notifies on every assignment, even when the same collection is assigned again.
                _items = value;
                OnPropertyChanged("Items");
            }
        }
        #endregion

        public ObservableCollection<SlideData> Slides
        {
            get { return _slides; }
            set
            {
                _slides = value;
                OnPropertyChanged("Slides");
            }
        }
        
        //server parameters
        public string servername { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public bool secureconnection { get; set; }
        public string sessionid { get; set; }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null and nothing is raised.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }

    public class SlideData : INotifyPropertyChanged
    {
        public string name { get; set; }
        public string displayname { get; set; }
        public string id { get; set; }
        public string path { get; set; }
        public int thumbnail { get; set; }
        public bool? isFolderAdd { get; set; }
        public string displaypath
        {
            get
            {
                // Example: path "A/B", annotation name "X" and isFolderAdd true give "A/B -
                // X[...]"; with no annotation and isFolderAdd null the result is just "A/B".
                string sdisplaypath = path;
                if (annotationdata != null && annotationdata.annotationname != "")
                {
                    sdisplaypath = sdisplaypath + " - " + annotationdata.annotationname;
                }
                // A null or false isFolderAdd adds no marker.
                if (isFolderAdd.HasValue && isFolderAdd == true)
                {
                    sdisplaypath += "[...]";
                }
                return sdisplaypath;
            }
            set
            {
            }
        }
        public FileType inputtype { get; set; }

        //slide permission
        public int read { get; set; }
        public int write { get; set; }
        public int save { get; set; }

        //my caseCenter data
        public CaseCenterSlideData ccdata { get; set; }

        public CallerApp caller { get; set; }

        public AnnotationData annotationdata { get; set; }

        //server parameters
        public string servername { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string sessionid { get; set; }
        public bool secureconnection { get; set; }
        public FolderData parentfolder{ get; set; }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        ~SlideData()
        {

        }
    }

    public class AnnotationData
    {
        public string annotationid { get; set; }
        public string annotationname { get; set; }
        public long[] annotationcoords { get; set; }

        public AnnotationType type { get; set; }
    }

    public class FolderHierarchy
    {
        /// <summary>
        /// Pairs a numeric id with a folder node.
        /// </summary>
        public int id { get; set; }
        public FolderData folder { get; set; }
    }
}
