/*
 * Finds slide inputs on the local disk on background workers and fills the file list with them.
 * There are two kinds of search. File searches take a list of extensions and an optional format
 * name. Folder searches take a SlideFormat, because some formats are whole folders. Each kind has
 * a recursive variant that walks the whole tree and a flat variant that looks only at the chosen
 * folder through getFiles or getFolders. The DoWork handlers unpack an object[] argument and pick
 * the variant, and every search checks worker.CancellationPending and sets e.Cancel. The
 * completion handlers fill listviewFiles, share m_listBackgroundWorkers to know when the last
 * search has ended, and the recursion checkbox handlers cancel and restart the search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.ComponentModel;
using Microsoft.Win32;
using System.IO;
using System.Windows.Threading;
using ClCHand.wrapper;
using ConverterService;


using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;

using System.Security.Policy;
using System.Security.Cryptography;
using CommandLine;
using System.Windows.Forms;
using System.Windows.Markup;
using System.Xml.Linq;


namespace Converter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        public int OrderNumber { get; set; }

        public string switch_to_local { get; set; }
        public string switch_to_server { get; set; }
        public string switch_to_viewer { get; set; }
        public static FolderData selectedserverfolderbeforerefresh { get; set; }
        /// <summary>
        /// Read by the recursion checkbox handlers: when the server view is active, toggling
        /// recursion lists this folder again, and when it is null nothing is restarted.
        /// </summary>
        public static FolderData selectedserverfolder { get; set; }

        private bool QueueHasNotConnectedItems { get; set; }

        public CallerApp Caller { get; set; }
        /// <summary>
        /// Recursive file search. For each extension it lists the matching files directly in sDir,
        /// keeps the ones the format name accepts, then descends into every subfolder and appends
        /// their results after this folder's own. sFormat "roche tiff", "tiff" and "image" look
        /// inside the files through m_FormatChecker. Any other value, including null, keeps every
        /// file whose extension matches. The result may be partial when cancelled, and the caller
        /// then discards it.
        /// </summary>
        private List<SlideData> DirSearchFiles(string sDir, string sFormat, string[] inputformat, BackgroundWorker worker, DoWorkEventArgs e)
        {
            List<SlideData> files = new List<SlideData>();
            // Cancellation is checked on entry to every level, so a cancelled search unwinds
            // without listing further folders; setting e.Cancel on the shared DoWorkEventArgs
            // marks the whole run cancelled.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
            else
            {
                try
                {
                    // The extensions are compared against the lowercased file extension, so they
                    // must already be lowercase: "svs" builds "*.svs" and matches ".svs", but
                    // "SVS" builds ".SVS", which never equals a lowercased extension.
                    foreach (var input in inputformat)
                    {
                        // This try is per extension, so an error while listing or inspecting files
                        // for one extension drops only that extension's hits in this folder; the
                        // other extensions are still tried.
                        try
                        {
                            // For input "tif" this is "*.tif". The exact comparison below is still
                            // needed because Windows pattern matching with a three-letter
                            // extension also returns longer ones, so "*.tif" can return "x.tiff".
                            string extension = "*." + input;
                            // The format names are compared case-sensitively and must be spelled
                            // exactly as here; any other spelling falls through to the unchecked
                            // default branch.
                            if (sFormat == "roche tiff")
                            {
                                foreach (var item in Directory.GetFiles(sDir, extension, SearchOption.TopDirectoryOnly).ToList())
                                {
                                    FileInfo f = new FileInfo(item);
                                    // The && chain short-circuits, so GetTiffFormat runs only on
                                    // files whose extension matched exactly, and only ROCHE tiffs
                                    // are kept.
                                    if (f.Extension.ToLower() == extension.Replace("*", "") && m_FormatChecker.GetTiffFormat(item) == SlideFormat.ROCHE && item.ToLower().Contains("$recycle.bin") == false)
                                    {
                                        SlideData data = new SlideData();
                                        data.inputtype = FileType.FT_LOCAL;
                                        data.name = f.Name;
                                        data.path = item;
                                        data.annotationdata = null;
                                        data.displayname = item;

                                        files.Add(data);
                                    }
                                }
                            }
                            else if (sFormat == "tiff")
                            {
                                foreach (var item in Directory.GetFiles(sDir, extension, SearchOption.TopDirectoryOnly).ToList())
                                {
                                    FileInfo f = new FileInfo(item);
                                    // Unlike the Roche branch, the recycle-bin test here comes
                                    // after the format check, so files in the recycle bin are
                                    // still opened by GetTiffFormat before they are dropped.
                                    if (f.Extension.ToLower() == extension.Replace("*", ""))
                                    {
                                        SlideFormat _slideformat = m_FormatChecker.GetTiffFormat(item);
                                        // Plain TIFF and SIMPLE_TIFF both count as "tiff"; a Roche
                                        // tiff is not listed in this mode.
                                        if (_slideformat == SlideFormat.TIFF || _slideformat == SlideFormat.SIMPLE_TIFF) {
                                            if (item.ToLower().Contains("$recycle.bin") == false)
                                            {
                                                SlideData data = new SlideData
                                                {
                                                    inputtype = FileType.FT_LOCAL,
                                                    name = f.Name,
                                                    path = item,
                                                    annotationdata = null,
                                                    displayname = item
                                                };
                                                files.Add(data);
                                            }
                                        }
                                            
                                    }
                                }
                            }
                            else if (sFormat == "image")
                            {

                                foreach (var item in Directory.GetFiles(sDir, extension, SearchOption.TopDirectoryOnly).ToList())
                                {
                                    FileInfo f = new FileInfo(item);
                                    // In image mode the recycle-bin test comes first, so files
                                    // there are never inspected.
                                    if (f.Extension.ToLower() == extension.Replace("*", "") && item.ToLower().Contains("$recycle.bin") == false)
                                    {
                                        SlideFormat _slideformat = m_FormatChecker.GetTiffFormat(item);
                                        if (_slideformat == SlideFormat.TIFF || _slideformat == SlideFormat.SIMPLE_TIFF) {
                                            // IsImageSmall takes no path, so the code relies on
                                            // calling it right after GetTiffFormat for the same
                                            // item; putting another checker call between the two
                                            // could make it describe a different file.
                                            if (m_FormatChecker.IsImageSmall()) {
                                                SlideData data = new SlideData
                                                {
                                                    inputtype = FileType.FT_LOCAL,
                                                    name = f.Name,
                                                    path = item,
                                                    annotationdata = null,
                                                    displayname = item
                                                };
                                                files.Add(data);
                                            }
                                        }else if(_slideformat == SlideFormat.NOT_IMPLEMENTED)
                                        {
                                            SlideData data = new SlideData
                                            {
                                                inputtype = FileType.FT_LOCAL,
                                                name = f.Name,
                                                path = item,
                                                displayname = item,
                                                annotationdata = null,
                                            };
                                            files.Add(data);
                                        }
                                    }
                                }
                            }
                            else {
                                // Default branch, taken also when sFormat is null: no file is
                                // opened, and every file with the exact extension outside the
                                // recycle bin is listed.
                                DirectoryInfo di = new DirectoryInfo(sDir);
                                foreach (var fi in di.GetFiles(extension, SearchOption.TopDirectoryOnly))
                                {
                                    if (fi.Extension.ToLower() == extension.Replace("*", "") && fi.FullName.ToLower().Contains("$recycle.bin") == false)
                                    {
                                        SlideData data = new SlideData();
                                        data.inputtype = FileType.FT_LOCAL;
                                        data.name = fi.Name;
                                        data.path = fi.FullName;
                                        data.displayname = fi.FullName;
                                        data.annotationdata = null;
                                        files.Add(data);
                                    }
                                }
                            }

                        }
                        catch (UnauthorizedAccessException e1)
                        {

                        }
                        catch (DirectoryNotFoundException e2)
                        {

                        }
                        catch (Exception e3)
                        {

                        }
                    }
                    // Subfolders are entered even under $Recycle.Bin; the files there are dropped
                    // by the path tests above, so the walk still costs time but adds nothing.
                    try
                    {
                        foreach (string d in Directory.GetDirectories(sDir))
                        {
                            // Checked before each subfolder; break stops visiting further
                            // siblings, and each caller up the stack then sees the same pending
                            // flag and stops too.
                            if (worker.CancellationPending)
                            {
                                e.Cancel = true;
                                break;
                            }
                            else {
                                try
                                {
                                    // Recursion depth equals folder depth, and each level builds
                                    // its own list that is copied into its parent, so a file at
                                    // depth 5 is copied five times before it reaches the top.
                                    files.AddRange(DirSearchFiles(d, sFormat, inputformat, worker, e));
                                }
                                catch (UnauthorizedAccessException e1)
                                {

                                }
                                catch (DirectoryNotFoundException e2)
                                {

                                }
                            }
                        }
                    }
                    catch (UnauthorizedAccessException e1)
                    {

                    }
                    catch (DirectoryNotFoundException e2)
                    {

                    }
                }
                catch (UnauthorizedAccessException e1)
                {

                }
                catch (DirectoryNotFoundException e2)
                {

                }
            }


            // May be a partial list after cancellation; backgroundWorkerFile_RunWorkerCompleted
            // ignores Result when the run was cancelled.
            return files;
        }
        /// <summary>
        /// Recursive folder search for formats stored as folders. sDir itself is never tested; only
        /// its descendants are. A matching folder is still descended into, so a match nested inside
        /// another match is listed too. Each path returned from a deeper call is tested again with
        /// GetSlideFormat before it is added. For root\A\B where B matches, the call on A tests B
        /// once and adds it. The call on root tests A in the first loop and tests B again when A's
        /// results come back, so a match at depth d is checked d times.
        /// </summary>
        private List<SlideData> DirSearchDirs(string sDir, SlideFormat inputformat, BackgroundWorker worker, DoWorkEventArgs e)
        {
            List<SlideData> list = new List<SlideData>();

            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
            else {

                try
                {
                    // First pass: only the immediate subfolders are tested against inputformat.
                    foreach (var item in Directory.GetDirectories(sDir, "*.*", SearchOption.TopDirectoryOnly))
                    {
                        // Folders whose path contains the recycle bin are skipped in both passes,
                        // so the walk never enters it.
                        if (item.ToLower().Contains("$recycle.bin") == false)
                        {
                            string path = item;

                            if (m_FormatChecker.GetSlideFormat(path) == inputformat)
                            {
                                DirectoryInfo di = new DirectoryInfo(item);
                                SlideData data = new SlideData
                                {
                                    inputtype = FileType.FT_LOCAL,
                                    name = di.Name,
                                    path = path,
                                    displayname = path,
                                    annotationdata = null
                                };
                                list.Add(data);
                            }
                        }
                        

                    }
                    // Second pass: the same immediate subfolders are searched recursively. An
                    // error in the first pass jumps to the outer catches and skips this pass, so a
                    // whole branch can be lost.
                    foreach (var item in Directory.GetDirectories(sDir))
                    {
                        // On cancellation the loop breaks, and the list built so far is returned
                        // to the caller.
                        if (worker.CancellationPending)
                        {
                            e.Cancel = true;
                            break;
                        }
                        else
                        {
                            if (item.ToLower().Contains("$recycle.bin") == false)
                            {
                                try
                                {
                                    // The nested call builds its SlideData; here only its path is
                                    // reused and a fresh entry is built, so fields set by the
                                    // nested call are not carried over.
                                    foreach (var item1 in DirSearchDirs(item, inputformat, worker, e))
                                    {


                                        string path = item1.path;

                                        // This repeated test means every level above a match opens
                                        // that folder again, so the cost grows with depth.
                                        if (m_FormatChecker.GetSlideFormat(path) == inputformat)
                                        {
                                            DirectoryInfo di = new DirectoryInfo(item1.path);
                                            SlideData data = new SlideData
                                            {
                                                inputtype = FileType.FT_LOCAL,
                                                name = di.Name,
                                                path = path,
                                                displayname = path,
                                                annotationdata = null
                                            };
                                            list.Add(data);
                                        }
                                    }
                                }
                                catch (UnauthorizedAccessException e1)
                                {

                                }
                                catch (DirectoryNotFoundException e2)
                                {

                                }
                                catch (PathTooLongException e2)
                                {
                                    Console.WriteLine("too long path");
                                }
                                catch (Exception e1)
                                {

                                }
                            }
                            
                        }

                    }


                }
                catch (UnauthorizedAccessException e1)
                {

                }
                catch (DirectoryNotFoundException e2)
                {

                }
                catch (PathTooLongException e2)
                {
                    Console.WriteLine("too long path");
                }
                catch (Exception e1)
                {

                }

            }

            return list;
        }
        /// <summary>
        /// Flat folder search. Only MRXS and DICOM are handled; any other SlideFormat returns an
        /// empty list. Each name from getFolders is joined to sDir for the format test, but the
        /// stored path is joined to SelectedItemFullPath. The entries therefore point at the right
        /// folders only when sDir is the folder held in SelectedItemFullPath.
        /// </summary>
        private List<SlideData> DirSearchDirsNormal(string sDir, SlideFormat inputformat, BackgroundWorker worker, DoWorkEventArgs e)
        {
            List<SlideData> list = new List<SlideData>();
            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
            else {
                try
                {


                    // A switch with no default: an unsupported format leaves the list empty rather
                    // than failing.
                    switch (inputformat)
                    {
                        case SlideFormat.MRXS:
                            {
                                List<string> files = getFolders(sDir);
                                try
                                {
                                    foreach (var item in files)
                                    {
                                        // When cancelled, the loop does not break; it sets
                                        // e.Cancel and skips the work for each remaining name
                                        // until the list is exhausted.
                                        if (worker.CancellationPending)
                                        {
                                            e.Cancel = true;
                                        }
                                        else {
                                            // The per-item catch means a folder the checker fails
                                            // on is skipped and the rest are still tested.
                                            try
                                            {

                                                string fullpath = System.IO.Path.Combine(sDir, item);
                                                // The shared m_FormatChecker is put into fast mode
                                                // and focused on MRXS before every test. The file
                                                // searches call FastFormatChecking(false) on the
                                                // same object, so the settings are set again each
                                                // time rather than assumed.
                                                m_FormatChecker.FastFormatChecking(true);
                                                m_FormatChecker.FormatCheckFocus(SlideFormat.MRXS);
                                                if (m_FormatChecker.GetSlideFormat(fullpath) == SlideFormat.MRXS)
                                                {
                                                    SlideData data = new SlideData();
                                                    data.inputtype = FileType.FT_LOCAL;
                                                    data.annotationdata = null;
                                                    data.name = item;
                                                    data.displayname = item;
                                                    // The stored path comes from SelectedItemFullPath,
                                                    // not sDir; see the method comment for the
                                                    // precondition this creates.
                                                    data.path = System.IO.Path.Combine(SelectedItemFullPath, data.name);
                                                    // Only MRXS entries get CallerApp.Manual; the DICOM
                                                    // branch below leaves caller as it is.
                                                    data.caller = CallerApp.Manual;
                                                    list.Add(data);
                                                }
                                            }
                                            catch { }
                                        }

                                    }
                                }
                                catch (Exception e1)
                                {

                                }
                            }
                            break;
                        case SlideFormat.DICOM:
                            {
                                List<string> files = getFolders(sDir);
                                try
                                {
                                    foreach (var item in files)
                                    {
                                        if (worker.CancellationPending)
                                        {
                                            e.Cancel = true;
                                        }
                                        else
                                        {
                                            try
                                            {

                                                string fullpath = System.IO.Path.Combine(sDir, item);
                                                // Same per-item configuration as for MRXS, here
                                                // focused on DICOM.
                                                m_FormatChecker.FastFormatChecking(true);
                                                m_FormatChecker.FormatCheckFocus(SlideFormat.DICOM);
                                                if (m_FormatChecker.GetSlideFormat(fullpath) == SlideFormat.DICOM)
                                                {
                                                    SlideData data = new SlideData();
                                                    data.inputtype = FileType.FT_LOCAL;
                                                    data.annotationdata = null;
                                                    data.name = item;
                                                    data.displayname = item;
                                                    data.path = System.IO.Path.Combine(SelectedItemFullPath, data.name);
                                                    list.Add(data);
                                                }
                                            }
                                            catch { }
                                        }

                                    }
                                }
                                catch (Exception e1)
                                {

                                }
                            }
                            break;
                    }

                }
                catch
                {
                }
                
            }


            return list;
        }
        /// <summary>
        /// Worker body for folder searches. The argument must be an object[] of the folder path, a
        /// SlideFormat and a bool recursive. A wrong type makes the casts throw, and the completion
        /// handler then sees e.Error and leaves the list alone.
        /// </summary>
        private void backgroundWorkerFolder_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            object[] parameters = e.Argument as object[];
            string sDir = parameters[0].ToString();
            // Unboxing casts: a boxed value of another type throws InvalidCastException, and a
            // null element throws too.
            SlideFormat inputformat = (SlideFormat)parameters[1];

            bool recursive = (bool)parameters[2];
            // Early exit when the search was cancelled before it started; no Result is set.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            List<SlideData> output = new List<SlideData>();
            if (recursive)
            {
                output = DirSearchDirs(sDir, inputformat, worker, e);
            }
            else
            {
                output = DirSearchDirsNormal(sDir, inputformat, worker, e);
            }

            // Result is set even if a search set e.Cancel partway through. With the cancelled flag
            // set, reading Result in RunWorkerCompleted throws, which is why the completion
            // handler tests Cancelled first.
            e.Result = output;
        }
        /// <summary>
        /// Runs when a folder search ends. The list is replaced only when the search was not
        /// cancelled, did not fail, and the case-viewer message is not showing. The worker is
        /// always removed from m_listBackgroundWorkers, so cancelled and failed runs count down as
        /// well. The spinner is hidden only once no search of either kind is left.
        /// </summary>
        private void backgroundWorkerFolder_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            if (!e.Cancelled)
            {
                if (e.Error == null)
                {
                    // While msgCaseViewerInput is visible, finished results are dropped so they do
                    // not replace what that view shows.
                    if (msgCaseViewerInput.Visibility != System.Windows.Visibility.Visible)
                    {
                        // Direct cast: the DoWork handler always stores a List<SlideData>, and a
                        // null Result would throw at the foreach, which the catch swallows.
                        List<SlideData> list = (List<SlideData>)e.Result;
                        try
                        {
                            // The list is cleared before refilling, so results replace rather than
                            // add to an earlier search. If an error happens midway, the list stays
                            // partly filled because the catch is empty.
                            listviewFiles.Items.Clear();
                            foreach (var item in list)
                            {
                                listviewFiles.Items.Add(item);
                            }
                            // Select-all state is set up again after the new items are in place.
                            InitSelectAll();
                        }
                        catch (Exception e1)
                        {

                        }
                    }
                }

            }
            // The file and folder workers share this list, so the spinner stays visible until both
            // kinds have finished.
            m_listBackgroundWorkers.Remove(worker);
            if (m_listBackgroundWorkers.Count == 0)
            {
                // BeginInvoke queues the change at Background priority, so it runs after
                // dispatcher work already queued at higher priority, such as the list refill.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
               System.Windows.Threading.DispatcherPriority.Background,
               new Action(() =>
               {
                   spinnerFiles.Visibility = Visibility.Collapsed;
                   listviewFiles.Visibility = Visibility.Visible;
                   // If the server folder tree is showing by the time the last local search ends,
                   // ClearListFiles is called instead of leaving local results in view.
                   if (treeviewServerFolder.Visibility == Visibility.Visible)
                   {
                       ClearListFiles();
                   }
               }));
            }
        }


        /// <summary>
        /// Worker body for file searches. The argument must be an object[] of the folder path, a
        /// string[] of extensions, a format name or null, and a bool recursive. The recursive
        /// search filters by the extension list. The flat search takes its extension list from the
        /// format name instead.
        /// </summary>
        private void backgroundWorkerFile_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            object[] parameters = e.Argument as object[];
            string sDir = parameters[0].ToString();
            string[] inputformat = parameters[1] as string[];
            string format = null;
            // A null format stays null, and so does a non-string through "as". The recursive
            // search then keeps every extension match, while the flat search matches no case and
            // returns an empty list.
            if (parameters[2] != null)
            {
                format = parameters[2] as string;
            }
            bool recursive = (bool)parameters[3];
            List<SlideData> output = new List<SlideData>();
            // Checked after the arguments are read, so a malformed argument still surfaces as
            // e.Error even for a cancelled run.
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            if (recursive)
            {
                output = DirSearchFiles(sDir, format, inputformat, worker, e);
            }
            else
            {
                output = DirSearchFilesNormal(sDir, format, inputformat, worker, e);
            }

            // May hold partial results when cancelled; the completion handler does not read it in
            // that case.
            e.Result = output;
        }
        /// <summary>
        /// Flat file search in one folder, driven by the format name. For "hamamatsu" and "aperio"
        /// every name that getFiles returns for that format's extension list is listed without
        /// opening the file. For "roche tiff", "tiff" and "image" each file is inspected with
        /// GetTiffFormat after FastFormatChecking(false). Any other name, or null, returns an empty
        /// list. As in the flat folder search, files are inspected under path but stored under
        /// SelectedItemFullPath.
        /// </summary>
        private List<SlideData> DirSearchFilesNormal(string path, string format, string[] inputformat, BackgroundWorker worker, DoWorkEventArgs e)
        {
            List<SlideData> files = new List<SlideData>();
            if (worker.CancellationPending)
            {
                e.Cancel = true;
            }
            else {
                try
                {


                    // Switching on a null string matches no case here and skips the whole block.
                    switch (format)
                    {
                        case "hamamatsu":
                            {
                                // getFiles returns names relative to path, which is why they are
                                // joined to a folder below.
                                List<string> list = getFiles(path, hamamatsu_ext);
                                try
                                {
                                    foreach (var item in list)
                                    {
                                        // As in the folder search, cancellation skips each
                                        // remaining item instead of leaving the loop.
                                        if (worker.CancellationPending)
                                        {
                                            e.Cancel = true;
                                        }
                                        else {
                                            try
                                            {
                                                SlideData data = new SlideData();
                                                data.inputtype = FileType.FT_LOCAL;
                                                data.name = item;
                                                data.annotationdata = null;
                                                data.displayname = item;
                                                // The stored path uses SelectedItemFullPath, so the
                                                // entry is correct only when path is that same
                                                // folder.
                                                data.path = System.IO.Path.Combine(SelectedItemFullPath, data.name);
                                                files.Add(data);
                                            }
                                            catch { }
                                        }



                                    }
                                }
                                catch
                                {
                                }
                            }
                            break;
                        case "aperio":
                            {
                                List<string> list = getFiles(path, aperio_ext);
                                try
                                {
                                    foreach (var item in list)
                                    {
                                        if (worker.CancellationPending)
                                        {
                                            e.Cancel = true;
                                        }
                                        else {
                                            try
                                            {
                                                SlideData data = new SlideData();
                                                data.inputtype = FileType.FT_LOCAL;
                                                data.name = item;
                                                data.annotationdata = null;
                                                data.displayname = item;
                                                data.path = System.IO.Path.Combine(SelectedItemFullPath, data.name);
                                                files.Add(data);

                                            }
                                            catch
                                            {
                                            }
                                        }

                                    }
                                }
                                catch
                                {
                                }
                            }
                            break;
                        case "roche tiff":
                            {
                                List<string> list = getFiles(path, tiff_ext);
                                try
                                {
                                    foreach (var item in list)
                                    {
                                        if (worker.CancellationPending)
                                        {
                                            e.Cancel = true;
                                        }
                                        else {
                                            try
                                            {
                                                // The checker gets the file under path, while the
                                                // stored entry below is built from
                                                // SelectedItemFullPath.
                                                string fullpath = path + "\\" + item;
                                                // Fast mode is turned off before each tiff test,
                                                // since the flat folder search turns it on for the
                                                // same checker.
                                                m_FormatChecker.FastFormatChecking(false);
                                                // Only Roche tiffs are listed; this branch does not
                                                // set annotationdata, unlike the others.
                                                if (m_FormatChecker.GetTiffFormat(fullpath) == SlideFormat.ROCHE)
                                                {
                                                    SlideData data = new SlideData();
                                                    data.inputtype = FileType.FT_LOCAL;
                                                    data.name = item;
                                                    data.displayname = item;
                                                    data.path = System.IO.Path.Combine(SelectedItemFullPath, data.name);
                                                    files.Add(data);
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }


                                    }
                                }
                                catch
                                {
                                }

                            }
                            break;
                        case "tiff":
                            {

                                List<string> list = getFiles(path, tiff_ext);
                                try
                                {
                                    foreach (var item in list)
                                    {
                                        if (worker.CancellationPending)
                                        {
                                            e.Cancel = true;
                                        }
                                        else {
                                            try
                                            {
                                                string fullpath = path + "\\" + item;
                                                m_FormatChecker.FastFormatChecking(false);
                                                SlideFormat _slideformat = m_FormatChecker.GetTiffFormat(fullpath);
                                                // Plain TIFF and SIMPLE_TIFF count as "tiff",
                                                // matching the recursive search.
                                                if ( _slideformat == SlideFormat.TIFF || _slideformat == SlideFormat.SIMPLE_TIFF) {
                                                    SlideData data = new SlideData();
                                                    data.inputtype = FileType.FT_LOCAL;
                                                    data.name = item;
                                                    data.displayname = item;
                                                    data.path = System.IO.Path.Combine(SelectedItemFullPath, data.name);
                                                    files.Add(data);
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                }

                            }
                            break;
                        case "image":
                            {

                                // The image mode uses image_ext rather than tiff_ext, so non-tiff
                                // image files reach the checker too.
                                List<string> list = getFiles(path, image_ext);
                                try
                                {
                                    foreach (var item in list)
                                    {
                                        if (worker.CancellationPending)
                                        {
                                            e.Cancel = true;
                                        }
                                        else {
                                            try
                                            {
                                                string fullpath = path + "\\" + item;
                                                m_FormatChecker.FastFormatChecking(false);
                                                SlideFormat _slideformat = m_FormatChecker.GetTiffFormat(fullpath);
                                                if (_slideformat == SlideFormat.TIFF || _slideformat == SlideFormat.SIMPLE_TIFF)
                                                {
                                                    // Asked right after GetTiffFormat for this file, as
                                                    // IsImageSmall takes no path; only small TIFF-type
                                                    // images are listed.
                                                    if (m_FormatChecker.IsImageSmall()) {
                                                        SlideData data = new SlideData();
                                                        data.inputtype = FileType.FT_LOCAL;
                                                        data.name = item;
                                                        data.displayname = item;
                                                        data.path = System.IO.Path.Combine(SelectedItemFullPath, data.name);
                                                        files.Add(data);
                                                    }
                                                }
                                                else if(_slideformat == SlideFormat.NOT_IMPLEMENTED)
                                                {
                                                    SlideData data = new SlideData();
                                                    data.inputtype = FileType.FT_LOCAL;
                                                    data.name = item;
                                                    data.displayname = item;
                                                    data.path = System.IO.Path.Combine(SelectedItemFullPath, data.name);
                                                    files.Add(data);
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }

                                    }
                                }
                                catch
                                {
                                }
                            }
                            break;
                    }
                }
                catch
                {
                }
            }
            // Errors inside any branch are swallowed, so a failing folder yields an empty or
            // partial list rather than e.Error.
            return files;
        }
        /// <summary>
        /// Completion for file searches. It follows the same rules as the folder handler: the list
        /// is replaced only on a finished run with no error while the case-viewer message is
        /// hidden, the worker is always removed, and the spinner is hidden when the shared list is
        /// empty.
        /// </summary>
        private void backgroundWorkerFile_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            if (!e.Cancelled)
            {
                if (e.Error == null)
                {
                    if (msgCaseViewerInput.Visibility != System.Windows.Visibility.Visible)
                    {
                        List<SlideData> list = (List<SlideData>)e.Result;
                        try
                        {
                            // Clearing first makes the new results replace the old ones; an
                            // exception midway leaves a partial list because the catch is empty.
                            listviewFiles.Items.Clear();
                            foreach (var item in list)
                            {
                                listviewFiles.Items.Add(item);
                            }
                            InitSelectAll();
                        }
                        catch (Exception e1)
                        {

                        }
                    }

                }

            }
            m_listBackgroundWorkers.Remove(worker);
            // Counts file and folder workers together, so the spinner stays up while either kind
            // is still searching.
            if (m_listBackgroundWorkers.Count == 0)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
               System.Windows.Threading.DispatcherPriority.Background,
               new Action(() =>
               {
                   spinnerFiles.Visibility = Visibility.Collapsed;
                   listviewFiles.Visibility = Visibility.Visible;
                   // If the server tree became visible while this search ran, ClearListFiles is
                   // called so local results are not left in the server view.
                   if (treeviewServerFolder.Visibility == Visibility.Visible)
                   {
                       ClearListFiles();
                   }
               }));
            }
        }
        
        

        /// <summary>
        /// Toggling recursion restarts the search for the last folder. The list is cleared before
        /// the running search is cancelled and a new one started, so stale results are never shown
        /// with the new setting. In server view the selected server folder is listed again.
        /// </summary>
        private void chbxInputFolderRecursive_Checked(object sender, RoutedEventArgs e)
        {
            ClearListFiles();
            CancelRecursiveSearch();
            // IsChecked is a nullable bool, so both false and an undetermined state take the local
            // path, which reruns the filter on the last folder saved in settings with the current
            // input format.
            if (btnSource.IsChecked != true)
            {
                FilterInput(GetInputFormat(), Properties.Settings.Default.LastFolder.ToString());
            }
            else if (selectedserverfolder != null)
            {
                selectedFolder(selectedserverfolder);
            }
        }

        /// <summary>
        /// Unchecking shares the restart path of checking. The spinner is set to Hidden first;
        /// unlike Collapsed, which the completion handlers use, Hidden keeps the spinner's layout
        /// space.
        /// </summary>
        private void chbxInputFolderRecursive_Unchecked(object sender, RoutedEventArgs e)
        {
            spinnerFiles.Visibility = Visibility.Hidden;
            chbxInputFolderRecursive_Checked(sender, e);
        }
    }
}
