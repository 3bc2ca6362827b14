/*
 * Runs one queued conversion Command on a background worker and cleans up after it.
 * bwConvert_DoWork calls DoConvert, which may open a server input slide (InitDownload) and prepare
 * an upload (InitUpload), settles the local output name, configures m_SlideConverter through
 * SetSettings and calls Start. Converter callbacks feed m_bwConvert.ReportProgress, and
 * bwConvert_ProgressChanged writes the progress or a log line onto m_cmdCurrent; for server
 * outputs the callbacks also push throttled state updates to the server. When the worker
 * completes, CleanupConvert closes and releases the slides, maps the final status to deleting
 * output or updating server state, logs the job, may launch an external program and starts the
 * next queued command. The methods share m_cmdCurrent, m_slideInput, m_slideOutput,
 * m_SlideConverter, m_strOutputSlideID, m_bIsConnectionError and m_timeLastCheck, so m_cmdCurrent
 * must point at the running job from start to cleanup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ConverterService;
using System.Windows.Input;
using System.Xml.Linq;
using Microsoft.Win32;
using System.IO;
using System.Threading;
using Converter.Properties;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;

namespace Converter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Connection Management Download
        /// <summary>
        /// Opens the server slide named by c.InputSlide.id into m_slideInput. It retries once after
        /// rebuilding the connection, and records failure by setting InitError on both c and
        /// m_cmdCurrent. DoConvert ignores the returned bool and reads c.Status, so the status is
        /// what matters.
        /// </summary>
        private bool InitDownload(Command c,ClCHand.wrapper.SeClientConnectionHandler clientInput)
        {
            ClCHand.wrapper.SeClientConnectionHandler client = null;

            // For a local input the client stays null.
            if (c.InputType == FileType.FT_SERVER)
            {
                client = GetInputConnection(c);
                if (client == null)
                {
                    m_cmdCurrent.Status = ConvertStatus.InitError;
                    c.Status = ConvertStatus.InitError;
                    c.errormessage = App.returnStatusText(ConvertStatus.DownloadError);
                    return false;
                }
            }

            int iServerFileType = 1; //1= whole slide data, 0=scanning data (no image data)
            SlideData data = c.InputSlide;

            object objReturns = null;
            try
            {
                // objReturns carries a 2D info table, read below.
                m_slideInput = ((ClCHand.wrapper.ISeClientConnectionHandler)client).OpenSlide(data.id, iServerFileType, out objReturns) as SlideIOModuleInterface.wrapper.SeSlideInOut;
            }
            catch (Exception ex)
            {
                // The exception's HResult decides whether the pooled connection is evicted before
                // a fresh one is obtained.
                ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, client);

                // With a stored session id the existing session is reattached; without one, the
                // stale pool entry for this server, user and secure flag is removed and a new
                // login is made with the stored credentials.
                if (c.InputSlide.sessionid != null)
                {
                    client = ConnectionPoolSingleton.Instance.AttachSession(c.InputSlide.sessionid, c.InputSlide.servername, c.InputSlide.secureconnection);
                }
                else
                {
                    ConnectionPoolSingleton.Instance.RemoveConnection(c.InputSlide.servername, c.InputSlide.username, c.InputSlide.secureconnection);

                    string sessionid;
                    string connectionkey;
                    ConnectionPool.ConnectionResult connectionResult;
                    client = ConnectionPoolSingleton.Instance.ConnectServer(c.InputSlide.servername, c.InputSlide.username, c.InputSlide.password, c.InputSlide.secureconnection, out sessionid, out connectionkey, out connectionResult);
                }

                if (client == null)
                {
                    m_cmdCurrent.Status = ConvertStatus.InitError;
                    c.Status = ConvertStatus.InitError;
                    c.errormessage = App.returnStatusText(ConvertStatus.DownloadError);
                    return false;
                }

                // Only one retry is made; a second failure ends the job as InitError.
                try
                {
                    m_slideInput = ((ClCHand.wrapper.ISeClientConnectionHandler)client).OpenSlide(data.id, iServerFileType, out objReturns) as SlideIOModuleInterface.wrapper.SeSlideInOut;
                }
                catch
                {
                    m_cmdCurrent.Status = ConvertStatus.InitError;
                    c.Status = ConvertStatus.InitError;
                    c.errormessage = App.returnStatusText(ConvertStatus.DownloadError);
                    return false;
                }
            }

            // The as-cast gives null when OpenSlide returned no table, and then the check below is
            // skipped.
            var slideinfo = objReturns as object[,];

            // A zero at [1,2] marks InitError but the method still returns true, so DoConvert
            // skips the conversion through the status check. A non-numeric value makes Int32.Parse
            // throw, and that exception reaches DoConvert's catch handlers.
            if (slideinfo != null && Int32.Parse(slideinfo[1, 2].ToString()) == 0)
            {
                m_cmdCurrent.Status = ConvertStatus.InitError;
                c.Status = ConvertStatus.InitError;
                c.errormessage = App.returnStatusText(ConvertStatus.DownloadError);
            }

            //GET CaseCenter Metadata for use in export
            if (c.InputSlide.ccdata != null)
            {
                // Turns the numeric staining and organ values into display names through the same
                // client that opened the slide, so later metadata output carries text instead of
                // ids.
                c.InputSlide.ccdata.staining = ServerSlideHandling.GetEnumName(client, ServerSlideHandling.staining_id, c.InputSlide.ccdata.stainingvalue);
                c.InputSlide.ccdata.organ = ServerSlideHandling.GetEnumName(client, ServerSlideHandling.organ_id, c.InputSlide.ccdata.organvalue);

            }

            return true;
        }
        #endregion



        #region Backgound worker Convert/Download/Upload
        /// <summary>
        /// True for any reparse point, which includes symbolic links and junctions.
        /// </summary>
        private bool IsSymbolic(string path)
        {
            FileInfo pathInfo = new FileInfo(path);
            return pathInfo.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint);
        }
        /// <summary>
        /// Runs on the worker thread. RunWorkerCompleted reads m_cmdCurrent rather than e.Result,
        /// so the two must be the same command.
        /// </summary>
        private void bwConvert_DoWork(object sender, DoWorkEventArgs e)
        {
            Command c = e.Argument as Command;

            c = DoConvert(c, null, null);

            e.Result = c;
        }

        /// <summary>
        /// Runs on the UI thread. UserState "progress" marks a percentage update and any other
        /// string is a log message; OnConverterMessage always sends 0, so messages never touch the
        /// progress bar.
        /// </summary>
        private void bwConvert_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // After a connection error, later percentages are ignored so the error text set by
            // SetServerSlideState stays visible until CleanupConvert clears the flag.
            if (e.ProgressPercentage > 0 && (string)e.UserState == "progress" && !m_bIsConnectionError)
            {
                m_cmdCurrent.Progress = e.ProgressPercentage;
                m_cmdCurrent.ProgressText = e.ProgressPercentage + " %";
            }

            if ((string)e.UserState != "progress")
            {
                // Example: message "Reading level 3" becomes a log entry made of the current date
                // and time, a space, then "Reading level 3".
                DateTime timestamp = DateTime.Now;
                m_cmdCurrent.convertlog.Add(timestamp + " " + (string)e.UserState);
            }

        }


        /// <summary>
        /// Cleanup runs here on the UI thread, after the worker has returned from DoConvert.
        /// </summary>
        private void bwConvert_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            Command c = m_cmdCurrent;

            // CleanupConvert may start the next job through ConvertNext, so the delete buttons and
            // the finished-item removal below run after it.
            CleanupConvert(c);

            InitDeleteButton();
            InitBtnDeleteFinished();
            RemoveFinishedFromQueueByCallingType(c);
            


        }
        /// <summary>
        /// Makes sure a local output folder exists and renames c.OutputFile with a timestamp when
        /// its target already exists. Folder-shaped outputs (MRXS, DICOM, TIFF) are checked against
        /// subfolder names and the others against file names.
        /// </summary>
        private void CreateLocalOutputFolder(Command c)
        {
            if (!Directory.Exists(c.OutputFolder) && c.OutputType == FileType.FT_LOCAL)
            {
                Directory.CreateDirectory(c.OutputFolder);
            }
            
            string path = c.OutputFolder;
            // A bare drive such as "D:" means the current directory on that drive, so a backslash
            // is added to make it the drive root.
            if(path.Last() == ':')
            {
                path +=@"\";
            }
            DirectoryInfo info = new DirectoryInfo(path);
            // When the output folder is a link, the listing below is read from the resolved
            // target.
            if (IsSymbolic(info.FullName))
            {
                Console.WriteLine("sim");
                string linkpath = NativeMethods.GetFinalPathName(info.FullName);
                // Drops the first four characters of the resolved path before using it as a
                // directory.
                linkpath = linkpath.Substring(4, linkpath.Length - 4);
                info = new DirectoryInfo(linkpath);
                
            }
            else
            {
                Console.WriteLine("notsim");

            }
            if (c.OutputFormat == ConverterService.SlideFormat.MRXS || c.OutputFormat == ConverterService.SlideFormat.DICOM || c.OutputFormat == ConverterService.SlideFormat.TIFF)
            {
                //check folder
                List<DirectoryInfo> folders = info.GetDirectories().ToList();
                string slidename = "";
                // MRXS and DICOM inputs are folders whose name is used as it stands; for file
                // inputs the extension is removed. Example: "sample.svs" becomes "sample".
                if (c.InputFormat == ConverterService.SlideFormat.MRXS || c.InputFormat == ConverterService.SlideFormat.DICOM)
                {
                    slidename = c.InputSlide.name;
                }
                else
                {
                    slidename = Path.GetFileNameWithoutExtension(c.InputSlide.name);
                }
                // An annotation export adds " - name" to the folder name, matching how the output
                // name is built for such exports.
                if (c.InputSlide.annotationdata != null && c.InputSlide.annotationdata.annotationname!="")
                {
                    slidename = slidename + " - " + c.InputSlide.annotationdata.annotationname;
                }
                if (folders.Where(x => x.Name == slidename).ToList().Count > 0)
                {
                    string newoutputfile = c.OutputFile;
                    if (c.timestamped)
                    {
                        // A name stamped on an earlier pass loses its last 18 characters before a
                        // new stamp is added, so stamps replace each other instead of piling up.
                        newoutputfile = c.OutputFile.Substring(0, c.OutputFile.Length - 18);
                    }
                    AddTimeStamp(ref newoutputfile);

                    c.OutputFile = newoutputfile;
                    c.timestamped = true;
                    // Returns after renaming, so the file check in the else branch never runs for
                    // folder formats.
                    return;
                }
            }
            else
            {
                //check file
                List<FileInfo> files = info.GetFiles().ToList();
                // Only the file name is compared, not the full path, against the listing of the
                // resolved folder.
                if (files.Where(y => Path.GetFileName(y.Name) == Path.GetFileName(c.OutputFile)).ToList().Count > 0)
                {

                    // The stamp goes before the extension. Example: "C:\out\sample.svs" becomes
                    // "C:\out\sample" plus the stamp plus ".svs".
                    string directoryname = Path.GetDirectoryName(c.OutputFile);
                    string outputextension = Path.GetExtension(c.OutputFile);
                    string outputfilename = Path.GetFileNameWithoutExtension(c.OutputFile);

                    if (c.timestamped)
                    {
                        outputfilename = outputfilename.Substring(0, outputfilename.Length - 18);
                    }
                    AddTimeStamp(ref outputfilename);

                    string newoutputname = outputfilename + outputextension;
                    c.OutputFile = Path.Combine(directoryname, newoutputname);
                    c.timestamped = true;
                }
            }
        }
        /// <summary>
        /// Prepares and runs one conversion on the worker thread and returns the same Command with
        /// its final status and message. clientInput and clientOutput are passed on to the init
        /// steps. Every exception is caught here, so the worker never ends with an error.
        /// </summary>
        private Command DoConvert(Command c, ClCHand.wrapper.SeClientConnectionHandler clientInput, ClCHand.wrapper.SeClientConnectionHandler clientOutput)
        {
            // The worker thread does not carry the app's UI culture, and resource messages looked
            // up during the job should use the app's chosen language.
            Thread.CurrentThread.CurrentUICulture = App.AppCultureOverride;

            try
            {
              
                
                if (c.InputType == FileType.FT_SERVER)
                {
                    InitDownload(c, clientInput);
                   
                }

                if (c.OutputType == FileType.FT_SERVER)
                {

                    InitUpload(c, clientInput, clientOutput);
                   
                }

                // InitDownload and InitUpload report failure only through c.Status, which is why
                // this check replaces their return values.
                if (c.Status != ConvertStatus.InitError) //only if downlaod and upload initializing was successfull
                {
                    // For local-to-server uploads that carry a metadata name, the server slide is
                    // named by that name plus any annotation suffix, unless the barcode-parsing
                    // folder type is used.
                    if (c.InputType == FileType.FT_LOCAL && c.OutputType == FileType.FT_SERVER && c.OutputServerFolderType != ServerFolderType.SFT_CCBARCODEPARSE && c.InputSlide.ccdata != null && c.InputSlide.ccdata.name != string.Empty)
                    {
                        c.OutputFile = c.OutputFolder + "/" + c.InputSlide.ccdata.name;
                        if (c.InputSlide.annotationdata != null && c.InputSlide.annotationdata.annotationname != String.Empty)
                        {
                            c.OutputFile = c.OutputFile + " - " + c.InputSlide.annotationdata.annotationname;
                        }
                    }
                    if (c.OutputType == FileType.FT_LOCAL)
                    {
                        // Runs before SetSettings, so the converter receives the timestamped name
                        // if there was a clash.
                        CreateLocalOutputFolder(c);
                    }
                    SetSettings(m_SlideConverter,c);
                    // Conversion starts only if the status is InProgress at this point; any other
                    // status leaves it to CleanupConvert.
                    if (c.Status == ConvertStatus.InProgress)
                    {
                        if (c.InputType == FileType.FT_LOCAL && c.OutputType == FileType.FT_LOCAL)
                        {

                            if (!Directory.Exists(c.OutputFolder) && c.OutputType == FileType.FT_LOCAL)
                            {
                                Directory.CreateDirectory(c.OutputFolder);
                            }
                            // TIFF output is written into a folder named by c.OutputFile, so that
                            // folder is created in advance.
                            if (c.OutputFormat == ConverterService.SlideFormat.TIFF)
                                if (!Directory.Exists(c.OutputFile) && c.OutputType == FileType.FT_LOCAL)
                                {
                                    Directory.CreateDirectory(c.OutputFile);
                                }

                            // MRXS and DICOM inputs must exist as directories and other formats as
                            // files; otherwise the job becomes MissingInput without starting.
                            if (((c.InputFormat != ConverterService.SlideFormat.MRXS && c.InputFormat != ConverterService.SlideFormat.DICOM) && File.Exists(c.InputSlide.path) && c.InputType == FileType.FT_LOCAL)
                                || ((c.InputFormat == ConverterService.SlideFormat.MRXS || c.InputFormat == ConverterService.SlideFormat.DICOM) && Directory.Exists(c.InputSlide.path) && c.InputType == FileType.FT_LOCAL)) 
                            {
                                if (!m_SlideConverter.Start())
                                {
                                    // A message already set by OnConversionResult during Start is
                                    // kept; only a silent failure gets the generic unknown-error
                                    // text.
                                    if (c.errormessage == string.Empty || c.errormessage == null)
                                    {
                                        c.Status = ConvertStatus.Error;
                                        c.errormessage = Converter.Properties.Resources.E_CNV_ERROR_UNKNOWN;

                                    }
                                    m_eStatus = ConvertStatus.Error;
                                }

                            }
                            else
                            {
                                c.Status = ConvertStatus.MissingInput;
                                c.errormessage = App.returnStatusText(ConvertStatus.MissingInput);
                            }


                        }

                        if (c.InputType == FileType.FT_LOCAL && c.OutputType == FileType.FT_SERVER)
                        {
                            if (((c.InputFormat != ConverterService.SlideFormat.MRXS && c.InputFormat != ConverterService.SlideFormat.DICOM) && File.Exists(c.InputSlide.path) && c.InputType == FileType.FT_LOCAL) 
                                || ((c.InputFormat == ConverterService.SlideFormat.MRXS || c.InputFormat == ConverterService.SlideFormat.DICOM) && Directory.Exists(c.InputSlide.path) && c.InputType == FileType.FT_LOCAL))
                            {
                                if (!m_SlideConverter.Start())
                                {
                                    if (c.errormessage == string.Empty || c.errormessage == null)
                                    {
                                        c.Status = ConvertStatus.Error;
                                        c.errormessage = Converter.Properties.Resources.E_CNV_ERROR_UNKNOWN;

                                    }
                                    m_eStatus = ConvertStatus.Error;
                                }

                            }
                            else
                            {
                                c.Status = ConvertStatus.MissingInput;
                                c.errormessage = App.returnStatusText(ConvertStatus.MissingInput);
                            }

                        }
                        // Server inputs are not checked for existence here, since InitDownload has
                        // already opened the slide.
                        if (c.InputType == FileType.FT_SERVER && c.OutputType == FileType.FT_LOCAL)
                        {
                            if (!Directory.Exists(c.OutputFolder) && c.OutputType == FileType.FT_LOCAL)
                            {
                                Directory.CreateDirectory(c.OutputFolder);
                            }
                            if (c.OutputFormat == ConverterService.SlideFormat.TIFF)
                                if (!Directory.Exists(c.OutputFile) && c.OutputType == FileType.FT_LOCAL)
                                {
                                    Directory.CreateDirectory(c.OutputFile);
                                }

                            if (!m_SlideConverter.Start())
                            {
                                if (c.errormessage == string.Empty || c.errormessage == null)
                                {
                                    c.Status = ConvertStatus.Error;
                                    c.errormessage = Converter.Properties.Resources.E_CNV_ERROR_UNKNOWN;
                                }
                                m_eStatus = ConvertStatus.Error;
                            }

                            

                        }
                        if (c.InputType == FileType.FT_SERVER && c.OutputType == FileType.FT_SERVER)
                        {
                            if (!m_SlideConverter.Start())
                            {
                                if (c.errormessage == string.Empty || c.errormessage == null)
                                {
                                    c.Status = ConvertStatus.Error;
                                    c.errormessage = Converter.Properties.Resources.E_CNV_ERROR_UNKNOWN;

                                }
                                m_eStatus = ConvertStatus.Error;
                            }
                            
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // COM failures always force Error, keeping any message a callback already wrote.
                c.Status = ConvertStatus.Error;
                m_eStatus = ConvertStatus.Error;
                if (c.errormessage == "" || c.errormessage == null)
                {
                    c.errormessage = Converter.Properties.Resources.E_CNV_ERROR_UNKNOWN;
                }
                
            }
            catch (Exception)
            {
                // Other exceptions change the status only when no message exists yet, so a status
                // set together with a message stays as it was.
                if (c.errormessage == "" || c.errormessage == null)
                {
                    c.Status = ConvertStatus.Error;
                    c.errormessage = Converter.Properties.Resources.E_CNV_ERROR_UNKNOWN;
                    m_eStatus = ConvertStatus.Error;
                }
                
            }

            

            return c;

        }
        #endregion

        #region core functions
        /// <summary>
        /// Sends one state update for a server slide as a 2x6 table, with keys in row 0 and values
        /// in row 1. Any failure, including a missing output connection, stops the converter and
        /// marks m_cmdCurrent as Error with a connection message.
        /// </summary>
        private void SetServerSlideState(string strSlideID, ServerScanningState eScanningState, double dProgressPercent, string strProgressDescription, long lErrorCode, string strErrorDescription)
        {
            object[,] newSlideState = new object[2, 6];

            newSlideState[0, 0] = 5; //SSK_STATE
            newSlideState[1, 0] = eScanningState; //SSK_STATE

            newSlideState[0, 1] = 8; //SSK_ERROR_CODE
            newSlideState[1, 1] = lErrorCode; //SSK_ERROR_CODE


            newSlideState[0, 2] = 9; //SSK_ERROR_DESCRIPTION
            newSlideState[1, 2] = strErrorDescription; //SSK_ERROR_DESCRIPTION

            newSlideState[0, 3] = 6; //SSK_PROGRESS
            newSlideState[1, 3] = dProgressPercent; //SSK_PROGRESS

            newSlideState[0, 4] = 7; //SSK_IMPORT_STEP
            newSlideState[1, 4] = strProgressDescription; //SSK_IMPORT_STEP

            newSlideState[0, 5] = 13; //SSK_CLIENT_TYPE
            newSlideState[1, 5] = 77; //Converter

            try
            {

                // The connection is looked up again on each call.
                ClCHand.wrapper.SeClientConnectionHandler client = GetOutputConnection(m_cmdCurrent);

                if (client == null)
                {
                    throw new Exception("Output connection failed.");
                }

                ((ClCHand.wrapper.ISeClientConnectionHandler)client).SetSlideState(strSlideID, newSlideState);
            }
            catch
            {
                // This flag makes bwConvert_ProgressChanged ignore later percentages until
                // CleanupConvert clears it.
                m_bIsConnectionError = true;
                Console.WriteLine("state update error");
                m_cmdCurrent.Progress = 0;
                if (m_SlideConverter != null)
                {
                    m_SlideConverter.Stop();
                }
                m_cmdCurrent.ProgressText = App.returnStatusText(ConvertStatus.ConnectionError);
                // Only an empty message is replaced, so an earlier, more specific message is kept.
                if (m_cmdCurrent.errormessage == "")
                {
                    m_cmdCurrent.errormessage = App.returnStatusText(ConvertStatus.ConnectionError);
                }
                m_cmdCurrent.Status = ConvertStatus.Error;

            }

        }






        /// <summary>
        /// Called by the converter with progress in percent. Server slide state is updated at most
        /// once every 4 seconds, or when the value is exactly 1, while the UI gets every value.
        /// Example: last update at 10:00:00; a call at 10:00:03 sends nothing to the server, and
        /// one at 10:00:05 sends it and resets the timer.
        /// </summary>
        private void OnProgressChanged(double dProgress)
        {
            DateTime now = DateTime.Now;
            double interval = (now - m_timeLastCheck).TotalSeconds;
            if (m_cmdCurrent.OutputType == FileType.FT_SERVER)
            {
                if (interval >= 4 || dProgress == 1)
                {
                    // The server expects a fraction. Example: 37.5 percent is sent as 0.375.
                    SetServerSlideState(m_strOutputSlideID, ServerScanningState.Scanning, dProgress / 100.0, "Converting", 0, "");
                    m_timeLastCheck = now;
                }
            }

            // The cast truncates, so 99.9 is reported as 99. CleanupConvert treats a job as
            // finished only when Progress reached exactly 100.
            m_bwConvert.ReportProgress((int)dProgress, "progress");
        }

        private void OnConverterMessage(double dTimeIsSec, string strMessage)
        {
            // Percentage 0 plus a text that is not "progress" makes the handler log the text
            // without touching the progress bar.
            m_bwConvert.ReportProgress(0, strMessage);
        }
        private void OnConversionSuccessful()
        {

        }
        private void OnConversionStopped()
        {

        }



        /// <summary>
        /// Only error-severity results matter. The result id is turned into its enum member name
        /// and used as a resource key, so each known id maps to its own localized message.
        /// </summary>
        private void OnConversionResult(SlideConverter2Interface.wrapper.PROC_RESULT_SEVERITY eSeverity, long lResultID)
        {
            if (eSeverity != SlideConverter2Interface.wrapper.PROC_RESULT_SEVERITY.PROC_RESULT_SEV_ERROR)
                return;

            m_cmdCurrent.Status = ConvertStatus.Error;

            // An id with no enum member turns into its number as text, finds no resource, and
            // falls back to the unknown-error text below.
            string message = Converter.Properties.Resources.ResourceManager.GetString(
                ((ConversionResultID)lResultID).ToString(), App.AppCultureOverride);

            if (message != null)
            {
                m_cmdCurrent.errormessage = message;
            }
            else
            {
                m_cmdCurrent.errormessage = Converter.Properties.Resources.E_CNV_ERROR_UNKNOWN;
            }

        }

        /// <summary>
        /// Only a running converter is stopped, but the status always becomes Stopping, so
        /// CleanupConvert later deletes the partial output through the stop branch.
        /// </summary>
        private void StopConversion()
        {

            if (m_SlideConverter != null && m_cmdCurrent.Status == ConvertStatus.InProgress)
            {
                m_SlideConverter.Stop();

            }
            m_cmdCurrent.Status = ConvertStatus.Stopping;

        }

        /// <summary>
        /// Same as StopConversion, but also shows the stopping text at once and sets m_bStopAll.
        /// </summary>
        private void StopAllConversions()
        {
            // Stop current converter
            if (m_SlideConverter != null && m_cmdCurrent.Status == ConvertStatus.InProgress)
            {
                m_SlideConverter.Stop();

            }
            m_cmdCurrent.Status = ConvertStatus.Stopping;
            m_cmdCurrent.ProgressText = App.returnStatusText(ConvertStatus.Stopping);
            m_bStopAll = true;
        }

        /// <summary>
        /// Only commands still waiting in the queue become Stopped; running, finished or failed
        /// commands keep their status.
        /// </summary>
        private void SetCommandStopped(Command c)
        {
            if (c.Status == ConvertStatus.Queued)
            {
                c.Status = ConvertStatus.Stopped;
            }
        }
#endregion core functions

       

        #region Cleanup and next convert 
        /// <summary>
        /// FinalReleaseComObject releases a native slide at once instead of waiting for garbage
        /// collection, so the files or server session can be reused by the next job. A slide that
        /// is no COM object has nothing to release.
        /// </summary>
        private static void ReleaseSlide(object slide)
        {
            if (System.Runtime.InteropServices.Marshal.IsComObject(slide))
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(slide);
            }
        }

        /// <summary>
        /// Runs on the UI thread after the worker ends. It releases the COM slides, settles the
        /// final status and its effects on output, server state and input, then logs, saves the
        /// queue and starts the next command. Later steps can still downgrade the status to Error
        /// or Warning.
        /// </summary>
        private void CleanupConvert(Command c)
        {
            
            Thread.CurrentThread.CurrentUICulture = App.AppCultureOverride;

            // Both connections are fetched before any slide is closed, for the later server-side
            // deletes.
            ClCHand.wrapper.SeClientConnectionHandler client = GetInputConnection(c);
            ClCHand.wrapper.SeClientConnectionHandler outClient = GetOutputConnection(c);


            // Dropping the converter reference means StopConversion and SetServerSlideState no
            // longer reach the finished converter.
            m_SlideConverter = null;
            c.progressCommand = null;

            // MRXS slides are closed here, before the status branches; the fields are nulled, so
            // the later close blocks skip them.
            if (c.InputFormat == ConverterService.SlideFormat.MRXS && m_slideInput != null)
            {
                try
                {
                    m_slideInput.CloseSlide();
                    ReleaseSlide(m_slideInput);
                    m_slideInput = null;
                }
                catch
                {
                    c.Status = ConvertStatus.Error;
                    c.errormessage = App.returnStatusText(ConvertStatus.ConnectionError);
                    c.finishedsuccess = false;
                }
            }

            if (c.OutputFormat == ConverterService.SlideFormat.MRXS && m_slideOutput != null)
            {
                try
                {
                    m_slideOutput.CloseSlide();
                    ReleaseSlide(m_slideOutput);
                    m_slideOutput = null;
                }
                catch
                {
                    c.Status = ConvertStatus.Error;
                    c.errormessage = App.returnStatusText(ConvertStatus.ConnectionError);
                    c.finishedsuccess = false;
                }
            }

            // Exactly one branch applies. InProgress below 100 percent, Finished and Warning fall
            // through with no output cleanup.
            if (c.Status == ConvertStatus.Error)
            {
                if (c.OutputType == FileType.FT_LOCAL)
                {
                    c.Status = ConvertStatus.Error;
                    DeleteOutput(c);


                }
                else
                {
                    // On a server the partial slide is first marked Failed, then deleted, so it is
                    // not left looking usable.
                    SetServerSlideState(m_strOutputSlideID, ServerScanningState.Failed, 0, "Converting", unchecked((int)0x80004005), App.returnStatusText(c.Status));


                    try
                    {
                        if (outClient != null)
                        {
                            ((ClCHand.wrapper.ISeClientConnectionHandler)outClient).DeleteSlide(m_strOutputSlideID);
                        }
                        
                    }
                    catch(Exception ex)
                    {
                        // A failed delete only evicts a dead connection from the pool; the job
                        // keeps its Error status.
                        ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, outClient);
                    }
                        

                    if (m_slideOutput != null)
                    {
                        try
                        {
                            m_slideOutput.CloseSlide();
                            ReleaseSlide(m_slideOutput);
                            m_slideOutput = null;
                        }
                        catch
                        {
                            c.Status = ConvertStatus.Error;
                            c.errormessage = App.returnStatusText(ConvertStatus.ConnectionError);
                            c.finishedsuccess = false;
                        }
                    }

                }
                c.UpdateQueueNodeConversionStatus();

            }
            else if (c.Status == ConvertStatus.InitError) //init failed
            {
                // InitError is shown to the user as a plain Error. The server slide is marked
                // Failed and deleted even for local outputs, using whatever m_strOutputSlideID
                // holds.
                c.Status = ConvertStatus.Error;
                SetServerSlideState(m_strOutputSlideID, ServerScanningState.Failed, 0, "Converting", unchecked((int)0x80004005), App.returnStatusText(c.Status));

                try
                {
                    if (outClient != null)
                    {
                        ((ClCHand.wrapper.ISeClientConnectionHandler)outClient).DeleteSlide(m_strOutputSlideID);
                    }
                        
                }
                catch (Exception ex)
                {
                    ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, outClient);
                }

                if (m_slideOutput != null)
                {
                    try
                    {
                        m_slideOutput.CloseSlide();
                        ReleaseSlide(m_slideOutput);
                        m_slideOutput = null;
                    }
                    catch
                    {
                        c.Status = ConvertStatus.Error;
                        c.errormessage = App.returnStatusText(ConvertStatus.ConnectionError);
                        c.finishedsuccess = false;
                    }
                }

                c.UpdateQueueNodeConversionStatus();
                
            }
            else if (c.Status == ConvertStatus.Stopping || c.Status == ConvertStatus.Stopped)
            {
                
                // A stopped local job deletes its partial files; a stopped server job marks its
                // slide Failed and deletes it.
                if (c.OutputType == FileType.FT_LOCAL)
                {
                    c.Status = ConvertStatus.Stopped;
                    DeleteOutput(c);
                    


                }
                else
                {
                    c.Status = ConvertStatus.Stopped;
                    SetServerSlideState(m_strOutputSlideID, ServerScanningState.Failed, 0, "Converting", unchecked((int)0x80004005), App.returnStatusText(c.Status));



                    try
                    {
                        if (outClient != null)
                        {
                            ((ClCHand.wrapper.ISeClientConnectionHandler)outClient).DeleteSlide(m_strOutputSlideID);
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, outClient);
                    }

                    if (m_slideOutput != null)
                    {
                        try
                        {
                            m_slideOutput.CloseSlide();
                            ReleaseSlide(m_slideOutput);
                            m_slideOutput = null;
                        }
                        catch
                        {
                            c.Status = ConvertStatus.Error;
                            c.errormessage = App.returnStatusText(ConvertStatus.ConnectionError);
                            c.finishedsuccess = false;
                        }
                    }

                    
                    
                }
                c.UpdateQueueNodeConversionStatus();

            }
            else if (c.Status == ConvertStatus.MissingInput)
            {
                c.Status = ConvertStatus.MissingInput;
                // A job with missing input has written nothing locally, so only a server slide
                // created by InitUpload needs removing.
                if (c.OutputType == FileType.FT_SERVER)
                {
                    SetServerSlideState(m_strOutputSlideID, ServerScanningState.Failed, 0, "Converting", unchecked((int)0x80004005), App.returnStatusText(c.Status));

                    try
                    {
                        if (outClient != null)
                        {
                            ((ClCHand.wrapper.ISeClientConnectionHandler)outClient).DeleteSlide(m_strOutputSlideID);
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, outClient);
                    }

                    if (m_slideOutput != null)
                    {
                        try
                        {
                            m_slideOutput.CloseSlide();
                            ReleaseSlide(m_slideOutput);
                            m_slideOutput = null;
                        }
                        catch
                        {
                            c.Status = ConvertStatus.Error;
                            c.errormessage = App.returnStatusText(ConvertStatus.ConnectionError);
                            c.finishedsuccess = false;
                        }
                    }
                    
                }
                c.UpdateQueueNodeConversionStatus();

            }
            else if (c.Status == ConvertStatus.InProgress && c.Progress == 100)
            {
                // Success means still InProgress with progress at exactly 100; a job stopped at
                // 100 percent has already left InProgress.
                c.Status = ConvertStatus.Finished;
                c.finishedsuccess = true;

                if (c.OutputType == FileType.FT_SERVER)
                {
                    // A final state of Scanned with progress 1 tells the server the slide is
                    // complete.
                    SetServerSlideState(m_strOutputSlideID, ServerScanningState.Scanned, 1, "Converting", 0, "");

                    if (m_slideOutput != null)
                    {
                        try
                        {
                            m_slideOutput.CloseSlide();
                            ReleaseSlide(m_slideOutput);
                            m_slideOutput = null;
                        }
                        catch
                        {
                            c.Status = ConvertStatus.Error;
                            c.errormessage = App.returnStatusText(ConvertStatus.ConnectionError);
                            c.finishedsuccess = false;
                        }
                    }

                    
                }
                // Metadata files are written only for local exports of server MRXS slides that
                // came from neither MIVATIX nor the Scanner.
                if(c.OutputType == FileType.FT_LOCAL && c.InputFormat == ConverterService.SlideFormat.MRXS && c.InputType == FileType.FT_SERVER && c.InputSlide.caller != CallerApp.MIVATIX && c.InputSlide.caller != CallerApp.Scanner)
                {
                    //write metadata for CaseCenter slides
                    CaseCenterMetadata ccmetadata = new CaseCenterMetadata();
                    ccmetadata.writeSlideData(c);
                }

              
                // The queue entry is removed only on success, so failed or stopped jobs stay in
                // the saved queue. A folder job's child command has no queue entry of its own.
                if (c.QueueNode != null)
                {
                    c.DeleteQueueNode();
                }
              
            }

            // The server input slide is closed here, after the branches, so a failed close can
            // still turn a finished job into Error.
            if (c.InputType == FileType.FT_SERVER)
            {

                if (m_slideInput != null)
                {
                    try
                    {
                        m_slideInput.CloseSlide();
                        ReleaseSlide(m_slideInput);
                        m_slideInput = null;
                    }
                    catch
                    {
                        c.Status = ConvertStatus.Error;
                        c.errormessage = App.returnStatusText(ConvertStatus.ConnectionError);
                        c.finishedsuccess = false;
                    }
                }

                // The source slide is deleted only after a full success and only if
                // CheckIfCanDelete agrees. The same rule applies to local inputs below.
                if (c.swDeleteInput && c.Status == ConvertStatus.Finished) //only when server download or local upload
                {
                    try
                    {
                        if (CheckIfCanDelete(c) && client != null)
                        {
                            ((ClCHand.wrapper.ISeClientConnectionHandler)client).DeleteSlide(c.InputSlide.id);
                        }
                    }
                    catch (Exception ex)
                    {
                        ConnectionPoolSingleton.Instance.RemoveConnectionIfSlotExpiredOrDoesNotExist((uint)ex.HResult, client);
                    }
                }
            }

            else if (c.InputType == FileType.FT_LOCAL)
            {
                // Any failure while deleting a local input is ignored and the job stays Finished.
                try
                {
                    if (c.swDeleteInput && c.Status == ConvertStatus.Finished && CheckIfCanDelete(c)) //only when server download or local upload
                    {
                        DeleteInput(c);
                    }
                }
                catch
                {

                }

            }


            // Progress goes back to 0 so the finished row no longer shows a bar.
            c.ProgressText = App.returnStatusText(c.Status);
            c.Progress = 0;

            c.conversionEnd = DateTime.Now;

            
            // The external program runs only for successful jobs. A launch failure turns the
            // status into Warning, so the text is set again afterwards.
            if (c.Status == ConvertStatus.Finished || c.Status == ConvertStatus.Warning)
            {
                CallExternalApplication(c);
                c.ProgressText = App.returnStatusText(c.Status);

            }

            if (Settings.Default.Logging)
            {
                ConversionLog.Instance.AddConversionLog(c);
                ConversionLog.Instance.Save();
            }

            // Cleared so the next job's progress updates are shown again.
            m_bIsConnectionError = false;

            // A warning raised during the job replaces the final status, even Finished, and its
            // text is added to the command.
            if (c.isWarning)
            {
                c.Status = ConvertStatus.Warning;
                AddWarningText(c, c.warningMessage);
                c.ProgressText = App.returnStatusText(c.Status);
            }

           

            // Child commands of a folder job do not start the next queue entry themselves.
            if (!c.isFolderAdd)
            {
                ConvertNext(m_Commands.IndexOf(c));
            }
            // Saved last, after queue node updates and removal, so the stored queue matches the
            // final state.
            QueueDocument.Instance.Save();
        }

        /// <summary>
        /// Drops finished commands from the list depending on how they were started and on the two
        /// removal settings. The argument is not used; every finished item is checked.
        /// </summary>
        private void RemoveFinishedFromQueueByCallingType(Command c)
        {
            List<Command> removeList = new List<Command>();

            foreach (Command item in listFilesSelected.Items)
            {
                if (item.Status == ConvertStatus.Finished && item.InputSlide != null)
                {
                    // && binds tighter than ||: manual and viewer items need
                    // RemoveManualFinishedItem, external and scanner items need
                    // RemoveExternalFinishedItem.
                    if ((item.InputSlide.caller == CallerApp.Manual || item.InputSlide.caller == CallerApp.CaseViewer) && Settings.Default.RemoveManualFinishedItem || ((item.InputSlide.caller == CallerApp.ExternalCommand || item.InputSlide.caller == CallerApp.Scanner) && Settings.Default.RemoveExternalFinishedItem))
                    {
                        // Slide and folder references are cleared before removal so the removed
                        // command no longer holds them.
                        item.InputSlide = null;
                        item.OutputSlide = null;
                        item.OutputServerFolder = null;
                        removeList.Add(item);
                    }

                }
            }

            // Removal happens after the loop because changing m_Commands while enumerating
            // listFilesSelected.Items would break the enumeration.
            foreach (var item in removeList)
            {
                m_Commands.Remove(item);
            }
            // With an empty list, the select-all, start and delete-all controls are disabled.
            if (listFilesSelected.Items.Count == 0)
            {
                checkboxAllSelected.IsChecked = false;
                checkboxAllSelected.IsEnabled = false;
                btnStartStopConversion.IsEnabled = false;
                btnDeleteAll.IsEnabled = false;
            }
            InitDeleteButton();
            InitBtnDeleteFinished();
        }

        /// <summary>
        /// Launches the command line from the settings after a local export, with the output path
        /// and format filled in. Any failure becomes a warning on the command instead of an error.
        /// </summary>
        private void CallExternalApplication(Command c)
        {
            //open applcation with output file
            if (c.OutputType == FileType.FT_LOCAL && Settings.Default.ApplicationCallAfterConverting && Settings.Default.ApplicationCallAfterConvertingSettings != "")
            {
                try
                {
                    string cmdline = Settings.Default.ApplicationCallAfterConvertingSettings;
                    // The path is wrapped in double quotes so paths containing spaces survive the
                    // argument split below.
                    cmdline = cmdline.Replace("<SLIDEPATH>", "\"" + c.OutputFile + "\"");
                    string strFormat = "";
                    // Formats not listed here leave <FORMAT> replaced by an empty string.
                    switch (c.OutputFormat)
                    {
                        case ConverterService.SlideFormat.MRXS:
                            strFormat = "mrxs";
                            break;
                        case ConverterService.SlideFormat.DICOM:
                            strFormat = "dicom";
                            break;
                        case ConverterService.SlideFormat.SVS:
                            strFormat = "svs";
                            break;
                        case ConverterService.SlideFormat.TIFF:
                            strFormat = "tiledtiff";
                            break;
                        case ConverterService.SlideFormat.ROCHE:
                            strFormat = "rochetiff";
                            break;
                    }
                    cmdline = cmdline.Replace("<FORMAT>", strFormat);
                    // Splits on runs of spaces that are outside double quotes and takes the first
                    // part as the program, so a quoted path containing spaces stays whole. The
                    // arguments are everything after it, or none; the +1 skips one separating space.
                    string strCmdPath = System.Text.RegularExpressions.Regex.Split(cmdline, " +(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)")[0];
                    string strCmdPars = cmdline.Length > strCmdPath.Length ? cmdline.Substring(strCmdPath.Length + 1) : "";
                    // Example: setting "\"C:\Tools\view.exe\" <SLIDEPATH> -f <FORMAT>" with output
                    // C:\out\a.svs gives program "\"C:\Tools\view.exe\"" (quotes kept) and
                    // arguments "\"C:\out\a.svs\" -f svs".
                    System.Diagnostics.Process.Start(strCmdPath, strCmdPars);
                }
                catch
                {
                    c.Status = ConvertStatus.Warning;
                    AddWarningText(c, Converter.Properties.Resources.labelWarningExternalCallFailed);
                }
            }
        }
        #endregion
    }
}
