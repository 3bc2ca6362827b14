/*
 * Builds queued conversion commands from the slides selected in the input list, and switches the
 * window's input, output and help panels. OutputValidationSave must pass before anything is
 * queued, and it also stores the chosen output options. The add handler then calls InitOutput once
 * per slide to get the output folder and file path. It fills a Command from the window state and
 * the saved settings, adds it to the shared m_Commands list and, when a node can be built, to the
 * queue XML document, which is saved after the loop. The other handlers switch between local and
 * server input, log in to an output server, open the guide or About dialog, and store thread
 * settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using ClCHand.wrapper;
using ConverterInterop;
using CommandLine;


using Converter.Properties;
using SlideIOModuleInterface.wrapper;
using SlideReaderTDHInterface.wrapper;
using System.IO;

namespace Converter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// The output path initialization
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="selectedoutputfolder">The select output folder.</param>
        /// <param name="informat">The informat.</param>
        /// <param name="outformat">The outformat.</param>
        /// <param name="folderadd">if set to <c>true</c> [folder add].</param>
        /// <returns></returns>
        public string[] InitOutput(SlideData file, string selectedoutputfolder, ConverterService.SlideFormat informat, ConverterService.SlideFormat outformat, bool folderadd)
        {
            // Returns two strings: [0] is the folder that will hold the output and [1] is the full
            // output path. Any exception thrown anywhere in the method makes it return null, and
            // the add handler then stops.
            try
            {
                FileType documentoutputtype = GetOutputType();
                // The separator follows the output side: "/" when writing to a server and "\" for
                // local output. It is used for every join below.
                string slash = documentoutputtype == FileType.FT_SERVER ? "/" : "\\";
                string source = file.path;
                string[] outpath = new string[2];
                string destination = string.Empty;
                string folderonly = string.Empty;

                // inputfolder is the root that recursive paths are made relative to. It is the
                // selected local tree folder for local slides and the selected server folder's
                // path for server slides. It stays empty when no server folder is selected.
                string inputfolder = string.Empty;
                if (file.inputtype == FileType.FT_LOCAL)
                    inputfolder = SelectedItemFullPath;
                else
                {
                    FolderData fdata = treeviewServerFolder.SelectedItem as FolderData;
                    if (fdata != null)
                        inputfolder = fdata.path;
                }

                // Recursive mode keeps each slide's path relative to the selected input folder.
                // For example, with input C:\in, slide C:\in\a\b.svs and output D:\out, the
                // destination becomes D:\out\a\b.svs before the extension is set. A folder add
                // takes the plain branch, since its path is the selected folder itself.
                if (IsRecursive() && !folderadd)
                {
                    //   $recurse keep original relative path
                    string beginsource = selectedoutputfolder;
                    // A drive root such as "C:\" already ends in a backslash, so only non-root
                    // folders need the extra separator stripped along with the prefix. A server
                    // folder is never a root and its URL is no Windows path.
                    if (file.inputtype == FileType.FT_SERVER || Path.GetPathRoot(inputfolder) != inputfolder)
                    {
                        // The folder and the separator after it ("\" locally, "/" on a server)
                        // are cut off the start, and the rest takes the output's separator.
                        string orgfilename = source.Substring(inputfolder.Length + 1).Replace(file.inputtype == FileType.FT_SERVER ? "/" : "\\", slash);
                        // MRXS and DICOM inputs keep the relative path unchanged. Other inputs
                        // converted to MRXS drop the file extension, so "a\b.svs" becomes "a\b".
                        // Path.Combine joins those two parts with the platform separator, not with
                        // slash.
                        switch (informat)
                        {
                            case ConverterService.SlideFormat.MRXS:
                            case ConverterService.SlideFormat.DICOM:
                                destination = beginsource + slash + orgfilename;
                                break;
                            default:
                                if (outformat == ConverterService.SlideFormat.MRXS)
                                {
                                    string dirpath = Path.Combine(Path.GetDirectoryName(orgfilename), Path.GetFileNameWithoutExtension(orgfilename));
                                    destination = selectedoutputfolder + slash + dirpath;
                                }
                                else
                                    destination = beginsource + slash + orgfilename;
                                break;
                        }
                    }
                    else
                    {
                        // A root input folder such as "C:\" is removed by plain replacement, which
                        // needs no extra separator: "C:\a\b.svs" becomes "a\b.svs". Replace
                        // removes every occurrence of the folder text, not only the leading one.
                        string orgfilename = source.Replace(inputfolder, string.Empty);
                        switch (informat)
                        {
                            case ConverterService.SlideFormat.MRXS:
                            case ConverterService.SlideFormat.DICOM:
                                {
                                    destination = beginsource + slash + orgfilename;
                                    break;
                                }
                            default:
                                if (outformat == ConverterService.SlideFormat.MRXS)
                                {
                                    string extnsn = Path.GetExtension(orgfilename);
                                    // Only the trailing extension is removed, so "x.svs.svs"
                                    // becomes "x.svs"; a name without one stays whole.
                                    string completepath = orgfilename.Substring(0, orgfilename.Length - extnsn.Length);
                                    destination = selectedoutputfolder + slash + completepath;
                                }
                                else
                                    destination = beginsource + slash + orgfilename;
                                break;
                        }
                    }

                    // folderonly becomes the parent of the destination, so "D:\out\a\b" gives
                    // "D:\out\a".
                    try
                    {
                        string fullpath = destination;
                        var fullname = new DirectoryInfo(fullpath).FullName;
                        var name = new DirectoryInfo(fullpath).Name;

                        folderonly = new DirectoryInfo(destination).Parent.FullName;
                    }
                    catch
                    {
                        // This catch runs when building the DirectoryInfo or reading its parent
                        // throws, for example when the destination has no parent. The folder is
                        // then cut at the last occurrence of the slide name without extension, and
                        // the Substring length reduces to that index. This path returns at once,
                        // so neither the annotation suffix nor the output extension is added. If
                        // the name is not found, the index is -1, Substring throws and the outer
                        // catch returns null.
                        int outputNameStartIndex = destination.LastIndexOf(Path.GetFileNameWithoutExtension(file.name));
                        folderonly = destination.Substring(0, destination.Length - (destination.Length - outputNameStartIndex));
                        outpath[0] = folderonly;
                        outpath[1] = destination;
                        return outpath;
                    }
                }
                else
                {
                    // Without recursion, or for a folder add, every output goes directly into the
                    // selected output folder.
                    folderonly = selectedoutputfolder;
                    // A non-MRXS, non-DICOM input converted to MRXS takes the source file name
                    // without extension, so "C:\in\b.svs" with output "D:\out" gives "D:\out\b".
                    if (informat != ConverterService.SlideFormat.MRXS && informat != ConverterService.SlideFormat.DICOM
                        && outformat == ConverterService.SlideFormat.MRXS)
                    {
                        destination = selectedoutputfolder + slash + Path.GetFileNameWithoutExtension(source);
                    }
                    else if (file.inputtype == FileType.FT_SERVER)
                    {
                        // Server slide names are used as file names. When writing locally, each
                        // character that is invalid in a Windows file name or path becomes "_", so
                        // "a/b:c" becomes "a_b_c".
                        string fname = file.name;
                        if (GetOutputType() == FileType.FT_LOCAL)
                        {
                            string invalid = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
                            Regex regex = new Regex(string.Format("[{0}]", Regex.Escape(invalid)));
                            fname = regex.Replace(fname, "_");
                        }
                        destination = selectedoutputfolder + slash + fname;
                    }
                    else
                    {
                        try
                        {
                            // A local name that is itself a drive root maps to the output folder
                            // itself. If DirectoryInfo rejects the name, the plain join is used
                            // instead.
                            var srcfile = new DirectoryInfo(file.name);
                            if (srcfile.Root.FullName == file.name)
                                destination = selectedoutputfolder;
                            else
                                destination = selectedoutputfolder + slash + file.name;
                        }
                        catch
                        {
                            destination = selectedoutputfolder + slash + file.name;
                        }
                    }
                }


                // The annotation name is cleaned the same way and appended after " - ". For
                // example, "D:\out\b" with annotation "Tumor" becomes "D:\out\b - Tumor" before
                // the extension is added. An empty annotation name adds nothing.
                if (file.annotationdata != null)
                {
                    string aname = file.annotationdata.annotationname;

                    string invalid = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
                    Regex regex = new Regex(string.Format("[{0}]", Regex.Escape(invalid)));
                    aname = regex.Replace(aname, "_");
                    if (aname != string.Empty)
                    {
                        destination = destination + " - " + aname;
                    }
                }//if annotation data != null
                // A folder add keeps the path without an extension. Every other call ends the path
                // with the extension that GetOutputExtension returns for the output format.
                if (!folderadd)
                    destination += GetOutputExtension(outformat);
                outpath[0] = folderonly;
                outpath[1] = destination;
                return outpath;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the type of the output.
        /// </summary>
        /// <returns></returns>
        public FileType GetOutputType()
        {
            // Only an explicit true counts as local output. Unchecked and indeterminate states
            // both mean server output.
            if (chbxLocalOutput.IsChecked == true)
                return FileType.FT_LOCAL;
            return FileType.FT_SERVER;
        }

        /// <summary>
        /// Gets the type of the server folder output.
        /// </summary>
        /// <returns></returns>
        public ServerFolderType GetServerFolderType()
        {
            // Only a checked direct-folder box selects a fixed server folder. Unchecked or
            // indeterminate means placement by barcode parsing.
            if (chbxServerDirectFolder.IsChecked == true)
                return ServerFolderType.SFT_CCFOLDER;
            return ServerFolderType.SFT_CCBARCODEPARSE;
        }

        /// <summary>
        /// Gets the source of the barcode.
        /// </summary>
        /// <returns></returns>
        public BarcodeSource GetBarcodeSource()
        {
            // Only a checked box takes the barcode from server-side parsing. Otherwise the slide
            // name is used.
            if (chbxServerUseBarcode.IsChecked == true)
                return BarcodeSource.BS_SERVERPARSING;
            return BarcodeSource.BS_SLIDENAME;
        }

        /// <summary>
        /// Raise validation error if nothing is selected
        /// </summary>
        /// <returns></returns>
        public bool OutputValidationSave()
        {
            // Because && binds tighter than ||, the check fails on an empty folder. For local
            // output it also fails on a path that ends in a character invalid in file names
            // (unless it ends in ":\"), ends in ".", or is not rooted. So "C:\" and "D:\out" pass,
            // while "D:\out\", "D:\out." and "out" fail. The empty test comes first, so Last()
            // never runs on an empty string.
            if (txtOutputFolder.Text == string.Empty ||
                chbxLocalOutput.IsChecked == true &&
                (Array.Exists(Path.GetInvalidFileNameChars(), c => c == txtOutputFolder.Text.Last()) &&
                !txtOutputFolder.Text.EndsWith(":\\")
                || txtOutputFolder.Text.Last() == '.' || !Path.IsPathRooted(txtOutputFolder.Text)))
            {

                // A failing field gets a red border and the method returns at once. The borders of
                // later fields stay as they were, and no settings are saved.
                var c = new BrushConverter();
                txtOutputFolder.BorderBrush = c.ConvertFromString("#FFD61C1C") as System.Windows.Media.Brush;
                return false;
            }

            // Each field that passes has its border reset to grey. This clears a red mark left by
            // an earlier failed attempt.
            var c2 = new BrushConverter();
            txtOutputFolder.BorderBrush = c2.ConvertFromString("#FF727272") as System.Windows.Media.Brush;


            // Server output needs a server entry.
            if (chbxServerOutput.IsChecked == true && txtOutputServer.Text == string.Empty)
            {

                var c = new BrushConverter();
                txtOutputServer.BorderBrush = c.ConvertFromString("#FFD61C1C") as System.Windows.Media.Brush;
                return false;
            }

            var c3 = new BrushConverter();
            txtOutputServer.BorderBrush = c3.ConvertFromString("#FF727272") as System.Windows.Media.Brush;

            if (chbxServerOutput.IsChecked == true)
            {
                // A fixed server folder needs a folder name; barcode placement needs none.
                if (chbxServerDirectFolder.IsChecked == true && txtOutputServerFolder.Text == string.Empty)
                {

                    var c = new BrushConverter();
                    txtOutputServerFolder.BorderBrush = c.ConvertFromString("#FFD61C1C") as System.Windows.Media.Brush;
                    return false;
                }
            }
            var c4 = new BrushConverter();
            txtOutputServerFolder.BorderBrush = c4.ConvertFromString("#FF727272") as System.Windows.Media.Brush;


            // The output choices are written to the user settings only after every check has
            // passed. When neither output box is checked, the stored output type is left
            // unchanged.
            if (chbxLocalOutput.IsChecked == true)
                Settings.Default.DefaultOutputType = (int)FileType.FT_LOCAL;
            else if (chbxServerOutput.IsChecked == true)
                Settings.Default.DefaultOutputType = (int)FileType.FT_SERVER;

            if (chbxServerDirectFolder.IsChecked == true)
                Settings.Default.DefaultOutputServerType = (int)ServerFolderType.SFT_CCFOLDER;
            else
                Settings.Default.DefaultOutputServerType = (int)ServerFolderType.SFT_CCBARCODEPARSE;

            Settings.Default.DefaultOutputFolder = txtOutputFolder.Text.Trim();

            if (m_connectionSelectedOutput != null)
            {
                Settings.Default.DefaultOutputServer = m_connectionSelectedOutput.server;
                Settings.Default.DefaultOutputUsername = m_connectionSelectedOutput.username;
                // The password is stored as Base64 text of the bytes that
                // PasswordProtection.Protect returns, not as the user typed it.
                Settings.Default.DefaultOutputPassword = Convert.ToBase64String(PasswordProtection.Protect(m_connectionSelectedOutput.password));
                Settings.Default.DefaultOutputSecureConnection = m_connectionSelectedOutput.secure;

            }

            if (m_SelectedServerOutputFolder != null)
            {
                // Only the folder id is stored. After an output login, that id is looked up again
                // through ServerSlideHandling.GetDefaultFolder.
                Settings.Default.DefaultOutputServerFolder = m_SelectedServerOutputFolder.id;
            }

            // When neither barcode option is checked, the stored barcode choice is left as it was.
            if (chbxServerUseBarcode.IsChecked == true)
            {
                Settings.Default.ServerSideBarcodeParsingUseBarcode = true;
            }
            else if (chbxServerUseSlideName.IsChecked == true)
            {
                Settings.Default.ServerSideBarcodeParsingUseBarcode = false;
            }
            Settings.Default.Save();
            return true;

        }


        /// <summary>
        /// Add Command
        /// </summary>
        private void AddPropertiesToNew(Command c)
        {
            // Copies the saved conversion options into the sw* switches of a new command, so each
            // command carries the options in force when it was queued.
            c.swTiffCompressionChange = Converter.Properties.Settings.Default.TiffCompressionChange;
            c.swTiffCompressionRate = Converter.Properties.Settings.Default.TiffCompressionRate;
            c.swTiffCompressionType = Converter.Properties.Settings.Default.TiffCompressionType;

            c.swTiledTiffCompressionType = Converter.Properties.Settings.Default.TiledTiffCompressionType;
            c.swTiledTiffCompressionRate = Converter.Properties.Settings.Default.TiledTiffCompressionRate;
            c.swTiledTiffColor = Converter.Properties.Settings.Default.TiledTiffColor;
            c.swTiledTiffFileGeneration = Converter.Properties.Settings.Default.TiledTiffFileGeneration;

            c.swTiffType = Converter.Properties.Settings.Default.TiffType;
            c.swTiffZeroBasedIndex = Converter.Properties.Settings.Default.TiffZeroBasedIndex;

            c.swHamaBrightness = Converter.Properties.Settings.Default.HamamatsuBrightness;
            c.swHamaContrast = Converter.Properties.Settings.Default.HamamatsuContrast;
            c.swHamaGamma = Converter.Properties.Settings.Default.HamamatsuGamma;

            c.swOutputTileSize = Converter.Properties.Settings.Default.TileSize;
            c.swRotate = Converter.Properties.Settings.Default.Rotate;
            c.swTransferOnly = Converter.Properties.Settings.Default.TransferOnly;
            // Delete-input and anonymize come from the window's checkboxes, not from the settings.
            // The cast to bool needs those checkboxes to hold true or false, not null.
            c.swDeleteInput = (bool)checkboxDeleteInput.IsChecked;

            c.swDicomMaxFrame = Converter.Properties.Settings.Default.DicomMaxFrame;
            c.swDicomBasicOffset = Converter.Properties.Settings.Default.DicomBasicOffset;
            c.swDicomDepthAcc = Converter.Properties.Settings.Default.DicomDepthAccuracy;
            c.swDicomOpticalPath = Converter.Properties.Settings.Default.DicomOpticalPath;
            c.swDicomOpticalRef = Converter.Properties.Settings.Default.DicomSharedOpticalRef;
            c.swDicomPixelAcc = Converter.Properties.Settings.Default.DicomPixelAccuracy;
            c.swDicomPlanePos = Converter.Properties.Settings.Default.DicomSharedPlanePos;
            c.swDicomTilePool = Converter.Properties.Settings.Default.DicomTilePool;
            c.swDicomUtcBias = Converter.Properties.Settings.Default.DicomUtcBias;
            c.swDicomXYAcc = Converter.Properties.Settings.Default.DicomXYAccuracy;
            c.swXResolution = Converter.Properties.Settings.Default.Xresolution;
            c.swYResolution = Converter.Properties.Settings.Default.Yresolution;

            c.swArchiveAnnotations = Converter.Properties.Settings.Default.ArchiveAnnotations;
            c.swExportAnnotationMetadata = Converter.Properties.Settings.Default.ExportAnnotationMetadata;

            // The barcode pattern is always ".+", which matches any non-empty text.
            c.swBarcodeParseRegex = ".+";

            c.swZoomlevelResolution = Converter.Properties.Settings.Default.ZoomlevelResolution;
            c.swCopyOrganStaining = Converter.Properties.Settings.Default.CopyOrganStaining;

            c.swAlwaysJpegInMrxsOutput = Converter.Properties.Settings.Default.AlwaysJpegInMrxsOutput;
            c.swJpegInMrxsCompressionRate = Converter.Properties.Settings.Default.JpegInMrxsCompressionRate;
            c.swAnonymizeSlide = (bool)checkboxAnonymizeSlide.IsChecked;

        }

        /// <summary>
        /// Adding source to Queue.
        /// </summary>
        private void btnAddSlidesWithDefault_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is queued unless the output checks pass. Passing them also saves the output
            // settings.
            if (!OutputValidationSave())
            {
                return;
            }
            // Slides to take out of the input list are collected here and removed after the loop.
            // Removing items from SelectedItems while the foreach walks it would change the
            // collection during enumeration.
            List<SlideData> autoclearsourcelist = new List<SlideData>();

            foreach (SlideData f in listviewFiles.SelectedItems)
            {

                string[] outputpath;
                string exportFinalFolder = string.Empty;
                string exportFilename = string.Empty;
                string destination = f.name;


                #region sanitize filename, cc7ReplaceColon
                // When a server slide goes to a local folder while a server folder is selected,
                // its name is cleaned and written back to the SlideData itself. The list item and
                // all later uses then see the "_" form.
                if (selectedserverfolder != null && GetOutputType() == FileType.FT_LOCAL && f.inputtype == FileType.FT_SERVER)
                {
                    string fname = f.name;
                    string invalid = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
                    Regex regex = new Regex(string.Format("[{0}]", Regex.Escape(invalid)));
                    fname = regex.Replace(fname, "_");
                    destination = fname;
                    f.name = destination;
                }
                #endregion

                // For local output, the typed folder first goes through CorrectPath. A null result
                // from InitOutput returns from the whole handler. The remaining slides are
                // skipped, along with the queue save, list clean-up and button refresh at the end.
                if (GetOutputType() == FileType.FT_LOCAL)
                {
                    outputpath = InitOutput(f, CorrectPath(txtOutputFolder.Text), GetInputFormat(), GetOutputFormat(), false);
                    if (outputpath != null)
                    {
                        exportFilename = outputpath[1];
                        exportFinalFolder = outputpath[0];
                    }
                    else
                        return;
                }

                // The parsed-folder checkbox decides server placement. When it is false and a
                // server folder is chosen, the path is built as for a local folder but joined with
                // "/". When it is true or indeterminate, no folder is derived, and the target is
                // shown as the server URL followed by the resource label in brackets.
                if (chbxServerParsedFolder.IsChecked == false)
                {
                    if (m_SelectedServerOutputFolder != null && GetOutputType() == FileType.FT_SERVER)
                    {
                        outputpath = InitOutput(f, m_SelectedServerOutputFolder.path, GetInputFormat(), GetOutputFormat(), false);

                        if (outputpath != null)
                        {
                            exportFinalFolder = outputpath[0];
                            exportFilename = outputpath[1];
                        }
                        else
                            return;
                    }
                }
                else if (GetOutputType() == FileType.FT_SERVER && m_connectionSelectedOutput != null)
                {

                    exportFinalFolder = ((m_connectionSelectedOutput.secure) ? "https://" : "http://") + m_connectionSelectedOutput.server;
                    exportFilename = exportFinalFolder + " [" + Converter.Properties.Resources.labelPropertyBarcodeAutoPlacement + "]";
                }

                Command c = new Command();
                // Each command takes the running OrderNumber as its ID. The counter rises after
                // the command is stored, so IDs are consecutive in the order the slides come out
                // of the selection.
                c.ID = OrderNumber;
                c.InputFormat = GetInputFormat();
                c.InputSlide = f;
                c.InputType = f.inputtype;
                c.OutputFormat = GetOutputFormat();
                c.OutputFolder = exportFinalFolder;
                c.OutputFile = exportFilename;
                c.OutputType = GetOutputType();
                c.OutputServerFolder = m_SelectedServerOutputFolder;
                if (m_SelectedServerOutputFolder == null)
                    c.OutputServerPath = null;
                else
                    c.OutputServerPath = m_SelectedServerOutputFolder.path;
                c.OutputServerFolderType = GetServerFolderType();

                // For barcode placement on a server, the command's server folder is replaced by a
                // FolderData holding only the connection details and the URL built above. This
                // reads m_connectionSelectedOutput, so an output connection must be set whenever
                // this case is reached.
                if (GetServerFolderType() == ServerFolderType.SFT_CCBARCODEPARSE && c.OutputType == FileType.FT_SERVER)
                {
                    c.OutputBarcodeSource = GetBarcodeSource();
                    c.OutputServerFolder = new FolderData()
                    {
                        serverpath = c.OutputFolder,
                        servername = m_connectionSelectedOutput.server,
                        username = m_connectionSelectedOutput.username,
                        password = m_connectionSelectedOutput.password,
                        secureconnection = m_connectionSelectedOutput.secure
                    };
                }

                c.OutputConnection = m_connectionSelectedOutput;
                c.Status = ConvertStatus.Queued;
                c.ProgressText = App.returnStatusText(c.Status);
                c.finishedsuccess = false;
                // The switches are copied after the core fields are set. The server-output change
                // to the annotation-metadata switch comes after both, so it overrides the saved
                // setting.
                AddPropertiesToNew(c);

                ConnectServers(c);

                // Annotation metadata export is switched off for server output, whatever the saved
                // setting says.
                if (c.OutputType == FileType.FT_SERVER)
                {
                    c.swExportAnnotationMetadata = false;
                }

                // Only a command whose queue node could be built is written to the queue document,
                // but every command is still added to m_Commands.
                if (c.BuildQueueNode())
                {
                    QueueDocument.Instance.Document.Element("queue").Add(c.QueueNode);
                }

                m_Commands.Add(c);
                OrderNumber++;

                // Slides are taken out of the input list only while the case viewer message is
                // visible.
                if (msgCaseViewerInput.Visibility == Visibility.Visible)
                    autoclearsourcelist.Add(f);
                // Applies this command's delete flag to every queued command for the same slide
                // name, saving the queue document each time.
                RefreshSwitchDelete(c);
            }

            // The queue document is saved once more after the loop, so it holds every node
            // appended above.
            QueueDocument.Instance.Save();

            foreach (SlideData f in autoclearsourcelist)
            {
                listviewFiles.SelectedItems.Remove(f);
                listviewFiles.Items.Remove(f);
            }

            Settings.Default.DefaultOutputFolder = txtOutputFolder.Text.Trim();
            Settings.Default.Save();

            // After the selection is cleared, SetStartButton updates the queue buttons and may
            // start the queue automatically.
            listviewFiles.UnselectAll();

            SetStartButton();
        }


        /// <summary>
        /// Set state of Start-Queue button
        /// </summary>
        public void SetStartButton()
        {
            // The select-all checkbox is usable only while the queue list has items.
            if (listFilesSelected.Items.Count == 0)
                checkboxAllSelected.IsEnabled = false;
            else
                checkboxAllSelected.IsEnabled = true;


            // The start button is enabled here only when no conversion is running. This method
            // never disables it or the delete-all button.
            if (listFilesSelected.Items.Count > 0)
            {
                if (!m_bIsConverting)
                    btnStartStopConversion.IsEnabled = true;

                btnDeleteAll.IsEnabled = true;

                if (listFilesSelected.SelectedItems.Count != listFilesSelected.Items.Count)
                    checkboxAllSelected.IsChecked = false;
            }

            // The delete-input checkbox is reset on every call, so the next add starts with the
            // flag off unless the user sets it again.
            checkboxDeleteInput.IsChecked = false;

            HandleAutomaticStart(false);
        }

        /// <summary>
        /// Refreshes the switch delete.
        /// </summary>
        /// <param name="c">The c.</param>
        public void RefreshSwitchDelete(Command c)
        {  // CC-7196 changed behavior of delete flag - now same for all items of same slide

            // Commands are matched by InputSlide.name, so all queue entries for one slide name
            // share one delete flag. ToList takes a snapshot before the flags and queue nodes are
            // updated, and the document is saved once after all of them.
            foreach (Command queueItem in m_Commands.Where(x => x.InputSlide.name == c.InputSlide.name).ToList())
            {
                queueItem.swDeleteInput = c.swDeleteInput;
                queueItem.UpdateQueueNodeDeleteFlag();
            }
            QueueDocument.Instance.Save();
        }

        /// <summary>
        /// Help window state - active
        /// </summary>
        private void btnHelp_Checked(object sender, RoutedEventArgs e)
        {
            panelHelp.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Help window state - inactive
        /// </summary>
        private void btnHelp_Unchecked(object sender, RoutedEventArgs e)
        {
            panelHelp.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the English documentation. User Manual for Converter 2.
        /// </summary>
        private void btnOpenGuide_Click(object sender, RoutedEventArgs e)
        {
            btnHelp.IsChecked = false;
            // The guide is looked for in a "Users Guides" folder next to the application.
            DirectoryInfo d = new DirectoryInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Users Guides"));

            if (d.Exists)
            {
                // The first PDF whose name contains both "SlideConverter" and "_EN_" is opened
                // through the shell with the program associated with PDF files. If the folder or
                // such a file is missing, nothing happens.
                var guide = d.GetFiles("*.pdf").Where(x => x.Name.Contains("SlideConverter")).ToList().Where(y => y.Name.Contains("_EN_")).FirstOrDefault();
                if (guide != null && System.IO.File.Exists(guide.FullName))
                {
                    System.Diagnostics.Process.Start(guide.FullName);
                }
            }
        }

        /// <summary>
        /// Show About information.
        /// </summary>
        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            // The window is dimmed while the modal About dialog is open. Opacity is restored only
            // when ShowDialog returns false, which includes closing the dialog without setting a
            // result.
            this.Opacity = 0.5;

            btnHelp.IsChecked = false;

            AboutWindow wnd = new AboutWindow
            {
                Owner = this
            };

            var r = wnd.ShowDialog();
            if (r == false)
            {
                this.Opacity = 1f;
            }
        }

        /// <summary>
        /// Get/Set number of threads
        /// </summary>
        private void sliderThreadNumber_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While a conversion runs, multithreading is switched on and the new count is applied
            // to the converter at once. In every case the value is truncated to an int and saved
            // for the next start.
            if (m_SlideConverter != null && m_bIsConverting)
            {
                SetConvertMultithread(m_SlideConverter, true);

                SetConvertThreadCount(m_SlideConverter, (int)(sliderThreadNumber.Value));
            }

            Settings.Default.ThreadNumber = (int)sliderThreadNumber.Value;
            Settings.Default.Save();
        }


        /// <summary>
        /// Saves the application defaults.
        /// </summary>
        public void SaveDefaults()
        {
            // Stores the same output choices as OutputValidationSave, but without any checks, and
            // also saves the parameter defaults of each input format. Unlike that method, the
            // barcode flag is always written, as false when its box is not checked.
            if (chbxLocalOutput.IsChecked == true)
                Settings.Default.DefaultOutputType = (int)FileType.FT_LOCAL;
            else if (chbxServerOutput.IsChecked == true)
                Settings.Default.DefaultOutputType = (int)FileType.FT_SERVER;

            if (chbxServerDirectFolder.IsChecked == true)
                Settings.Default.DefaultOutputServerType = (int)ServerFolderType.SFT_CCFOLDER;
            else
                Settings.Default.DefaultOutputServerType = (int)ServerFolderType.SFT_CCBARCODEPARSE;

            Settings.Default.DefaultOutputFolder = txtOutputFolder.Text.Trim();

            if (m_connectionSelectedOutput != null)
            {
                Settings.Default.DefaultOutputServer = m_connectionSelectedOutput.server;
                Settings.Default.DefaultOutputUsername = m_connectionSelectedOutput.username;
                Settings.Default.DefaultOutputPassword = Convert.ToBase64String(PasswordProtection.Protect(m_connectionSelectedOutput.password));
                Settings.Default.DefaultOutputSecureConnection = m_connectionSelectedOutput.secure;

            }

            if (m_SelectedServerOutputFolder != null)
            {
                Settings.Default.DefaultOutputServerFolder = m_SelectedServerOutputFolder.id;
            }

            Settings.Default.ServerSideBarcodeParsingUseBarcode = chbxServerUseBarcode.IsChecked == true;

            // Each input format keeps its parameter defaults in its own settings class, saved here
            // along with the main settings.
            Converter.DefaultParameters.MrxsInput.Default.Save();
            Converter.DefaultParameters.AperioInput.Default.Save();
            Converter.DefaultParameters.HamamatsuInput.Default.Save();
            Converter.DefaultParameters.ImageInput.Default.Save();
            Converter.DefaultParameters.RocheTiffInput.Default.Save();
            Converter.DefaultParameters.TiffInput.Default.Save();

            Settings.Default.Save();
        }

        /// <summary>
        /// Change state of toggle button to "thumbnail input" if switching to server input
        /// </summary>
        private void btnSource_Checked(object sender, RoutedEventArgs e)
        {
            // The source toggle is made two-state again as soon as the user changes it. Checked
            // shows the server view.
            btnSource.IsThreeState = false;
            ServerInputView();
        }

        /// <summary>
        /// Reset state of toggle button to defailt off after switching to local input
        /// </summary>
        private void btnSource_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecked shows the local input view.
            btnSource.IsThreeState = false;
            LocalInputView();
        }



        /// <summary>
        /// Shows the server input content
        /// </summary>
        private void ServerInputView()
        {
            // Any running recursive search is stopped before the list is cleared and refilled from
            // the server.
            CancelRecursiveSearch();

            checkboxDeleteInput.Visibility = Visibility.Visible;
            // The input format resets to the first entry, and the per-format input panels are
            // hidden. LocalInputView shows them again.
            comboboxInputFormat.SelectedIndex = 0;
            ClearListFiles();

            inAperio.Visibility = Visibility.Collapsed;
            inDicom.Visibility = Visibility.Collapsed;
            inHamamatsu.Visibility = Visibility.Collapsed;
            inRocheTiff.Visibility = Visibility.Collapsed;
            inTiff.Visibility = Visibility.Collapsed;
            inImage.Visibility = Visibility.Collapsed;

            msgCaseViewerInput.Visibility = Visibility.Collapsed;
            btnSwitch.IsEnabled = true;

            InitSelectAll();


            // The server tree and list are refreshed only while the loader is hidden; otherwise
            // the list stays empty. The list is filled from the Slides already held by the
            // selected server folder, and an empty or null collection adds nothing.
            if (loader.Visibility != Visibility.Visible)
            {
                InitServerSource();
                FolderData fdata = treeviewServerFolder.SelectedItem as FolderData;

                if (fdata != null)
                {
                    ClearListFiles();
                    if (fdata.Slides != null)
                    {
                        if (fdata.Slides.Count > 0)
                        {
                            foreach (SlideData slide in fdata.Slides)
                            {
                                listviewFiles.Items.Add(slide);
                            }
                        }

                    }
                    InitSelectAll();
                }
            }
            // This dereferences m_ServerTree without a null check, unlike LocalInputView, so it
            // must already exist here.
            m_connectionSelectedInput = m_ServerTree.m_connectionServer;
            if (m_ServerTree.IsLoggedIn)
            {
                // The session button shows a logout icon while logged in and a login icon
                // otherwise. The icon is loaded from this assembly's resources through a pack URI.
                string AssemblyName = this.GetType().Assembly.GetName().Name;
                string packUri = string.Format("pack://application:,,,/{0};component/{1}", AssemblyName, "Resources/Icons/cc-mu-btnico-logout.png");
                SessionImage.Source = new BitmapImage(new Uri(packUri, UriKind.Absolute));
            }
            else
            {
                string AssemblyName = this.GetType().Assembly.GetName().Name;
                string packUri = string.Format("pack://application:,,,/{0};component/{1}", AssemblyName, "Resources/Icons/cc-mu-btnico-login.png");
                SessionImage.Source = new BitmapImage(new Uri(packUri, UriKind.Absolute));
            }


            msgCaseViewerInput.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the local input content
        /// </summary>
        private void LocalInputView()
        {
            CancelRecursiveSearch();
            if (loader.Visibility != Visibility.Visible)
            {
                // As in the server view, the view is rebuilt only while the loader is hidden. The
                // last saved local folder is selected again, and FilterInput refills the list for
                // the current format from that folder.
                selectFolder(Settings.Default.LastFolder);
                checkboxDeleteInput.Visibility = Visibility.Visible;
                treeviewInputFolder.Visibility = Visibility.Visible;
                msgCaseViewerInput.Visibility = Visibility.Collapsed;
                treeviewServerFolder.Visibility = Visibility.Collapsed;
                ClearListFiles();

                FilterInput(GetInputFormat(), SelectedItemFullPath);
                InitSelectAll();
                // The recursive-folder button is enabled and the switch button disabled here;
                // ServerInputView enables the switch button again.
                btnRecursiveFolder.IsEnabled = true;
                btnSwitch.IsEnabled = false;

                inAperio.Visibility = Visibility.Visible;
                inDicom.Visibility = Visibility.Visible;
                inHamamatsu.Visibility = Visibility.Visible;
                inRocheTiff.Visibility = Visibility.Visible;
                inTiff.Visibility = Visibility.Visible;
                inImage.Visibility = Visibility.Visible;

                InitSelectAll();
            }

            // The session icon is updated only when a server tree exists; otherwise it is left as
            // it is.
            if (m_ServerTree != null)
            {
                if (m_ServerTree.IsLoggedIn)
                {
                    string AssemblyName = this.GetType().Assembly.GetName().Name;
                    string packUri = string.Format("pack://application:,,,/{0};component/{1}", AssemblyName, "Resources/Icons/cc-mu-btnico-logout.png");
                    SessionImage.Source = new BitmapImage(new Uri(packUri, UriKind.Absolute));
                }
                else
                {
                    string AssemblyName = this.GetType().Assembly.GetName().Name;
                    string packUri = string.Format("pack://application:,,,/{0};component/{1}", AssemblyName, "Resources/Icons/cc-mu-btnico-login.png");
                    SessionImage.Source = new BitmapImage(new Uri(packUri, UriKind.Absolute));
                }
            }
        }


        /// <summary>
        /// Get/Set thread priority
        /// </summary>
        private void sliderThreadPriority_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Like the thread count, the priority is applied at once during a conversion and
            // always saved.
            if (m_SlideConverter != null && m_bIsConverting)
            {
                int priority = (int)(sliderThreadPriority.Value);

                SetConvertThreadPriority(m_SlideConverter, priority);
            }
            Settings.Default.ThreadPriority = (int)sliderThreadPriority.Value;
            Settings.Default.Save();
        }

        /// <summary>
        /// Login to scanner as target
        /// </summary>
        private void btnSelectOutputServer_Click(object sender, RoutedEventArgs e)
        {
            this.Opacity = 0.5;
            // The window is dimmed during login. Every exception is swallowed, and then the
            // opacity is restored.
            try {
                // An existing output connection pre-fills the login dialog through the static
                // LoginInfoInstance.
                if (m_connectionSelectedOutput != null)
                {
                    ServerLoginWindow.LoginInfoInstance = new ServerLoginWindow.LoginInfo
                    {
                        servername = m_connectionSelectedOutput.server,
                        username = m_connectionSelectedOutput.username,
                        password = m_connectionSelectedOutput.password,
                        secureconnection = m_connectionSelectedOutput.secure
                    };
                }

                // The dialog uses BeginConnectServer of the shared connection pool as its login
                // function.
                ServerLoginWindow wnd = new ServerLoginWindow
                {
                    Owner = this,
                    LoginFunction = ConverterService.ConnectionPoolSingleton.Instance.BeginConnectServer
                };

                wnd.ShowDialog();
                var r = wnd.DialogResult;
                if (r == true)
                {
                    if (ServerLoginWindow.LoginInfoInstance != null)
                    {
                        // After a confirmed login, the connection is fetched from the pool by
                        // server name, user name and secure flag. The password is not part of this
                        // lookup.
                        var loginClient = ConverterService.ConnectionPoolSingleton.Instance.GetConnection(
                        ServerLoginWindow.LoginInfoInstance.servername,
                        ServerLoginWindow.LoginInfoInstance.username,
                        ServerLoginWindow.LoginInfoInstance.secureconnection);

                        // A connection equal to its type's default counts as a failed login, which
                        // clears both the output connection and the stored login info. On success,
                        // the saved default folder id is looked up on the new connection, and the
                        // current output folder is replaced only if that lookup finds it.
                        if (loginClient != default(SeClientConnectionHandler))
                        {
                            m_connectionSelectedOutput = new ServerConnection
                            {
                                client = loginClient,
                                server = ServerLoginWindow.LoginInfoInstance.servername,
                                secure = ServerLoginWindow.LoginInfoInstance.secureconnection,
                                username = ServerLoginWindow.LoginInfoInstance.username,
                                password = ServerLoginWindow.LoginInfoInstance.password
                            };
                            SetOutputLoginInfo(true);

                            FolderData fdata = ServerSlideHandling.GetDefaultFolder(m_connectionSelectedOutput, Settings.Default.DefaultOutputServerFolder);
                            if (fdata != null)
                            {
                                m_SelectedServerOutputFolder = fdata;
                            }
                        }
                        else
                        {
                            m_connectionSelectedOutput = null;
                            ServerLoginWindow.LoginInfoInstance = null;
                            SetOutputLoginInfo(false);
                        }
                    }
                    this.Opacity = 1f;
                }
                else
                {
                    this.Opacity = 1f;
                }
            }
            catch
            {
                this.Opacity = 1f;
            }
        }
    }
}
