using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.Globalization;
using ConverterService;
using System.Threading;
using Converter.Properties;

namespace Converter
{
    public partial class Switches : System.Windows.Window
    {
        /// <summary>
        /// Set to true only by btnSaveEditSwitches_Click, just before it closes the window. After
        /// the dialog closes, a caller can read it to tell whether the edited command was written
        /// back; the cancel, close and add paths leave it false.
        /// </summary>
        public bool m_bChanged = false;
        /// <summary>
        /// Copied from the owner MainWindow in the constructor. While true, initFinished disables
        /// the option containers. HandleTransferOnlyChecked and HandleArchiveAnnotationsChecked
        /// then return without changing anything unless the dialog runs in external-call mode.
        /// </summary>
        public bool m_bIsConverting = false;
        /// <summary>
        /// Showing a group also expands it, so any group that setSwitchesVisibility turns on opens
        /// with its contents in view. The TextBox and CheckBox overloads below only enable and
        /// show, because those controls have no expanded state.
        /// </summary>
        public void setVisible(Expander obj)
        {
            obj.IsEnabled = true;
            obj.IsExpanded = true;
            obj.Visibility = Visibility.Visible;
        }
        public void setVisible(TextBox obj)
        {
            obj.IsEnabled = true;
            obj.Visibility = Visibility.Visible;
        }
        public void setVisible(CheckBox obj)
        {
            obj.IsEnabled = true;
            obj.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Uses Collapsed rather than Hidden so the group takes no layout space, and disables it so
        /// its controls can't take focus. The group is also folded, so a later setVisible call
        /// always starts from the same state and re-expands it.
        /// </summary>
        public void setHidden(Expander obj)
        {
            obj.IsEnabled = false;
            obj.IsExpanded = false;
            obj.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Counterpart of the TextBox setVisible: disabled and collapsed together, so a hidden box
        /// neither takes input nor keeps space in the layout.
        /// </summary>
        public void setHidden(TextBox obj)
        {
            obj.IsEnabled = false;
            obj.Visibility = Visibility.Collapsed;
        }
        public void setHidden(CheckBox obj)
        {
            obj.IsEnabled = false;
            obj.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Uses a two-level switch. The outer case on the input format sets a baseline of shown and
        /// hidden groups. Only MRXS input has an inner switch on the output format, and that switch
        /// overrides the baseline. Later statements win, so where a control is touched twice in one
        /// case, the order of the calls decides the result. isedit is true only when called from
        /// isEdit; it decides whether anonymization and the Other group are offered. After the
        /// switch, a shared tail applies the external-call rules and refreshes both
        /// compression-rate boxes.
        /// </summary>
        public void setSwitchesVisibility(SlideFormat inputformat, SlideFormat outputformat, bool isedit)
        {
            // The as cast gives null when Owner isn't a MainWindow; only the last statement of
            // this method uses converter, and it tests for null first.
            MainWindow converter = Owner as MainWindow;
            switch (inputformat)
            {
                // MRXS input is the only input whose output format changes the layout. These calls
                // set the MRXS baseline, for example showing the TIFF compression groups, and the
                // inner switch on outputformat then hides or shows groups for the chosen target.
                case SlideFormat.MRXS: // MRXS
                    setHidden(groupboxHamamatsuColor);
                    setHidden(groupboxDicomParameters);
                    setHidden(groupboxZoomlevel);
                    setHidden(groupboxTiffSettings);
                    setHidden(groupboxTiffSettings);
                    setVisible(groupboxOther);
                    setVisible(groupboxTiffCompression);
                    setVisible(groupboxTiledTiffCompression);
                    setVisible(groupboxFLColor);
                    setVisible(groupboxAnnotation);
                    setVisible(switchArchiveAnnotations);
                    setVisible(switchExportAnnotationMetadata);
                    setHidden(groupboxResolution);
                    setHidden(switchRotate);
                    setHidden(switchTransferOnly);
                    setHidden(groupboxFLFileGeneration);
                    setHidden(groupboxTiffIndex);
                    setVisible(groupboxMrxsCompression);
                    setHidden(switchAnonymizeSlide);
                    setHidden(groupboxTileSize);
                    // Output values with no case of their own fall to default below. That includes
                    // SlideFormat.ROCHE and NOT_IMPLEMENTED, which getOutputFormat returns for an
                    // unknown combo value.
                    switch (outputformat)
                    {
                        case SlideFormat.MRXS: // MRXS
                            setHidden(groupboxTiffCompression);
                            setHidden(groupboxTiledTiffCompression);
                            setHidden(groupboxFLColor);
                            setHidden(groupboxTiffSettings);
                            // Within MRXS input, this is the only output that keeps a server
                            // choice the user already made; the DICOM, SVS, TIFF and default cases
                            // below set local output unconditionally.
                            if (chbxServerOutput.IsChecked == false)
                            {
                                chbxLocalOutput.IsChecked = true;
                            }
                            setVisible(switchCopyOrganStaining);
                            setHidden(groupboxZoomlevel);
                            // The server-folder container stays visible only where server output
                            // is still possible; every other output case of MRXS input collapses
                            // it.
                            this.containerOutputServerFolder.Visibility = Visibility.Visible;
                            setVisible(groupboxAnnotation);
                            setHidden(groupboxZoomlevel);
                            setHidden(groupboxFLFileGeneration);
                            setVisible(groupboxMrxsCompression);
                            // In edit mode the Other group and the anonymize switch are both
                            // offered. Otherwise only the anonymize switch is hidden, and the
                            // Other group keeps the visible state set at the top of this case.
                            if (isedit)
                            {
                                setVisible(groupboxOther);
                                setVisible(switchAnonymizeSlide);
                            }
                            else
                            {
                                setHidden(switchAnonymizeSlide);
                            }
                            // Visibility is set directly instead of through setVisible, so that
                            // IsEnabled can be decided just below. While JPEG compression in MRXS
                            // output is ticked, transfer-only is cleared and locked, the same rule
                            // that switchJpegCompressionInMrxs_Checked applies when the box is
                            // ticked later.
                            switchTransferOnly.Visibility = Visibility.Visible;
                            if (switchJpegCompressionInMrxs.IsChecked == true)
                            {
                                switchTransferOnly.IsChecked = false;
                                switchTransferOnly.IsEnabled = false;
                            }
                            else
                            {
                                switchTransferOnly.IsEnabled = true;
                            }
                            break;
                        // DICOM output shows the DICOM parameter and tile-size groups, writes only
                        // to a local folder, and offers annotation export as metadata but not
                        // archiving.
                        case SlideFormat.DICOM:
                            setVisible(groupboxDicomParameters);
                            setHidden(groupboxTiffCompression);
                            setHidden(groupboxTiledTiffCompression);
                            setHidden(groupboxFLColor);
                            setHidden(groupboxTiffSettings);
                            setVisible(groupboxAnnotation);
                            setHidden(switchArchiveAnnotations);
                            setVisible(switchExportAnnotationMetadata);
                            chbxLocalOutput.IsChecked = true;
                            setHidden(switchTransferOnly);
                            setHidden(groupboxZoomlevel);
                            this.containerOutputServerFolder.Visibility = Visibility.Collapsed;
                            setHidden(groupboxZoomlevel);
                            setHidden(switchCopyOrganStaining);
                            setHidden(groupboxFLFileGeneration);
                            setHidden(groupboxMrxsCompression);
                            setVisible(groupboxTileSize);
                            // Outside edit mode the whole Other group is hidden for this pair, so
                            // neither anonymization nor the other options in it are offered; in
                            // edit mode both are shown.
                            if (isedit)
                            {
                                setVisible(groupboxOther);
                                setVisible(switchAnonymizeSlide);
                            }
                            else
                            {
                                setHidden(groupboxOther);
                            }
                            break;
                        // SVS output from MRXS input: local folder only, with the generic
                        // annotation options and no format-specific compression groups except
                        // those left from the MRXS baseline.
                        case SlideFormat.SVS:
                            this.containerOutputServerFolder.Visibility = Visibility.Collapsed;
                            setHidden(switchTransferOnly);
                            setHidden(groupboxZoomlevel);
                            chbxLocalOutput.IsChecked = true;
                            setVisible(groupboxAnnotation);
                            setHidden(switchArchiveAnnotations);
                            setVisible(switchExportAnnotationMetadata);
                            setHidden(groupboxTiledTiffCompression);
                            setHidden(groupboxFLColor);
                            setHidden(groupboxZoomlevel);
                            setHidden(switchCopyOrganStaining);
                            setHidden(groupboxFLFileGeneration);
                            setHidden(groupboxMrxsCompression);
                            // Same edit-mode rule as the DICOM case: anonymization only when
                            // editing, and otherwise the Other group is hidden.
                            if (isedit)
                            {
                                setVisible(groupboxOther);
                                setVisible(switchAnonymizeSlide);
                            }
                            else
                            {
                                setHidden(groupboxOther);
                            }
                            break;
                        // Tiled TIFF output shows the TIFF settings, index, tiled compression,
                        // zoom level and file generation groups. The fluorescence color group
                        // depends on the file-generation choice below.
                        case SlideFormat.TIFF:
                            setVisible(groupboxTiffSettings);
                            this.containerOutputServerFolder.Visibility = Visibility.Collapsed;
                            chbxLocalOutput.IsChecked = true;
                            setVisible(groupboxAnnotation);
                            setHidden(switchArchiveAnnotations);
                            setVisible(switchExportAnnotationMetadata);
                            setHidden(groupboxOther);
                            setVisible(groupboxTiffIndex);
                            setHidden(groupboxTiffCompression);
                            setVisible(groupboxTiledTiffCompression);
                            setHidden(switchTransferOnly);
                            setVisible(groupboxZoomlevel);
                            setHidden(switchCopyOrganStaining);
                            setVisible(groupboxFLFileGeneration);
                            setHidden(groupboxMrxsCompression);
                            // Follows the same rule as
                            // switchTiledTiffFileGeneration_SelectionChanged: channel-wise
                            // generation enables and expands the color group, while
                            // pseudo-colorized keeps it visible but disabled and folded. Another
                            // value leaves those two properties as they were. With nothing
                            // selected yet, setVisible leaves the group fully usable.
                            if (switchTiledTiffFileGeneration.SelectedValue != null)
                            {
                                groupboxFLColor.Visibility = Visibility.Visible;
                                switch (switchTiledTiffFileGeneration.SelectedValue.ToString())
                                {
                                    case "tiledtiffFileGenerationChannelWise":
                                        groupboxFLColor.IsExpanded = true;
                                        groupboxFLColor.IsEnabled = true;
                                        break;
                                    case "tiledtiffFileGenerationPseudoColorized":
                                        groupboxFLColor.IsExpanded = false;
                                        groupboxFLColor.IsEnabled = false;
                                        break;
                                }
                            }
                            else
                            {
                                setVisible(groupboxFLColor);
                            }
                            
                            break;
                        // Reached for ROCHE and any unlisted output. It keeps the generic
                        // annotation options, hides the Other group and every format-specific
                        // group, and forces local output.
                        default:
                            this.containerOutputServerFolder.Visibility = Visibility.Collapsed;
                            setHidden(switchTransferOnly);
                            setHidden(groupboxZoomlevel);
                            chbxLocalOutput.IsChecked = true;
                            setVisible(groupboxAnnotation);
                            setHidden(switchArchiveAnnotations);
                            setVisible(switchExportAnnotationMetadata);
                            setHidden(groupboxOther);
                            setHidden(groupboxTiledTiffCompression);
                            setHidden(groupboxFLColor);
                            setHidden(groupboxZoomlevel);
                            setHidden(switchCopyOrganStaining);
                            setHidden(groupboxFLFileGeneration);
                            setHidden(groupboxMrxsCompression);
                            break;
                    }
                    break;
                // The cases for the other inputs ignore outputformat. For any input but MRXS, the
                // constructor collapses every output item except the MRXS one before passing them
                // to the licence object, so each of these inputs gets one fixed layout.
                case SlideFormat.DICOM: // DICOM
                    setHidden(groupboxHamamatsuColor);
                    setHidden(switchRotate);
                    setHidden(groupboxTiledTiffCompression);
                    setHidden(groupboxFLColor);
                    setHidden(groupboxDicomParameters);
                    setHidden(switchTransferOnly);
                    setHidden(groupboxTiffIndex);
                    setHidden(groupboxTiffCompression);
                    setHidden(groupboxTiffSettings);
                    setHidden(groupboxResolution);
                    this.containerOutputServerFolder.Visibility = Visibility.Visible;
                    setHidden(groupboxAnnotation);
                    setHidden(groupboxZoomlevel);
                    setHidden(switchCopyOrganStaining);
                    setHidden(groupboxFLFileGeneration);
                    setVisible(groupboxMrxsCompression);
                    setHidden(groupboxTileSize);
                    // For DICOM input, unlike NDPI and SVS input, the Other group itself is hidden
                    // outside edit mode, together with the anonymize switch.
                    if (isedit)
                    {
                        setVisible(groupboxOther);
                        setVisible(switchAnonymizeSlide);
                    }
                    else
                    {
                        setHidden(groupboxOther);
                        setHidden(switchAnonymizeSlide);
                    }
                    break;
                // NDPI input is the only input that shows the color adjustment group, and it also
                // offers rotation. The Other group is always shown, but the anonymize switch
                // inside it only in edit mode.
                case SlideFormat.NDPI: // NDPI
                    setVisible(groupboxHamamatsuColor);
                    setVisible(switchRotate);
                    setHidden(groupboxTiledTiffCompression);
                    setHidden(groupboxFLColor);
                    setHidden(groupboxDicomParameters);
                    setHidden(switchTransferOnly);
                    setHidden(groupboxTiffCompression);
                    setHidden(groupboxTiffSettings);
                    setHidden(groupboxResolution);
                    this.containerOutputServerFolder.Visibility = Visibility.Visible;
                    setHidden(groupboxAnnotation);
                    setHidden(groupboxTiffIndex);
                    setHidden(groupboxZoomlevel);
                    setHidden(switchCopyOrganStaining);
                    setHidden(groupboxFLFileGeneration);
                    setVisible(groupboxMrxsCompression);
                    setHidden(groupboxTileSize);
                    setVisible(groupboxOther);
                    if (isedit)
                    {
                        setVisible(switchAnonymizeSlide);
                    }
                    else
                    {
                        setHidden(switchAnonymizeSlide);
                    }
                    break;
                // SVS input offers rotation but not the color adjustment group; otherwise its
                // layout matches NDPI input, including the edit-only anonymize switch.
                case SlideFormat.SVS: // SVS
                    setHidden(groupboxHamamatsuColor);
                    setHidden(groupboxDicomParameters);
                    setHidden(groupboxTiffCompression);
                    setHidden(groupboxTiledTiffCompression);
                    setHidden(groupboxFLColor);
                    setHidden(groupboxTiffSettings);
                    setHidden(groupboxResolution);
                    setVisible(switchRotate);
                    this.containerOutputServerFolder.Visibility = Visibility.Visible;
                    setHidden(groupboxTiffIndex);
                    setHidden(groupboxAnnotation);
                    setHidden(switchTransferOnly);
                    setHidden(groupboxZoomlevel);
                    setHidden(switchCopyOrganStaining);
                    setHidden(groupboxFLFileGeneration);
                    setVisible(groupboxMrxsCompression);
                    setHidden(groupboxTileSize);
                    setVisible(groupboxOther);
                    if (isedit)
                    {
                        setVisible(switchAnonymizeSlide);
                    }
                    else
                    {
                        setHidden(switchAnonymizeSlide);
                    }
                    break;
                // ROCHE input leaves only the MRXS compression group and the destination;
                // anonymization stays hidden even in edit mode, matching
                // loadParametersFromSetting, which restores no anonymize value for this input.
                case SlideFormat.ROCHE: // ROCHE
                    setHidden(groupboxHamamatsuColor);
                    setHidden(groupboxDicomParameters);
                    setHidden(switchRotate);
                    setHidden(groupboxOther);
                    setHidden(groupboxTiffIndex);
                    setHidden(groupboxTiffCompression);
                    setHidden(groupboxTiledTiffCompression);
                    setHidden(groupboxFLColor);
                    setHidden(groupboxTiffSettings);
                    setHidden(groupboxResolution);
                    setHidden(switchTransferOnly);
                    this.containerOutputServerFolder.Visibility = Visibility.Visible;
                    setHidden(groupboxAnnotation);
                    setHidden(groupboxZoomlevel);
                    setHidden(switchCopyOrganStaining);
                    setHidden(groupboxFLFileGeneration);
                    setVisible(groupboxMrxsCompression);
                    setHidden(switchAnonymizeSlide);
                    setHidden(groupboxTileSize);
                    break;
                // TIFF and JPG input show the resolution group. These are the two inputs for which
                // checkSwitches validates the X and Y resolution boxes.
                case SlideFormat.TIFF: // TIFF
                    setHidden(groupboxHamamatsuColor);
                    setHidden(groupboxDicomParameters);
                    setHidden(switchRotate);
                    setHidden(groupboxOther);
                    setHidden(groupboxTiffIndex);
                    setHidden(groupboxTiffCompression);
                    setHidden(groupboxTiledTiffCompression);
                    setHidden(groupboxFLColor);
                    setHidden(groupboxTiffSettings);
                    setVisible(groupboxResolution);
                    this.containerOutputServerFolder.Visibility = Visibility.Visible;
                    setHidden(groupboxAnnotation);
                    setHidden(switchTransferOnly);
                    setHidden(groupboxZoomlevel);
                    setHidden(switchCopyOrganStaining);
                    setHidden(groupboxFLFileGeneration);
                    setVisible(groupboxMrxsCompression);
                    setHidden(switchAnonymizeSlide);
                    setHidden(groupboxTileSize);
                    break;
                // JPG input uses the same layout as TIFF input, except that the TIFF index group
                // is hidden explicitly a few lines later.
                case SlideFormat.JPG: // JPG
                    setHidden(groupboxHamamatsuColor);
                    setHidden(groupboxDicomParameters);
                    setHidden(switchRotate);
                    setHidden(groupboxOther);
                    setHidden(groupboxTiffCompression);
                    setHidden(groupboxTiledTiffCompression);
                    setHidden(groupboxFLColor);
                    setHidden(groupboxTiffSettings);
                    setVisible(groupboxResolution);
                    this.containerOutputServerFolder.Visibility = Visibility.Visible;
                    setHidden(switchTransferOnly);
                    setHidden(groupboxAnnotation);
                    setHidden(groupboxTiffIndex);
                    setHidden(groupboxZoomlevel);
                    setHidden(switchCopyOrganStaining);
                    setHidden(groupboxFLFileGeneration);
                    setVisible(groupboxMrxsCompression);
                    setHidden(switchAnonymizeSlide);
                    setHidden(groupboxTileSize);
                    break;
            }
            // Runs after the format switch, so in external-call mode the Other group and the
            // delete switch are always shown, whatever the format cases hid.
            if (this.m_bExternalCallMode)
            {
                setVisible(groupboxOther);
                setVisible(switchDelete);
            }
            // Showing a compression group doesn't by itself show or enable its rate box, so both
            // rate boxes are refreshed for the current selections here; both helpers also re-run
            // their rate checks and recolor the boxes.
            initTiffCompression();
            initTiledTiffCompression();
            // When the main window's btnSource toggle is checked, the delete switch is made
            // visible; only Visibility changes, and its enabled state stays as set elsewhere.
            if (converter != null && converter.btnSource.IsChecked == true)
                this.switchDelete.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Copies a Command's stored switch values into the controls and is the counterpart of
        /// saveParametersToCommand. The destination (local folder, server, folder type) is not
        /// restored here; isEdit restores it after this call. Each setter maps a stored code to a
        /// combo value or writes a number as text, and codes without a mapping leave the control
        /// unchanged.
        /// </summary>
        public void loadParametersFromCommand(Command c)
        {
            setOutputFormatProperty(c.OutputFormat);
            setTiffCompressionProperty(c.swTiffCompressionChange);
            setTiffCompressionTypeProperty(c.swTiffCompressionType);
            setTiffCompressionRateProperty(c.swTiffCompressionRate);
            setTiledTiffCompressionTypeProperty(c.swTiledTiffCompressionType);
            setTiledTiffCompressionRateProperty(c.swTiledTiffCompressionRate);
            setTiledTiffColorProperty(c.swTiledTiffColor);
            setTiledTiffFileGenerationProperty(c.swTiledTiffFileGeneration);
            setTiffTypeProperty(c.swTiffType);
            setTiffZeroBasedIndexProperty(c.swTiffZeroBasedIndex);
            setHamamatsuBrightnessProperty(c.swHamaBrightness);
            setHamamatsuContrastProperty(c.swHamaContrast);
            setHamamatsuGammaProperty(c.swHamaGamma);

            // Tile sizes other than 256, 512 and 1024 select the 256 item; see
            // setOutputTileSizeProperty.
            setOutputTileSizeProperty(c.swOutputTileSize);

            setRotateProperty(c.swRotate);
            setTransferOnlyProperty(c.swTransferOnly);
            setDeleteInputProperty(c.swDeleteInput);
            setMaxFrameProperty(c.swDicomMaxFrame);
            setOpticalPathProperty(c.swDicomOpticalPath);
            setBasicOffsetProperty(c.swDicomBasicOffset);
            setUtcBiasProperty(c.swDicomUtcBias);
            setPixelAccuracyProperty(c.swDicomPixelAcc);
            setXYAccuracyProperty(c.swDicomXYAcc);
            setDepthAccuracyProperty(c.swDicomDepthAcc);
            setPlanePosSharedProperty(c.swDicomPlanePos);
            setOpticalRefSharedProperty(c.swDicomOpticalRef);
            setTilePoolProperty(c.swDicomTilePool);
            setXResolutionProperty(c.swXResolution);
            setYResolutionProperty(c.swYResolution);
            // Only meaningful once the zoom list exists; in edit mode isEdit builds it with
            // getZoomlevels before calling this method.
            setZoomlevelResolutionProperty(c.swZoomlevelResolution);
            setArchiveAnnotationsProperty(c.swArchiveAnnotations);
            setExportAnnotationMetadata(c.swExportAnnotationMetadata);
            setCopyOrganStainingProperty(c.swCopyOrganStaining);
            setAlwaysJpegInMrxsOutputProperty(c.swAlwaysJpegInMrxsOutput);
            setJpegInMrxsCompressionRateProperty(c.swJpegInMrxsCompressionRate);
            setAnonymizeSlideProperty(c.swAnonymizeSlide);
        }
        /// <summary>
        /// Used in external-call mode. Each input format has its own DefaultParameters store, and
        /// this method copies that store's saved destination and switches into the controls. For
        /// server output, a background connection is started, and its callback fills in the folder
        /// and login state through HandleEndConnectServer once the pool reports success. Each case
        /// restores only the switches that input shows. DICOM input and any other format without a
        /// case leave the controls unchanged.
        /// </summary>
        public void loadParametersFromSetting(SlideFormat input)
        {
            switch (input)
            {
                case SlideFormat.MRXS: // MRXS
                    #region set MrxsInput params
                    // Built in every case, with the password unprotected from its stored form, so
                    // the server box below shows the stored server even when output is local. The
                    // client stays null until a connection completes.
                    m_connectionSelectedOutput = new ServerConnection()
                    {
                        server = DefaultParameters.MrxsInput.Default.MrxsInput_outputserver,
                        username = DefaultParameters.MrxsInput.Default.MrxsInput_outputusername,
                        password = PasswordProtection.Unprotect(DefaultParameters.MrxsInput.Default.MrxsInput_outputpassword),
                        secure = DefaultParameters.MrxsInput.Default.MrxsInput_outputsecureconnection,
                        client = null
                    };

                    // The output type is stored as the int value of FileType; a value that matches
                    // neither FT_LOCAL nor FT_SERVER leaves both output boxes as they were.
                    if (DefaultParameters.MrxsInput.Default.MrxsInput_outputtype == (int)FileType.FT_LOCAL)
                    {
                        chbxLocalOutput.IsChecked = true;
                        // With local output the direct-folder option is also preselected, so the
                        // server section starts in folder mode if the user switches to server
                        // output.
                        chbxServerDirectFolder.IsChecked = true;
                    }
                    else if (DefaultParameters.MrxsInput.Default.MrxsInput_outputtype == (int)FileType.FT_SERVER)
                    {
                        chbxServerOutput.IsChecked = true;

                        // BeginConnectServer returns immediately; the lambda runs when the attempt
                        // ends and does nothing unless the result is Ok, so a failed login simply
                        // leaves the dialog logged out.
                        ConverterService.ConnectionPoolSingleton.Instance.BeginConnectServer(
                            m_connectionSelectedOutput.server,
                            m_connectionSelectedOutput.username,
                            m_connectionSelectedOutput.password,
                            m_connectionSelectedOutput.secure,
                            (servername1, username1, password1, secureconnection1, fullservername1, sessionid1, connectionresult1, connection1) =>
                            {
                                if ((ConverterService.ConnectionPool.ConnectionResult)connectionresult1 == ConverterService.ConnectionPool.ConnectionResult.Ok)
                                {
                                    // The connection is passed with an as cast, so a connection of
                                    // another type arrives as null and HandleEndConnectServer
                                    // ignores it. The stored folder type decides whether the saved
                                    // folder id is resolved (SFT_CCFOLDER) or barcode-parsed mode
                                    // is selected.
                                    HandleEndConnectServer(connection1 as ClCHand.wrapper.SeClientConnectionHandler, DefaultParameters.MrxsInput.Default.MrxsInput_outputserverfolder,
                                        DefaultParameters.MrxsInput.Default.MrxsInput_outputservertype == (int)ServerFolderType.SFT_CCFOLDER);
                                }
                            }
                        );
                    }
                    // The stored int is cast to SlideFormat without a range check.
                    // setOutputFormatProperty ignores formats that have no combo item, such as
                    // NDPI or JPG, and leaves the current selection.
                    setOutputFormatProperty((SlideFormat)DefaultParameters.MrxsInput.Default.MrxsInput_outputformat);
                    setOutputFolder(DefaultParameters.MrxsInput.Default.MrxsInput_outputfolder);
                    // CreateServerDisplayName turns an empty stored server name into an empty box
                    // rather than a bare scheme prefix.
                    setOutputServer(CreateServerDisplayName(DefaultParameters.MrxsInput.Default.MrxsInput_outputserver,
                        DefaultParameters.MrxsInput.Default.MrxsInput_outputsecureconnection));
                    setTransferOnlyProperty(DefaultParameters.MrxsInput.Default.MrxsInput_transferonly);
                    setDeleteInputProperty(DefaultParameters.MrxsInput.Default.MrxsInput_deleteinput);
                    setMaxFrameProperty(DefaultParameters.MrxsInput.Default.MrxsInput_maxframe);
                    setOpticalPathProperty(DefaultParameters.MrxsInput.Default.MrxsInput_opticalpath);
                    setBasicOffsetProperty(DefaultParameters.MrxsInput.Default.MrxsInput_basicoffset);
                    setUtcBiasProperty(DefaultParameters.MrxsInput.Default.MrxsInput_utcbias);
                    setPixelAccuracyProperty(DefaultParameters.MrxsInput.Default.MrxsInput_pixelaccuracy);
                    setXYAccuracyProperty(DefaultParameters.MrxsInput.Default.MrxsInput_xyaccuracy);
                    setDepthAccuracyProperty(DefaultParameters.MrxsInput.Default.MrxsInput_depthaccuracy);
                    setPlanePosSharedProperty(DefaultParameters.MrxsInput.Default.MrxsInput_sharedplanepos);
                    setOpticalRefSharedProperty(DefaultParameters.MrxsInput.Default.MrxsInput_sharedopticalref);
                    setTilePoolProperty(DefaultParameters.MrxsInput.Default.MrxsInput_tilepool);
                    setTiffCompressionProperty(DefaultParameters.MrxsInput.Default.MrxsInput_tiffcompressionchange);
                    setTiffCompressionTypeProperty(DefaultParameters.MrxsInput.Default.MrxsInput_tiffcompressiontype);
                    setTiffCompressionRateProperty(DefaultParameters.MrxsInput.Default.MrxsInput_tiffcompressionrate);
                    setTiledTiffCompressionTypeProperty(DefaultParameters.MrxsInput.Default.MrxsInput_tiledtiffcompressiontype);
                    setTiledTiffCompressionRateProperty(DefaultParameters.MrxsInput.Default.MrxsInput_tiledtiffcompressionrate);
                    setTiledTiffColorProperty(DefaultParameters.MrxsInput.Default.MrxsInput_tiledtiffcolor);
                    setTiledTiffFileGenerationProperty(DefaultParameters.MrxsInput.Default.MrxsInput_TiledTiffFileGeneration);
                    setTiffTypeProperty(DefaultParameters.MrxsInput.Default.MrxsInput_tiffsize);
                    setTiffZeroBasedIndexProperty(DefaultParameters.MrxsInput.Default.MrxsInput_tiffzerobasedindex);
                    setArchiveAnnotationsProperty(DefaultParameters.MrxsInput.Default.MrxsInput_archiveannotations);
                    setExportAnnotationMetadata(DefaultParameters.MrxsInput.Default.MrxsInput_ExportAnnotationMetadata);
                    setCopyOrganStainingProperty(DefaultParameters.MrxsInput.Default.MrxsInput_copyorganstaining);
                    setBarcodeParsingUseBarcodeProperty(DefaultParameters.MrxsInput.Default.MrxsInput_ServerSideBarcodeParsingUseBarcode);
                    setAlwaysJpegInMrxsOutputProperty(DefaultParameters.MrxsInput.Default.MrxsInput_AlwaysJpegInMrxsOutput);
                    setJpegInMrxsCompressionRateProperty(DefaultParameters.MrxsInput.Default.MrxsInput_JpegInMrxsCompressionRate);
                    setAnonymizeSlideProperty(DefaultParameters.MrxsInput.Default.MrxsInput_AnonymizeSlide);
                    setOutputTileSizeProperty(DefaultParameters.MrxsInput.Default.MrxsInput_TileSize);

                    // The UI culture is switched to the application's override before the zoom
                    // labels are read, because the Properties.Resources lookups below resolve
                    // against the current UI culture.
                    Thread.CurrentThread.CurrentUICulture = App.AppCultureOverride;
                    // Ten entries, levels 0 to 9, whose resource names run from 1_1 to 1_512. Each
                    // entry's list index equals its level, so SelectedIndex and the stored
                    // zoom-level value are the same number.
                    var data = new List<ZoomlevelData>();
                    data.Add(new ZoomlevelData() { level = 0, label = Properties.Resources.labelPropertyZoomlevelResolution_1_1 });
                    data.Add(new ZoomlevelData() { level = 1, label = Properties.Resources.labelPropertyZoomlevelResolution_1_2 });
                    data.Add(new ZoomlevelData() { level = 2, label = Properties.Resources.labelPropertyZoomlevelResolution_1_4 });
                    data.Add(new ZoomlevelData() { level = 3, label = Properties.Resources.labelPropertyZoomlevelResolution_1_8 });
                    data.Add(new ZoomlevelData() { level = 4, label = Properties.Resources.labelPropertyZoomlevelResolution_1_16 });
                    data.Add(new ZoomlevelData() { level = 5, label = Properties.Resources.labelPropertyZoomlevelResolution_1_32 });
                    data.Add(new ZoomlevelData() { level = 6, label = Properties.Resources.labelPropertyZoomlevelResolution_1_64 });
                    data.Add(new ZoomlevelData() { level = 7, label = Properties.Resources.labelPropertyZoomlevelResolution_1_128 });
                    data.Add(new ZoomlevelData() { level = 8, label = Properties.Resources.labelPropertyZoomlevelResolution_1_256 });
                    data.Add(new ZoomlevelData() { level = 9, label = Properties.Resources.labelPropertyZoomlevelResolution_1_512 });
                    switchZoomlevel.ItemsSource = data;
                    switchZoomlevel.SelectedIndex = DefaultParameters.MrxsInput.Default.MrxsInput_zoomlevelresolution;
                    // Marks the list as built; the edit branch of getZoomlevels tests this flag
                    // and doesn't rebuild or reopen the slide once it is set.
                    m_bZoomLevelsRead = true;

                    #endregion

                    break;

                // SVS input restores the destination plus rotation, delete, barcode naming, MRXS
                // JPEG and anonymization, the options setSwitchesVisibility shows for this input.
                case SlideFormat.SVS:
                    #region set AperioInput Parameters
                    m_connectionSelectedOutput = new ServerConnection()
                    {
                        server = DefaultParameters.AperioInput.Default.AperioInput_outputserver,
                        username = DefaultParameters.AperioInput.Default.AperioInput_outputusername,
                        password = PasswordProtection.Unprotect(DefaultParameters.AperioInput.Default.AperioInput_outputpassword),
                        secure = DefaultParameters.AperioInput.Default.AperioInput_outputsecureconnection,
                        client = null
                    };
                    if (DefaultParameters.AperioInput.Default.AperioInput_outputtype == (int)FileType.FT_LOCAL)
                    {
                        chbxLocalOutput.IsChecked = true;
                    }
                    else if (DefaultParameters.AperioInput.Default.AperioInput_outputtype == (int)FileType.FT_SERVER)
                    {
                        chbxServerOutput.IsChecked = true;
                        ConverterService.ConnectionPoolSingleton.Instance.BeginConnectServer(
                            m_connectionSelectedOutput.server,
                            m_connectionSelectedOutput.username,
                            m_connectionSelectedOutput.password,
                            m_connectionSelectedOutput.secure,
                            (servername1, username1, password1, secureconnection1, fullservername1, sessionid1, connectionresult1, connection1) =>
                            {
                                if ((ConverterService.ConnectionPool.ConnectionResult)connectionresult1 == ConverterService.ConnectionPool.ConnectionResult.Ok)
                                {
                                    HandleEndConnectServer(connection1 as ClCHand.wrapper.SeClientConnectionHandler,
                                        DefaultParameters.AperioInput.Default.AperioInput_outputserverfolder,
                                        DefaultParameters.AperioInput.Default.AperioInput_outputservertype == (int)ServerFolderType.SFT_CCFOLDER);
                                }
                            }
                        );
                    }
                    setOutputFormatProperty((SlideFormat)DefaultParameters.AperioInput.Default.AperioInput_outputformat);
                    setOutputFolder(DefaultParameters.AperioInput.Default.AperioInput_outputfolder);
                    setOutputServer(CreateServerDisplayName(DefaultParameters.AperioInput.Default.AperioInput_outputserver,
                        DefaultParameters.AperioInput.Default.AperioInput_outputsecureconnection));
                    setRotateProperty(DefaultParameters.AperioInput.Default.AperioInput_rotate);
                    setDeleteInputProperty(DefaultParameters.AperioInput.Default.AperioInput_deleteinput);
                    setBarcodeParsingUseBarcodeProperty(DefaultParameters.AperioInput.Default.AperioInput_ServerSideBarcodeParsingUseBarcode);
                    setAlwaysJpegInMrxsOutputProperty(DefaultParameters.AperioInput.Default.AperioInput_AlwaysJpegInMrxsOutput);
                    setJpegInMrxsCompressionRateProperty(DefaultParameters.AperioInput.Default.AperioInput_JpegInMrxsCompressionRate);
                    setAnonymizeSlideProperty(DefaultParameters.AperioInput.Default.AperioInput_AnonymizeSlide);
                    #endregion
                    break;

                // NDPI input adds the three color-adjustment slider values to the common
                // destination and MRXS options; the sliders clamp values outside their range.
                case SlideFormat.NDPI:
                    #region set HamamatsuInput Parameters
                    m_connectionSelectedOutput = new ServerConnection()
                    {
                        server = DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputserver,
                        username = DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputusername,
                        password = PasswordProtection.Unprotect(DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputpassword),
                        secure = DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputsecureconnection,
                        client = null
                    };
                    if (DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputtype == (int)FileType.FT_LOCAL)
                    {
                        chbxLocalOutput.IsChecked = true;
                        chbxServerDirectFolder.IsChecked = true;
                    }
                    else if (DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputtype == (int)FileType.FT_SERVER)
                    {
                        chbxServerOutput.IsChecked = true;
                        ConverterService.ConnectionPoolSingleton.Instance.BeginConnectServer(
                            m_connectionSelectedOutput.server,
                            m_connectionSelectedOutput.username,
                            m_connectionSelectedOutput.password,
                            m_connectionSelectedOutput.secure,
                            (servername1, username1, password1, secureconnection1, fullservername1, sessionid1, connectionresult1, connection1) =>
                            {
                                if ((ConverterService.ConnectionPool.ConnectionResult)connectionresult1 == ConverterService.ConnectionPool.ConnectionResult.Ok)
                                {
                                    HandleEndConnectServer(connection1 as ClCHand.wrapper.SeClientConnectionHandler,
                                        DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputserverfolder,
                                        DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputservertype == (int)ServerFolderType.SFT_CCFOLDER);
                                }
                            }
                        );
                    }
                    setOutputFormatProperty((SlideFormat)DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputformat);
                    setOutputFolder(DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputfolder);
                    setOutputServer(CreateServerDisplayName(DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputserver,
                        DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputsecureconnection));
                    setHamamatsuBrightnessProperty(DefaultParameters.HamamatsuInput.Default.HamamatsuInput_hamamatsubrightness);
                    setHamamatsuContrastProperty(DefaultParameters.HamamatsuInput.Default.HamamatsuInput_hamamatsucontrast);
                    setHamamatsuGammaProperty(DefaultParameters.HamamatsuInput.Default.HamamatsuInput_hamamatsugamma);
                    setRotateProperty(DefaultParameters.HamamatsuInput.Default.HamamatsuInput_rotate);
                    setDeleteInputProperty(DefaultParameters.HamamatsuInput.Default.HamamatsuInput_deleteinput);
                    setBarcodeParsingUseBarcodeProperty(DefaultParameters.HamamatsuInput.Default.HamamatsuInput_ServerSideBarcodeParsingUseBarcode);
                    setAlwaysJpegInMrxsOutputProperty(DefaultParameters.HamamatsuInput.Default.HamamatsuInput_AlwaysJpegInMrxsOutput);
                    setJpegInMrxsCompressionRateProperty(DefaultParameters.HamamatsuInput.Default.HamamatsuInput_JpegInMrxsCompressionRate);
                    setAnonymizeSlideProperty(DefaultParameters.HamamatsuInput.Default.HamamatsuInput_AnonymizeSlide);
                    #endregion
                    break;

                // No anonymize value is restored for this input, matching setSwitchesVisibility,
                // which hides that switch for ROCHE input.
                case SlideFormat.ROCHE:
                    #region set RocheTiffInput Parameters
                    m_connectionSelectedOutput = new ServerConnection()
                    {
                        server = DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputserver,
                        username = DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputusername,
                        password = PasswordProtection.Unprotect(DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputpassword),
                        secure = DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputsecureconnection,
                        client = null
                    };
                    if (DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputtype == (int)FileType.FT_LOCAL)
                    {
                        chbxLocalOutput.IsChecked = true;
                        chbxServerDirectFolder.IsChecked = true;
                    }
                    else if (DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputtype == (int)FileType.FT_SERVER)
                    {
                        chbxServerOutput.IsChecked = true;
                        ConverterService.ConnectionPoolSingleton.Instance.BeginConnectServer(
                            m_connectionSelectedOutput.server,
                            m_connectionSelectedOutput.username,
                            m_connectionSelectedOutput.password,
                            m_connectionSelectedOutput.secure,
                            (servername1, username1, password1, secureconnection1, fullservername1, sessionid1, connectionresult1, connection1) =>
                            {
                                if ((ConverterService.ConnectionPool.ConnectionResult)connectionresult1 == ConverterService.ConnectionPool.ConnectionResult.Ok)
                                {
                                    HandleEndConnectServer(connection1 as ClCHand.wrapper.SeClientConnectionHandler,
                                        DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputserverfolder,
                                        DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputservertype == (int)ServerFolderType.SFT_CCFOLDER);
                                }
                            }
                        );
                    }
                    setOutputFormatProperty((SlideFormat)DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputformat);
                    setOutputFolder(DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputfolder);
                    setOutputServer(CreateServerDisplayName(DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputserver,
                        DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputsecureconnection));
                    setDeleteInputProperty(DefaultParameters.RocheTiffInput.Default.RocheTiffInput_deleteinput);
                    setBarcodeParsingUseBarcodeProperty(DefaultParameters.RocheTiffInput.Default.RocheTiffInput_ServerSideBarcodeParsingUseBarcode);
                    setAlwaysJpegInMrxsOutputProperty(DefaultParameters.RocheTiffInput.Default.RocheTiffInput_AlwaysJpegInMrxsOutput);
                    setJpegInMrxsCompressionRateProperty(DefaultParameters.RocheTiffInput.Default.RocheTiffInput_JpegInMrxsCompressionRate);
                    #endregion
                    break;
                // TIFF input restores X and Y resolution, because it is one of the two inputs
                // whose resolution group is shown and validated.
                case SlideFormat.TIFF:
                    #region set Tiff Parameters
                    m_connectionSelectedOutput = new ServerConnection()
                    {
                        server = DefaultParameters.TiffInput.Default.TiffInput_outputserver,
                        username = DefaultParameters.TiffInput.Default.TiffInput_outputusername,
                        password = PasswordProtection.Unprotect(DefaultParameters.TiffInput.Default.TiffInput_outputpassword),
                        secure = DefaultParameters.TiffInput.Default.TiffInput_outputsecureconnection,
                        client = null
                    };
                    if (DefaultParameters.TiffInput.Default.TiffInput_outputtype == (int)FileType.FT_LOCAL)
                    {
                        chbxLocalOutput.IsChecked = true;
                        chbxServerDirectFolder.IsChecked = true;
                    }
                    else if (DefaultParameters.TiffInput.Default.TiffInput_outputtype == (int)FileType.FT_SERVER)
                    {
                        chbxServerOutput.IsChecked = true;
                        ConverterService.ConnectionPoolSingleton.Instance.BeginConnectServer(
                            m_connectionSelectedOutput.server,
                            m_connectionSelectedOutput.username,
                            m_connectionSelectedOutput.password,
                            m_connectionSelectedOutput.secure,
                            (servername1, username1, password1, secureconnection1, fullservername1, sessionid1, connectionresult1, connection1) =>
                            {
                                if ((ConverterService.ConnectionPool.ConnectionResult)connectionresult1 == ConverterService.ConnectionPool.ConnectionResult.Ok)
                                {
                                    HandleEndConnectServer(connection1 as ClCHand.wrapper.SeClientConnectionHandler,
                                        DefaultParameters.TiffInput.Default.TiffInput_outputserverfolder,
                                        DefaultParameters.TiffInput.Default.TiffInput_outputservertype == (int)ServerFolderType.SFT_CCFOLDER);
                                }
                            }
                        );
                    }
                    setOutputFormatProperty((SlideFormat)DefaultParameters.TiffInput.Default.TiffInput_outputformat);
                    setOutputFolder(DefaultParameters.TiffInput.Default.TiffInput_outputfolder);
                    setOutputServer(CreateServerDisplayName(DefaultParameters.TiffInput.Default.TiffInput_outputserver,
                        DefaultParameters.TiffInput.Default.TiffInput_outputsecureconnection));
                    setDeleteInputProperty(DefaultParameters.TiffInput.Default.TiffInput_deleteinput);
                    setXResolutionProperty(DefaultParameters.TiffInput.Default.TiffInput_xresolution);
                    setYResolutionProperty(DefaultParameters.TiffInput.Default.TiffInput_yresolution);
                    setBarcodeParsingUseBarcodeProperty(DefaultParameters.TiffInput.Default.TiffInput_ServerSideBarcodeParsingUseBarcode);
                    setAlwaysJpegInMrxsOutputProperty(DefaultParameters.TiffInput.Default.TiffInput_AlwaysJpegInMrxsOutput);
                    setJpegInMrxsCompressionRateProperty(DefaultParameters.TiffInput.Default.TiffInput_JpegInMrxsCompressionRate);
                    
                    #endregion
                    break;

                // JPG input reads the ImageInput store; like TIFF input it restores the two
                // resolution values, which setXResolutionProperty formats with the current
                // culture.
                case SlideFormat.JPG:
                    #region set jpg Parameters
                    m_connectionSelectedOutput = new ServerConnection()
                    {
                        server = DefaultParameters.ImageInput.Default.ImageInput_outputserver,
                        username = DefaultParameters.ImageInput.Default.ImageInput_outputusername,
                        password = PasswordProtection.Unprotect(DefaultParameters.ImageInput.Default.ImageInput_outputpassword),
                        secure = DefaultParameters.ImageInput.Default.ImageInput_outputsecureconnection,
                        client = null
                    };
                    if (DefaultParameters.ImageInput.Default.ImageInput_outputtype == (int)FileType.FT_LOCAL)
                    {
                        chbxLocalOutput.IsChecked = true;
                        chbxServerDirectFolder.IsChecked = true;
                    }
                    else if (DefaultParameters.ImageInput.Default.ImageInput_outputtype == (int)FileType.FT_SERVER)
                    {
                        chbxServerOutput.IsChecked = true;
                        ConverterService.ConnectionPoolSingleton.Instance.BeginConnectServer(
                            m_connectionSelectedOutput.server,
                            m_connectionSelectedOutput.username,
                            m_connectionSelectedOutput.password,
                            m_connectionSelectedOutput.secure,
                            (servername1, username1, password1, secureconnection1, fullservername1, sessionid1, connectionresult1, connection1) =>
                            {
                                if ((ConverterService.ConnectionPool.ConnectionResult)connectionresult1 == ConverterService.ConnectionPool.ConnectionResult.Ok)
                                {
                                    HandleEndConnectServer(connection1 as ClCHand.wrapper.SeClientConnectionHandler,
                                        DefaultParameters.ImageInput.Default.ImageInput_outputserverfolder,
                                        DefaultParameters.ImageInput.Default.ImageInput_outputservertype == (int)ServerFolderType.SFT_CCFOLDER);
                                }
                            }
                        );
                    }
                    setOutputFormatProperty((SlideFormat)DefaultParameters.ImageInput.Default.ImageInput_outputformat);
                    setOutputFolder(DefaultParameters.ImageInput.Default.ImageInput_outputfolder);
                    setOutputServer(CreateServerDisplayName(DefaultParameters.ImageInput.Default.ImageInput_outputserver,
                        DefaultParameters.ImageInput.Default.ImageInput_outputsecureconnection));
                    setDeleteInputProperty(DefaultParameters.ImageInput.Default.ImageInput_deleteinput);
                    setXResolutionProperty(DefaultParameters.ImageInput.Default.ImageInput_xresolution);
                    setYResolutionProperty(DefaultParameters.ImageInput.Default.ImageInput_yresolution);
                    setBarcodeParsingUseBarcodeProperty(DefaultParameters.ImageInput.Default.ImageInput_ServerSideBarcodeParsingUseBarcode);
                    setAlwaysJpegInMrxsOutputProperty(DefaultParameters.ImageInput.Default.ImageInput_AlwaysJpegInMrxsOutput);
                    setJpegInMrxsCompressionRateProperty(DefaultParameters.ImageInput.Default.ImageInput_JpegInMrxsCompressionRate);

                    #endregion
                    break;
            }
        }
        /// <summary>
        /// Finishes a background login started by loadParametersFromSetting. A null handler, such
        /// as one from a failed cast, leaves the dialog untouched. In folder mode the stored folder
        /// id is looked up through ServerSlideHandling; otherwise barcode-parsed mode is selected.
        /// In both cases it then shows the server and marks the dialog as logged in.
        /// </summary>
        void HandleEndConnectServer(ClCHand.wrapper.SeClientConnectionHandler clc, string strOutputServerFolder, bool bFolderTypeCCFolder)
        {
            if (clc != null)
            {
                // Stores the live handler in the shared connection object, so later saves, the
                // folder browser and setOutputLoginInfo work with this session.
                m_connectionSelectedOutput.client = clc;

                if (bFolderTypeCCFolder)
                {
                    // folder id's are unique for one session only => the id for this server was read in another session of this user =>
                    // query here the id for this session
                    FolderData folderTarget = ServerSlideHandling.GetDefaultFolder(m_connectionSelectedOutput, strOutputServerFolder);
                    // When no folder matches the stored id, m_folderdataSelected and the folder
                    // box keep their previous values.
                    if (folderTarget != null)
                    {
                        m_folderdataSelected = folderTarget;
                        txtOutputServerFolder.Text = m_folderdataSelected.directorypath;
                    }
                }
                else // Barcode parsed
                {
                    this.chbxServerParsedFolder.IsChecked = true;
                }
                // Writes the server box in the same scheme-plus-name form that setOutputLoginInfo
                // builds, so its comparison finds the text unchanged and doesn't clear the folder
                // box that was just filled.
                txtOutputServer.Text = CreateServerDisplayName(m_connectionSelectedOutput.server, m_connectionSelectedOutput.secure);

                // Must follow the two text updates above; it enables the server panel and sets the
                // login tooltip from the connection's user name.
                setOutputLoginInfo(true);
            }
        }
        /// <summary>
        /// Counterpart of loadParametersFromSetting for external-call mode. It writes the
        /// destination and switches into the DefaultParameters store for one input format and saves
        /// that store. Passwords are protected and base64-encoded before they are stored. Many
        /// values go through int.Parse or double.Parse, which throw on text that isn't a number, so
        /// checkSwitches has to pass first; btnAddCommands_Click calls this method inside a try.
        /// DICOM input has no case and saves nothing.
        /// </summary>
        public void saveParametersToSettings(SlideFormat input)
        {
            switch (input)
            {
                case SlideFormat.MRXS: // MRXS
                    #region Save MrxsInput Parameters
                    // For MRXS input, the server destination is saved only when the output is MRXS
                    // as well; every other output is recorded as local, matching
                    // setSwitchesVisibility, which forces local output for them.
                    if (getOutputFormat() == SlideFormat.MRXS) // Mrxs output session
                    {
                        if (chbxServerOutput.IsChecked == true)
                        {
                            // A null connection, left by a failed login in
                            // btnSelectOutputServer_Click, stores empty server and credential
                            // values instead of dereferencing null.
                            if (m_connectionSelectedOutput != null)
                            {
                                DefaultParameters.MrxsInput.Default.MrxsInput_outputserver = m_connectionSelectedOutput.server;
                                DefaultParameters.MrxsInput.Default.MrxsInput_outputsecureconnection = m_connectionSelectedOutput.secure;
                                DefaultParameters.MrxsInput.Default.MrxsInput_outputusername = m_connectionSelectedOutput.username;
                                // Protect's result is base64-encoded for storage;
                                // loadParametersFromSetting passes the stored string back through
                                // Unprotect.
                                DefaultParameters.MrxsInput.Default.MrxsInput_outputpassword = System.Convert.ToBase64String(PasswordProtection.Protect(m_connectionSelectedOutput.password));
                            }
                            else
                            {
                                DefaultParameters.MrxsInput.Default.MrxsInput_outputserver = string.Empty;
                                DefaultParameters.MrxsInput.Default.MrxsInput_outputsecureconnection = false;
                                DefaultParameters.MrxsInput.Default.MrxsInput_outputusername = string.Empty;
                                DefaultParameters.MrxsInput.Default.MrxsInput_outputpassword = string.Empty;
                            }
                            DefaultParameters.MrxsInput.Default.MrxsInput_outputtype = (int)FileType.FT_SERVER;

                            // Folder mode stores the folder id, which the next load resolves again
                            // through HandleEndConnectServer; barcode-parsed mode stores no
                            // folder.
                            if (chbxServerDirectFolder.IsChecked == true)
                            {
                                DefaultParameters.MrxsInput.Default.MrxsInput_outputservertype = (int)ServerFolderType.SFT_CCFOLDER;
                                DefaultParameters.MrxsInput.Default.MrxsInput_outputserverfolder = this.m_folderdataSelected.id;
                            }
                            else
                            {
                                DefaultParameters.MrxsInput.Default.MrxsInput_outputservertype = (int)ServerFolderType.SFT_CCBARCODEPARSE;
                            }
                        }
                        else
                        {
                            DefaultParameters.MrxsInput.Default.MrxsInput_outputtype = (int)FileType.FT_LOCAL;
                        }
                    }
                    else // tiff output session
                    {
                        // Non-MRXS output from MRXS input is always recorded as local, whatever
                        // the output boxes show.
                        DefaultParameters.MrxsInput.Default.MrxsInput_outputtype = (int)FileType.FT_LOCAL;
                    }
                    DefaultParameters.MrxsInput.Default.MrxsInput_outputformat = (int)getOutputFormat();
                    DefaultParameters.MrxsInput.Default.MrxsInput_outputfolder = getOutputFolder();
                    DefaultParameters.MrxsInput.Default.MrxsInput_transferonly = getTransferOnlyProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_deleteinput = getDeleteInputProperty();
                    // These parses throw FormatException on empty or non-numeric text; the
                    // exception goes up to the caller's catch before Save is reached, so nothing
                    // is saved to disk.
                    DefaultParameters.MrxsInput.Default.MrxsInput_maxframe = int.Parse(getMaxFrameProperty());
                    DefaultParameters.MrxsInput.Default.MrxsInput_opticalpath = int.Parse(getOpticalPathProperty());
                    DefaultParameters.MrxsInput.Default.MrxsInput_basicoffset = getBasicOffsetProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_utcbias = getUtcBiasProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_pixelaccuracy = int.Parse(getPixelAccuracyProperty());
                    DefaultParameters.MrxsInput.Default.MrxsInput_xyaccuracy = int.Parse(getXYAccuracyProperty());
                    DefaultParameters.MrxsInput.Default.MrxsInput_depthaccuracy = int.Parse(getDepthAccuracyProperty());
                    DefaultParameters.MrxsInput.Default.MrxsInput_sharedplanepos = getPlanePosSharedProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_sharedopticalref = getOpticalRefSharedProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_tilepool = int.Parse(getTilePoolProperty());
                    DefaultParameters.MrxsInput.Default.MrxsInput_tiffcompressionchange = getTiffCompressionProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_tiffcompressionrate = int.Parse(getTiffCompressionRateProperty());
                    DefaultParameters.MrxsInput.Default.MrxsInput_tiffcompressiontype = getTiffCompressionTypeProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_tiledtiffcompressiontype = getTiledTiffCompressionTypeProperty();
                    // The tiled rate is stored only for tiled JPEG (type code 0), the one type
                    // whose rate box initTiledTiffCompression enables; for other types the
                    // previous stored rate remains.
                    if (getTiledTiffCompressionTypeProperty() == 0)
                    {
                        DefaultParameters.MrxsInput.Default.MrxsInput_tiledtiffcompressionrate = int.Parse(getTiledTiffCompressionRateProperty());
                    }
                    DefaultParameters.MrxsInput.Default.MrxsInput_tiledtiffcolor = getTiledTiffColorProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_TiledTiffFileGeneration = getTiledTiffFileGenerationProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_tiffsize = getTiffTypeProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_tiffzerobasedindex = getTiffZeroBasedIndexProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_archiveannotations = getArchiveAnnotationsProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_ExportAnnotationMetadata = getExportAnnotationMetadata();
                    DefaultParameters.MrxsInput.Default.MrxsInput_TileSize = getOutputTileSizeProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_zoomlevelresolution = getZoomlevelResolutionProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_copyorganstaining = getCopyOrganStainingProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_ServerSideBarcodeParsingUseBarcode = getBarcodeParsingUseBarcodeProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_AlwaysJpegInMrxsOutput = getAlwaysJpegInMrxsOutputProperty();
                    DefaultParameters.MrxsInput.Default.MrxsInput_JpegInMrxsCompressionRate = int.Parse(getJpegInMrxsCompressionRateProperty());
                    DefaultParameters.MrxsInput.Default.MrxsInput_AnonymizeSlide = getAnonymizeSlideProperty();
                    // Persists only this input's store; Settings.Default is not written in
                    // external-call mode.
                    DefaultParameters.MrxsInput.Default.Save();
                    #endregion
                    break;

                case SlideFormat.SVS:
                    #region save AperioInput Parameters
                    // Same destination logic as the MRXS case, but without the output-format test,
                    // so a server destination is saved whatever the selected output.
                    if (chbxServerOutput.IsChecked == true)
                    {
                        if (m_connectionSelectedOutput != null)
                        {
                            DefaultParameters.AperioInput.Default.AperioInput_outputserver = m_connectionSelectedOutput.server;
                            DefaultParameters.AperioInput.Default.AperioInput_outputsecureconnection = m_connectionSelectedOutput.secure;
                            DefaultParameters.AperioInput.Default.AperioInput_outputusername = m_connectionSelectedOutput.username;
                            DefaultParameters.AperioInput.Default.AperioInput_outputpassword = System.Convert.ToBase64String(PasswordProtection.Protect(m_connectionSelectedOutput.password));
                        }
                        else
                        {
                            DefaultParameters.AperioInput.Default.AperioInput_outputserver = string.Empty;
                            DefaultParameters.AperioInput.Default.AperioInput_outputsecureconnection = false;
                            DefaultParameters.AperioInput.Default.AperioInput_outputusername = string.Empty;
                            DefaultParameters.AperioInput.Default.AperioInput_outputpassword = string.Empty;
                        }
                        DefaultParameters.AperioInput.Default.AperioInput_outputtype = (int)FileType.FT_SERVER;
                        if (chbxServerDirectFolder.IsChecked == true)
                        {
                            DefaultParameters.AperioInput.Default.AperioInput_outputservertype = (int)ServerFolderType.SFT_CCFOLDER;
                            DefaultParameters.AperioInput.Default.AperioInput_outputserverfolder = this.m_folderdataSelected.id;
                        }
                        else
                        {
                            DefaultParameters.AperioInput.Default.AperioInput_outputservertype = (int)ServerFolderType.SFT_CCBARCODEPARSE;
                        }
                    }
                    else
                    {
                        DefaultParameters.AperioInput.Default.AperioInput_outputtype = (int)FileType.FT_LOCAL;
                    }
                    DefaultParameters.AperioInput.Default.AperioInput_outputformat = (int)getOutputFormat();
                    DefaultParameters.AperioInput.Default.AperioInput_outputfolder = getOutputFolder();
                    DefaultParameters.AperioInput.Default.AperioInput_rotate = getRotateProperty();
                    DefaultParameters.AperioInput.Default.AperioInput_deleteinput = getDeleteInputProperty();
                    DefaultParameters.AperioInput.Default.AperioInput_ServerSideBarcodeParsingUseBarcode = getBarcodeParsingUseBarcodeProperty();
                    DefaultParameters.AperioInput.Default.AperioInput_AlwaysJpegInMrxsOutput = getAlwaysJpegInMrxsOutputProperty();
                    DefaultParameters.AperioInput.Default.AperioInput_JpegInMrxsCompressionRate = int.Parse(getJpegInMrxsCompressionRateProperty());
                    DefaultParameters.AperioInput.Default.AperioInput_AnonymizeSlide = getAnonymizeSlideProperty();
                    DefaultParameters.AperioInput.Default.Save();
                    #endregion
                    break;

                // NDPI input additionally saves the three color-adjustment values, read from the
                // sliders through an invariant-culture round trip.
                case SlideFormat.NDPI:
                    #region save HamamatsuInput Parameters
                    if (chbxServerOutput.IsChecked == true)
                    {
                        if (m_connectionSelectedOutput != null)
                        {
                            DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputserver = m_connectionSelectedOutput.server;
                            DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputsecureconnection = m_connectionSelectedOutput.secure;
                            DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputusername = m_connectionSelectedOutput.username;
                            DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputpassword = System.Convert.ToBase64String(PasswordProtection.Protect(m_connectionSelectedOutput.password));
                        }
                        else
                        {
                            DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputserver = string.Empty;
                            DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputsecureconnection = false;
                            DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputusername = string.Empty;
                            DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputpassword = string.Empty;
                        }
                        DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputtype = (int)FileType.FT_SERVER;
                        if (chbxServerDirectFolder.IsChecked == true)
                        {
                            DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputservertype = (int)ServerFolderType.SFT_CCFOLDER;
                            DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputserverfolder = this.m_folderdataSelected.id;
                        }
                        else
                        {
                            DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputservertype = (int)ServerFolderType.SFT_CCBARCODEPARSE;
                        }
                    }
                    else
                    {
                        DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputtype = (int)FileType.FT_LOCAL;
                    }
                    DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputformat = (int)getOutputFormat();
                    DefaultParameters.HamamatsuInput.Default.HamamatsuInput_outputfolder = getOutputFolder();
                    DefaultParameters.HamamatsuInput.Default.HamamatsuInput_hamamatsubrightness = getHamamatsuBrightnessProperty();
                    DefaultParameters.HamamatsuInput.Default.HamamatsuInput_hamamatsucontrast = getHamamatsuContrastProperty();
                    DefaultParameters.HamamatsuInput.Default.HamamatsuInput_hamamatsugamma = getHamamatsuGammaProperty();
                    DefaultParameters.HamamatsuInput.Default.HamamatsuInput_rotate = getRotateProperty();
                    DefaultParameters.HamamatsuInput.Default.HamamatsuInput_deleteinput = getDeleteInputProperty();
                    DefaultParameters.HamamatsuInput.Default.HamamatsuInput_ServerSideBarcodeParsingUseBarcode = getBarcodeParsingUseBarcodeProperty();
                    DefaultParameters.HamamatsuInput.Default.HamamatsuInput_AlwaysJpegInMrxsOutput = getAlwaysJpegInMrxsOutputProperty();
                    DefaultParameters.HamamatsuInput.Default.HamamatsuInput_JpegInMrxsCompressionRate = int.Parse(getJpegInMrxsCompressionRateProperty());
                    DefaultParameters.HamamatsuInput.Default.HamamatsuInput_AnonymizeSlide = getAnonymizeSlideProperty();
                    DefaultParameters.HamamatsuInput.Default.Save();
                    #endregion
                    break;

                // ROCHE input saves no anonymize value, matching the restore side, which doesn't
                // set one for this input either.
                case SlideFormat.ROCHE:
                    #region save RocheInput Parameters
                    if (chbxServerOutput.IsChecked == true)
                    {
                        if (m_connectionSelectedOutput != null)
                        {
                            DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputserver = m_connectionSelectedOutput.server;
                            DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputsecureconnection = m_connectionSelectedOutput.secure;
                            DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputusername = m_connectionSelectedOutput.username;
                            DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputpassword = System.Convert.ToBase64String(PasswordProtection.Protect(m_connectionSelectedOutput.password));
                        }
                        else
                        {
                            DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputserver = string.Empty;
                            DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputsecureconnection = false;
                            DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputusername = string.Empty;
                            DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputpassword = string.Empty;
                        }
                        DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputtype = (int)FileType.FT_SERVER;
                        if (chbxServerDirectFolder.IsChecked == true)
                        {
                            DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputservertype = (int)ServerFolderType.SFT_CCFOLDER;
                            DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputserverfolder = this.m_folderdataSelected.id;
                        }
                        else
                        {
                            DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputservertype = (int)ServerFolderType.SFT_CCBARCODEPARSE;
                        }
                    }
                    else
                    {
                        DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputtype = (int)FileType.FT_LOCAL;
                    }
                    DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputformat = (int)getOutputFormat();
                    DefaultParameters.RocheTiffInput.Default.RocheTiffInput_outputfolder = getOutputFolder();
                    DefaultParameters.RocheTiffInput.Default.RocheTiffInput_deleteinput = getDeleteInputProperty();
                    DefaultParameters.RocheTiffInput.Default.RocheTiffInput_ServerSideBarcodeParsingUseBarcode = getBarcodeParsingUseBarcodeProperty();
                    DefaultParameters.RocheTiffInput.Default.RocheTiffInput_AlwaysJpegInMrxsOutput = getAlwaysJpegInMrxsOutputProperty();
                    DefaultParameters.RocheTiffInput.Default.RocheTiffInput_JpegInMrxsCompressionRate = int.Parse(getJpegInMrxsCompressionRateProperty());
                    DefaultParameters.RocheTiffInput.Default.Save();
                    #endregion
                    break;

                case SlideFormat.TIFF:
                    #region save Tiff Parameters
                    if (chbxServerOutput.IsChecked == true)
                    {
                        if (m_connectionSelectedOutput != null)
                        {
                            DefaultParameters.TiffInput.Default.TiffInput_outputserver = m_connectionSelectedOutput.server;
                            DefaultParameters.TiffInput.Default.TiffInput_outputsecureconnection = m_connectionSelectedOutput.secure;
                            DefaultParameters.TiffInput.Default.TiffInput_outputusername = m_connectionSelectedOutput.username;
                            DefaultParameters.TiffInput.Default.TiffInput_outputpassword = System.Convert.ToBase64String(PasswordProtection.Protect(m_connectionSelectedOutput.password));
                        }
                        else
                        {
                            DefaultParameters.TiffInput.Default.TiffInput_outputserver = string.Empty;
                            DefaultParameters.TiffInput.Default.TiffInput_outputsecureconnection = false;
                            DefaultParameters.TiffInput.Default.TiffInput_outputusername = string.Empty;
                            DefaultParameters.TiffInput.Default.TiffInput_outputpassword = string.Empty;
                        }
                        DefaultParameters.TiffInput.Default.TiffInput_outputtype = (int)FileType.FT_SERVER;
                        if (chbxServerDirectFolder.IsChecked == true)
                        {
                            DefaultParameters.TiffInput.Default.TiffInput_outputservertype = (int)ServerFolderType.SFT_CCFOLDER;
                            DefaultParameters.TiffInput.Default.TiffInput_outputserverfolder = this.m_folderdataSelected.id;
                        }
                        else
                        {
                            DefaultParameters.TiffInput.Default.TiffInput_outputservertype = (int)ServerFolderType.SFT_CCBARCODEPARSE;
                        }
                    }
                    else
                    {
                        DefaultParameters.TiffInput.Default.TiffInput_outputtype = (int)FileType.FT_LOCAL;
                    }
                    DefaultParameters.TiffInput.Default.TiffInput_outputformat = (int)getOutputFormat();
                    DefaultParameters.TiffInput.Default.TiffInput_outputfolder = getOutputFolder();
                    DefaultParameters.TiffInput.Default.TiffInput_deleteinput = getDeleteInputProperty();
                    // Resolutions are parsed with the current culture, the culture that
                    // checkResolution validates with and that setXResolutionProperty formats with,
                    // so a decimal comma round-trips where the culture uses one.
                    DefaultParameters.TiffInput.Default.TiffInput_xresolution = double.Parse(getXResolutionProperty(), System.Globalization.CultureInfo.CurrentCulture);
                    DefaultParameters.TiffInput.Default.TiffInput_yresolution = double.Parse(getYResolutionProperty(), System.Globalization.CultureInfo.CurrentCulture);
                    DefaultParameters.TiffInput.Default.TiffInput_ServerSideBarcodeParsingUseBarcode = getBarcodeParsingUseBarcodeProperty();
                    DefaultParameters.TiffInput.Default.TiffInput_AlwaysJpegInMrxsOutput = getAlwaysJpegInMrxsOutputProperty();
                    DefaultParameters.TiffInput.Default.TiffInput_JpegInMrxsCompressionRate = int.Parse(getJpegInMrxsCompressionRateProperty());
                    
                    DefaultParameters.TiffInput.Default.Save();
                    #endregion
                    break;
                // JPG input saves into the ImageInput store with the same fields and resolution
                // parsing as TIFF input.
                case SlideFormat.JPG:
                    #region save jpg Parameters
                    if (chbxServerOutput.IsChecked == true)
                    {
                        if (m_connectionSelectedOutput != null)
                        {
                            DefaultParameters.ImageInput.Default.ImageInput_outputserver = m_connectionSelectedOutput.server;
                            DefaultParameters.ImageInput.Default.ImageInput_outputsecureconnection = m_connectionSelectedOutput.secure;
                            DefaultParameters.ImageInput.Default.ImageInput_outputusername = m_connectionSelectedOutput.username;
                            DefaultParameters.ImageInput.Default.ImageInput_outputpassword = System.Convert.ToBase64String(PasswordProtection.Protect(m_connectionSelectedOutput.password));
                        }
                        else
                        {
                            DefaultParameters.ImageInput.Default.ImageInput_outputserver = string.Empty;
                            DefaultParameters.ImageInput.Default.ImageInput_outputsecureconnection = false;
                            DefaultParameters.ImageInput.Default.ImageInput_outputusername = string.Empty;
                            DefaultParameters.ImageInput.Default.ImageInput_outputpassword = string.Empty;
                        }
                        DefaultParameters.ImageInput.Default.ImageInput_outputtype = (int)FileType.FT_SERVER;
                        if (chbxServerDirectFolder.IsChecked == true)
                        {
                            DefaultParameters.ImageInput.Default.ImageInput_outputservertype = (int)ServerFolderType.SFT_CCFOLDER;
                            DefaultParameters.ImageInput.Default.ImageInput_outputserverfolder = this.m_folderdataSelected.id;
                        }
                        else
                        {
                            DefaultParameters.ImageInput.Default.ImageInput_outputservertype = (int)ServerFolderType.SFT_CCBARCODEPARSE;
                        }
                    }
                    else
                    {
                        DefaultParameters.ImageInput.Default.ImageInput_outputtype = (int)FileType.FT_LOCAL;
                    }
                    DefaultParameters.ImageInput.Default.ImageInput_outputformat = (int)getOutputFormat();
                    DefaultParameters.ImageInput.Default.ImageInput_outputfolder = getOutputFolder();
                    DefaultParameters.ImageInput.Default.ImageInput_deleteinput = getDeleteInputProperty();
                    DefaultParameters.ImageInput.Default.ImageInput_xresolution = double.Parse(getXResolutionProperty(), System.Globalization.CultureInfo.CurrentCulture);
                    DefaultParameters.ImageInput.Default.ImageInput_yresolution = double.Parse(getYResolutionProperty(), System.Globalization.CultureInfo.CurrentCulture);
                    DefaultParameters.ImageInput.Default.ImageInput_ServerSideBarcodeParsingUseBarcode = getBarcodeParsingUseBarcodeProperty();
                    DefaultParameters.ImageInput.Default.ImageInput_AlwaysJpegInMrxsOutput = getAlwaysJpegInMrxsOutputProperty();
                    DefaultParameters.ImageInput.Default.ImageInput_JpegInMrxsCompressionRate = int.Parse(getJpegInMrxsCompressionRateProperty());
                    
                    DefaultParameters.ImageInput.Default.Save();
                    #endregion
                    break;

            }
        }
        /// <summary>
        /// Writes the dialog's switches back into an edited Command; btnSaveEditSwitches_Click, the
        /// caller shown here, sets the destination fields afterwards and runs checkSwitches(false)
        /// first. Values whose box is disabled or whose checks don't apply are skipped, so the
        /// command keeps its previous value for them.
        /// </summary>
        public void saveParametersToCommand(Command c)
        {
            c.swTiffCompressionChange = getTiffCompressionProperty();
            c.swTiffCompressionType = getTiffCompressionTypeProperty();
            // A rate is taken only where its box is enabled (the TIFF rate for JPEG alone), which
            // is where the checks judge it; otherwise the job keeps its rate.
            if (switchTiffCompressionRate.IsEnabled && getTiffCompressionTypeProperty() == 3)
            {
                // The type code 3 is what getTiffCompressionTypeProperty returns for the JPEG
                // item.
                c.swTiffCompressionRate = int.Parse(getTiffCompressionRateProperty());
            }
            // The tiled type is always copied; an empty or unknown selection arrives as 0, the
            // same code as the JPEG item.
            c.swTiledTiffCompressionType = getTiledTiffCompressionTypeProperty();
            if (switchTiledTiffCompressionRate.IsEnabled)
            {
                // initTiledTiffCompression enables this box only while the tiled JPEG item is
                // selected.
                c.swTiledTiffCompressionRate = int.Parse(getTiledTiffCompressionRateProperty());
            }
            c.swTiledTiffColor = getTiledTiffColorProperty();
            c.swTiledTiffFileGeneration = getTiledTiffFileGenerationProperty();
            c.swTiffType = getTiffTypeProperty();
            c.swTiffZeroBasedIndex = getTiffZeroBasedIndexProperty();
            c.swHamaBrightness = getHamamatsuBrightnessProperty();
            c.swHamaContrast = getHamamatsuContrastProperty();
            c.swHamaGamma = getHamamatsuGammaProperty();

            c.swOutputTileSize = getOutputTileSizeProperty();

            c.swRotate = getRotateProperty();
            c.swTransferOnly = getTransferOnlyProperty();
            c.swDeleteInput = getDeleteInputProperty();
            // The DICOM values are checked, and so taken, only for DICOM output.
            if (getOutputFormat() == SlideFormat.DICOM)
            {
                c.swDicomMaxFrame = int.Parse(getMaxFrameProperty());
                c.swDicomOpticalPath = int.Parse(getOpticalPathProperty());
                c.swDicomBasicOffset = getBasicOffsetProperty();
                c.swDicomPixelAcc = int.Parse(getPixelAccuracyProperty());
                c.swDicomXYAcc = int.Parse(getXYAccuracyProperty());
                c.swDicomDepthAcc = int.Parse(getDepthAccuracyProperty());
                c.swDicomPlanePos = getPlanePosSharedProperty();
                c.swDicomOpticalRef = getOpticalRefSharedProperty();
                c.swDicomTilePool = int.Parse(getTilePoolProperty());
            }
            // The UTC bias comes from a slider, so it needs no parsing and is copied for every
            // output format.
            c.swDicomUtcBias = getUtcBiasProperty();
            // Parsed with the current culture, like the check and the setters; checkSwitches
            // validates these boxes only for TIFF and JPG input.
            c.swXResolution = double.Parse(getXResolutionProperty(), System.Globalization.CultureInfo.CurrentCulture);
            c.swYResolution = double.Parse(getYResolutionProperty(), System.Globalization.CultureInfo.CurrentCulture);
            c.swArchiveAnnotations = getArchiveAnnotationsProperty();
            c.swExportAnnotationMetadata = getExportAnnotationMetadata();
            c.swZoomlevelResolution = getZoomlevelResolutionProperty();
            c.swCopyOrganStaining = getCopyOrganStainingProperty();
            c.swAlwaysJpegInMrxsOutput = getAlwaysJpegInMrxsOutputProperty();
            // Enabled only while switchJpegCompressionInMrxs is checked, by that box's Checked and
            // Unchecked handlers.
            if (switchJpegCompressionInMrxsRate.IsEnabled)
            {
                c.swJpegInMrxsCompressionRate = int.Parse(getJpegInMrxsCompressionRateProperty());
            }
            c.swAnonymizeSlide = getAnonymizeSlideProperty();
        }
        private string CreateServerDisplayName(string strServerName, bool bSecureConnection)
        {
            if (strServerName == string.Empty)
            {
                return string.Empty;
            }
            return ((bSecureConnection) ? "https://" : "http://") + strServerName;
        }

        /// <summary>
        /// Selects the combo item whose value string matches the format. Formats without an item
        /// (NDPI, JPG, NOT_IMPLEMENTED) match no case and leave the selection unchanged. Once the
        /// Loaded handler has subscribed switchOutputFormat_SelectionChanged, a change made here
        /// also re-runs the visibility and default logic.
        /// </summary>
        public void setOutputFormatProperty(SlideFormat prop)
        {
            switch (prop)
            {
                case SlideFormat.MRXS:
                    switchOutputFormat.SelectedValue = "outMrxs";
                    break;
                case SlideFormat.DICOM:
                    switchOutputFormat.SelectedValue = "outDicom";
                    break;
                case SlideFormat.ROCHE:
                    switchOutputFormat.SelectedValue = "outRoche";
                    break;
                case SlideFormat.SVS:
                    switchOutputFormat.SelectedValue = "outAperio";
                    break;
                case SlideFormat.TIFF:
                    switchOutputFormat.SelectedValue = "outTiledTiff";
                    break;
            }
        }
        /// <summary>
        /// WPF range controls coerce Value into their Minimum..Maximum range, so an out-of-range
        /// stored value ends up at the nearest limit; the ValueChanged handler updates the label.
        /// </summary>
        public void setHamamatsuBrightnessProperty(double prop)
        {
            switchBrightness.Value = prop;
        }
        public void setHamamatsuContrastProperty(double prop)
        {
            switchContrast.Value = prop;
        }
        public void setHamamatsuGammaProperty(double prop)
        {
            switchGamma.Value = prop;
        }
        /// <summary>
        /// Equivalent to assigning prop to IsChecked; a change raises the box's Checked or
        /// Unchecked event, so any handler attached to it runs.
        /// </summary>
        public void setRotateProperty(bool prop)
        {
            if (prop)
            {
                switchRotate.IsChecked = true;
            }
            else
            {
                switchRotate.IsChecked = false;
            }
        }
        /// <summary>
        /// Changing this box raises its Checked or Unchecked event, which the handlers below turn
        /// into HandleTransferOnlyChecked, locking or unlocking the archive and MRXS JPEG options.
        /// </summary>
        public void setTransferOnlyProperty(bool prop)
        {
            if (prop)
            {
                switchTransferOnly.IsChecked = true;
            }
            else
            {
                switchTransferOnly.IsChecked = false;
            }
        }
        /// <summary>
        /// The delete-input flag is restored even where the delete switch is hidden; its visibility
        /// is decided separately by setSwitchesVisibility and the constructor.
        /// </summary>
        public void setDeleteInputProperty(bool prop)
        {
            if (prop)
            {
                switchDelete.IsChecked = true;
            }
            else
            {
                switchDelete.IsChecked = false;
            }
        }
        /// <summary>
        /// The DICOM numeric values live in text boxes as strings; the check methods read them back
        /// with int.TryParse and the save paths with int.Parse.
        /// </summary>
        public void setMaxFrameProperty(int prop)
        {
            switchDicomMaxFrameNumber.Text = prop.ToString();
        }
        public void setOpticalPathProperty(int prop)
        {
            switchDicomOpticalPathPerFrame.Text = prop.ToString();
        }
        public void setBasicOffsetProperty(bool prop)
        {
            if (prop)
            {
                switchDicomBasicOffsetTable.IsChecked = true;
            }
            else
            {
                switchDicomBasicOffsetTable.IsChecked = false;
            }
        }
        /// <summary>
        /// The UTC bias is a slider, unlike the other DICOM values, and its ValueChanged handler
        /// formats the label with an explicit sign.
        /// </summary>
        public void setUtcBiasProperty(int prop)
        {
            switchDicomUtcBias.Value = prop;
        }
        public void setPixelAccuracyProperty(int prop)
        {
            switchDicomPixelSizeAccuracy.Text = prop.ToString();
        }
        public void setXYAccuracyProperty(int prop)
        {
            switchDicomXYAccuracy.Text = prop.ToString();
        }
        public void setDepthAccuracyProperty(int prop)
        {
            switchDicomDepthAccuracy.Text = prop.ToString();
        }
        /// <summary>
        /// Like the other bool setters, it sets IsChecked to prop in either branch; a change raises
        /// the box's Checked or Unchecked event.
        /// </summary>
        public void setPlanePosSharedProperty(bool prop)
        {
            if (prop)
            {
                switchDicomPlanePosShared.IsChecked = true;
            }
            else
            {
                switchDicomPlanePosShared.IsChecked = false;
            }
        }
        public void setOpticalRefSharedProperty(bool prop)
        {
            if (prop)
            {
                switchDicomOpticalRefShared.IsChecked = true;
            }
            else
            {
                switchDicomOpticalRefShared.IsChecked = false;
            }
        }
        /// <summary>
        /// The tile pool value is stored as text; checkDicomTilePoolSize later accepts 2048 to
        /// 500000 for DICOM output.
        /// </summary>
        public void setTilePoolProperty(int prop)
        {
            switchDicomTilePoolSize.Text = prop.ToString();
        }
        /// <summary>
        /// Ticking this box after the Loaded handler has run also expands the compression group,
        /// through switchTiffCompression_Checked.
        /// </summary>
        public void setTiffCompressionProperty(bool prop)
        {
            if (prop)
            {
                switchTiffCompression.IsChecked = true;
            }
            else
            {
                switchTiffCompression.IsChecked = false;
            }
        }
        /// <summary>
        /// Maps a stored code to a combo value: 0 sets the value to an empty string, 1 selects the
        /// BMP item and 3 the JPEG item. Code 2 and any other number leave the selection unchanged.
        /// getTiffCompressionTypeProperty maps back the same way but returns 0 whenever compression
        /// is switched off.
        /// </summary>
        public void setTiffCompressionTypeProperty(int prop)
        {
            switch (prop)
            {
                case 0:
                    switchTiffCompressionType.SelectedValue = "";
                    break;
                case 1:
                    switchTiffCompressionType.SelectedValue = "tiffCompressionBmp";
                    break;
                case 2:
                    break;
                case 3:
                    switchTiffCompressionType.SelectedValue = "tiffCompressionJpeg";
                    break;
            }
        }
        public void setTiffCompressionRateProperty(int prop)
        {
            switchTiffCompressionRate.Text = prop.ToString();
        }
        /// <summary>
        /// Codes 0 to 4 map to the five tiled compression items in the same order that
        /// getTiledTiffCompressionTypeProperty uses, so a stored value round-trips; other codes
        /// leave the selection unchanged.
        /// </summary>
        public void setTiledTiffCompressionTypeProperty(int prop)
        {
            switch (prop)
            {
                case 0:
                    switchTiledTiffCompressionType.SelectedValue = "tiledtiffCompressionJpeg";
                    break;
                case 1:
                    switchTiledTiffCompressionType.SelectedValue = "tiledtiffCompressionCompressed8bit";
                    break;
                case 2:
                    switchTiledTiffCompressionType.SelectedValue = "tiledtiffCompressionCompressedNative";
                    break;
                case 3:
                    switchTiledTiffCompressionType.SelectedValue = "tiledtiffCompressionUncompressed8bit";
                    break;
                case 4:
                    switchTiledTiffCompressionType.SelectedValue = "tiledtiffCompressionUncompressedNative";
                    break;
            }
        }
        /// <summary>
        /// The rate is stored as text; checkTiledTiffCompressionRate accepts 1..100 for tiled JPEG
        /// and 0..100 for the other types.
        /// </summary>
        public void setTiledTiffCompressionRateProperty(int prop)
        {
            switchTiledTiffCompressionRate.Text = prop.ToString();
        }
        /// <summary>
        /// Only 1 selects grayscale; 0 and every other value select RGB, matching
        /// getTiledTiffColorProperty, which returns 1 only while grayscale is checked.
        /// </summary>
        public void setTiledTiffColorProperty(int prop)
        {
            if (prop == 1)
            {
                switchTiledTiffColorGrayscale.IsChecked = true;
            }
            else
            {
                switchTiledTiffColorRGB.IsChecked = true;
            }
        }
        /// <summary>
        /// Only 256, 512 and 1024 have items; any other stored size, including 0, falls back to the
        /// 256 item, the same fallback the getter uses.
        /// </summary>
        public void setOutputTileSizeProperty(int prop)
        {
            switch (prop)
            {
                case 256:
                    switchTileSize.SelectedValue = "tilesize256x256";
                    break;
                case 512:
                    switchTileSize.SelectedValue = "tilesize512x512";
                    break;
                case 1024:
                    switchTileSize.SelectedValue = "tilesize1024x1024";
                    break;
                default:
                    switchTileSize.SelectedValue = "tilesize256x256";
                    break;
            }
        }
        /// <summary>
        /// -1 selects automatic, 0 simple TIFF and 1 big TIFF; other values leave the selection as
        /// it is, whereas the getter maps an unknown selection to -1.
        /// </summary>
        public void setTiffTypeProperty(int prop)
        {
            switch (prop)
            {
                case -1:
                    switchTiffType.SelectedValue = "tiffTypeAutomatic";
                    break;
                case 0:
                    switchTiffType.SelectedValue = "tiffTypeSimpleTiff";
                    break;
                case 1:
                    switchTiffType.SelectedValue = "tiffTypeBigTiff";
                    break;
            }
        }
        public void setTiffZeroBasedIndexProperty(bool prop)
        {
            if (prop)
            {
                switchTiffZeroBasedIndex.IsChecked = true;
            }
            else
            {
                switchTiffZeroBasedIndex.IsChecked = false;
            }
        }
        /// <summary>
        /// Formatted with the current culture, so checkResolution and the save paths, which parse
        /// with the same culture, read it back. For example, 0.25 shows as "0,25" under a culture
        /// with a decimal comma.
        /// </summary>
        public void setXResolutionProperty(double prop)
        {
            switchXResolution.Text = prop.ToString();
        }
        public void setYResolutionProperty(double prop)
        {
            switchYResolution.Text = prop.ToString();
        }
        public void setArchiveAnnotationsProperty(bool prop)
        {
            if (prop)
            {
                switchArchiveAnnotations.IsChecked = true;
            }
            else
            {
                switchArchiveAnnotations.IsChecked = false;
            }
        }
        public void setExportAnnotationMetadata(bool prop)
        {
            switchExportAnnotationMetadata.IsChecked = prop;
        }
        /// <summary>
        /// The stored value is used as an index into the ten-entry zoom list; it only selects an
        /// item once getZoomlevels or loadParametersFromSetting has set ItemsSource.
        /// </summary>
        public void setZoomlevelResolutionProperty(int prop)
        {
            this.switchZoomlevel.SelectedIndex = prop;
        }
        public void setCopyOrganStainingProperty(bool prop)
        {
            if (prop)
            {
                switchCopyOrganStaining.IsChecked = true;
            }
            else
            {
                switchCopyOrganStaining.IsChecked = false;
            }
        }
        /// <summary>
        /// The two naming boxes work as a pair: true checks the barcode box and false checks the
        /// slide-name box. getBarcodeParsingUseBarcodeProperty reads only the barcode box.
        /// </summary>
        public void setBarcodeParsingUseBarcodeProperty(bool prop)
        {
            if (prop)
            {
                this.chbxServerUseBarcode.IsChecked = true;
            }
            else
            {
                this.chbxServerUseSlideName.IsChecked = true;
            }
        }
        /// <summary>
        /// 0 selects channel-wise and 1 pseudo-colorized generation; other values leave the
        /// selection unchanged. A change fires the selection handler that enables or disables the
        /// color group.
        /// </summary>
        public void setTiledTiffFileGenerationProperty(int prop)
        {
            switch (prop)
            {
                case 0:
                    this.switchTiledTiffFileGeneration.SelectedValue = "tiledtiffFileGenerationChannelWise";
                    break;
                case 1:
                    this.switchTiledTiffFileGeneration.SelectedValue = "tiledtiffFileGenerationPseudoColorized";
                    break;
            }
        }
        /// <summary>
        /// Checking or unchecking fires this box's handlers, which show or hide the MRXS JPEG rate
        /// and lock or unlock transfer-only.
        /// </summary>
        public void setAlwaysJpegInMrxsOutputProperty(bool prop)
        {
            this.switchJpegCompressionInMrxs.IsChecked = prop;
        }
        /// <summary>
        /// Concatenating with "" formats the int the same way ToString() does.
        /// </summary>
        public void setJpegInMrxsCompressionRateProperty(int prop)
        {
            this.switchJpegCompressionInMrxsRate.Text = "" + prop;
        }
        public void setAnonymizeSlideProperty(bool prop)
        {
            this.switchAnonymizeSlide.IsChecked = prop;
        }


        /// <summary>
        /// Formats the slider value with the current culture, turns a decimal comma into a point
        /// and parses the result with the invariant culture. For example, 1.5 under a comma culture
        /// becomes "1,5", then "1.5", then 1.5 again.
        /// </summary>
        public double getHamamatsuBrightnessProperty()
        {
            return double.Parse(switchBrightness.Value.ToString().Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
        }
        public double getHamamatsuContrastProperty()
        {
            return double.Parse(switchContrast.Value.ToString().Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
        }
        public double getHamamatsuGammaProperty()
        {
            return double.Parse(switchGamma.Value.ToString().Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Casting IsChecked to bool throws InvalidOperationException if it is null, which only
        /// happens for an indeterminate three-state box; the cast-based getters below share this
        /// behavior.
        /// </summary>
        public bool getRotateProperty()
        {
            return (bool)switchRotate.IsChecked;
        }
        public bool getTransferOnlyProperty()
        {
            return (bool)switchTransferOnly.IsChecked;
        }
        public bool getDeleteInputProperty()
        {
            return (bool)switchDelete.IsChecked;
        }
        /// <summary>
        /// Returns the raw text, so each caller chooses how to parse it: checkDicomFrameNumber uses
        /// TryParse, while the save paths use int.Parse.
        /// </summary>
        public string getMaxFrameProperty()
        {
            return switchDicomMaxFrameNumber.Text;
        }
        public string getOpticalPathProperty()
        {
            return switchDicomOpticalPathPerFrame.Text;
        }
        public bool getBasicOffsetProperty()
        {
            return (bool)switchDicomBasicOffsetTable.IsChecked;
        }
        /// <summary>
        /// The slider's double value is truncated toward zero by the int cast, for example 2.7
        /// becomes 2.
        /// </summary>
        public int getUtcBiasProperty()
        {
            return (int)switchDicomUtcBias.Value;
        }
        public string getPixelAccuracyProperty()
        {
            return switchDicomPixelSizeAccuracy.Text;
        }
        public string getXYAccuracyProperty()
        {
            return switchDicomXYAccuracy.Text;
        }
        public string getDepthAccuracyProperty()
        {
            return switchDicomDepthAccuracy.Text;
        }
        public bool getPlanePosSharedProperty()
        {
            return (bool)switchDicomPlanePosShared.IsChecked;
        }
        public bool getOpticalRefSharedProperty()
        {
            return (bool)switchDicomOpticalRefShared.IsChecked;
        }
        public string getTilePoolProperty()
        {
            return switchDicomTilePoolSize.Text;
        }
        public bool getTiffCompressionProperty()
        {
            return (bool)switchTiffCompression.IsChecked;
        }
        /// <summary>
        /// Returns 0 when compression is off, when nothing is selected, or when the selection is
        /// unknown, so 0 means "no usable type". checkTiffCompressionType rejects that value while
        /// compression is on. BMP gives 1 and JPEG gives 3; this getter never returns 2.
        /// </summary>
        public int getTiffCompressionTypeProperty()
        {
            if (getTiffCompressionProperty())
            {
                if (switchTiffCompressionType.SelectedValue != null)
                {
                    switch (switchTiffCompressionType.SelectedValue.ToString())
                    {
                        case "tiffCompressionBmp":
                            {
                                return 1;
                            }
                        case "tiffCompressionJpeg":
                            {
                                return 3;
                            }
                        default:
                            {
                                return 0;
                            }
                    }
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return 0;
            }
        }
        public string getTiffCompressionRateProperty()
        {
            return switchTiffCompressionRate.Text;
        }
        /// <summary>
        /// Maps the five tiled items to 0..4 in setter order. An empty or unknown selection also
        /// gives 0, the same code as the JPEG item, so the save paths and the rate check treat it
        /// like JPEG.
        /// </summary>
        public int getTiledTiffCompressionTypeProperty()
        {
            if (switchTiledTiffCompressionType.SelectedValue != null)
            {
                switch (switchTiledTiffCompressionType.SelectedValue.ToString())
                {
                    case "tiledtiffCompressionJpeg":
                        {
                            return 0;
                        }
                    case "tiledtiffCompressionCompressed8bit":
                        {
                            return 1;
                        }
                    case "tiledtiffCompressionCompressedNative":
                        {
                            return 2;
                        }
                    case "tiledtiffCompressionUncompressed8bit":
                        {
                            return 3;
                        }
                    case "tiledtiffCompressionUncompressedNative":
                        {
                            return 4;
                        }
                    default:
                        {
                            return 0;
                        }
                }
            }
            else
            {
                return 0;
            }
        }
        public string getTiledTiffCompressionRateProperty()
        {
            return switchTiledTiffCompressionRate.Text;
        }
        /// <summary>
        /// Unchecked grayscale means RGB and gives 0; the cast throws only if the grayscale box is
        /// indeterminate.
        /// </summary>
        public int getTiledTiffColorProperty()
        {
            if ((bool)switchTiledTiffColorGrayscale.IsChecked)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads the selected item's value string; an unknown value gives 256, the same fallback
        /// setOutputTileSizeProperty uses.
        /// </summary>
        public int getOutputTileSizeProperty()
        {
            switch (switchTileSize.SelectedValue.ToString())
            {
                case "tilesize256x256":
                {
                    return 256;
                }
                case "tilesize512x512":
                {
                    return 512;
                }
                case "tilesize1024x1024":
                {
                    return 1024;
                }
                default:
                {
                    return 256;
                }
            }
        }
        /// <summary>
        /// Unknown values give -1, the automatic type, the same code as the automatic item.
        /// </summary>
        public int getTiffTypeProperty()
        {
            switch (switchTiffType.SelectedValue.ToString())
            {
                case "tiffTypeAutomatic":
                {
                    return -1;
                }
                case "tiffTypeSimpleTiff":
                {
                    return 0;
                }
                case "tiffTypeBigTiff":
                {
                    return 1;
                }
                default:
                {
                    return -1;
                }
            }
        }
        public bool getTiffZeroBasedIndexProperty()
        {
            return (bool)switchTiffZeroBasedIndex.IsChecked;
        }
        public string getXResolutionProperty()
        {
            return switchXResolution.Text;
        }
        public string getYResolutionProperty()
        {
            return switchYResolution.Text;
        }
        public bool getArchiveAnnotationsProperty()
        {
            return (bool)switchArchiveAnnotations.IsChecked;
        }
        public bool getExportAnnotationMetadata()
        {
            return (bool)switchExportAnnotationMetadata.IsChecked;
        }
        /// <summary>
        /// The index equals the zoom level because the list is built in level order; with no
        /// selection, WPF reports -1.
        /// </summary>
        public int getZoomlevelResolutionProperty()
        {
            return this.switchZoomlevel.SelectedIndex;
        }
        public bool getCopyOrganStainingProperty()
        {
            return (bool)switchCopyOrganStaining.IsChecked;
        }
        /// <summary>
        /// Comparing with true makes a null IsChecked count as false instead of throwing, unlike
        /// the cast-based getters above.
        /// </summary>
        public bool getBarcodeParsingUseBarcodeProperty()
        {
            if (true == this.chbxServerUseBarcode.IsChecked)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Unknown values give 0, the channel-wise code.
        /// </summary>
        public int getTiledTiffFileGenerationProperty()
        {
            switch (switchTiledTiffFileGeneration.SelectedValue.ToString())
            {
                case "tiledtiffFileGenerationChannelWise":
                    {
                        return 0;
                    }
                case "tiledtiffFileGenerationPseudoColorized":
                    {
                        return 1;
                    }
                default:
                    {
                        return 0;
                    }
            }
        }
        public bool getAlwaysJpegInMrxsOutputProperty()
        {
            if (true == this.switchJpegCompressionInMrxs.IsChecked)
            {
                return true;
            }
            return false;
        }
        public string getJpegInMrxsCompressionRateProperty()
        {
            return this.switchJpegCompressionInMrxsRate.Text;
        }
        public bool getAnonymizeSlideProperty()
        {
            if (true == this.switchAnonymizeSlide.IsChecked)
            {
                return true;
            }
            return false;
        }


        //Initialize parameters from setting
        public void initDefaultParameters(SlideFormat input)
        {
            // In external-call mode this loads the input format's DefaultParameters store and then
            // reapplies visibility for the output format the load selected. In normal mode it
            // fills the switches from the application-wide Settings.Default, leaving the output
            // format, destination and zoom selection untouched.
            if (this.m_bExternalCallMode)
            {
                this.loadParametersFromSetting(input);
                // Visibility runs after the load, because the stored output format set during the
                // load decides which groups appear.
                setSwitchesVisibility(input, this.getOutputFormat(), false);
            }
            else
            {
                // These are the last values saved through saveDefaultParameters, so "restore
                // defaults" in normal mode returns to the last saved state rather than to fixed
                // values.
                setHamamatsuBrightnessProperty(Settings.Default.HamamatsuBrightness);
                setHamamatsuContrastProperty(Settings.Default.HamamatsuContrast);
                setHamamatsuGammaProperty(Settings.Default.HamamatsuGamma);
                setRotateProperty(Settings.Default.Rotate);
                setTransferOnlyProperty(Settings.Default.TransferOnly);
                setMaxFrameProperty(Settings.Default.DicomMaxFrame);
                setOpticalPathProperty(Settings.Default.DicomOpticalPath);
                setBasicOffsetProperty(Settings.Default.DicomBasicOffset);
                setUtcBiasProperty(Settings.Default.DicomUtcBias);
                setPixelAccuracyProperty(Settings.Default.DicomPixelAccuracy);
                setXYAccuracyProperty(Settings.Default.DicomXYAccuracy);
                setDepthAccuracyProperty(Settings.Default.DicomDepthAccuracy);
                setPlanePosSharedProperty(Settings.Default.DicomSharedPlanePos);
                setOpticalRefSharedProperty(Settings.Default.DicomSharedOpticalRef);
                setTilePoolProperty(Settings.Default.DicomTilePool);
                setTiffCompressionProperty(Settings.Default.TiffCompressionChange);
                setTiffCompressionTypeProperty(Settings.Default.TiffCompressionType);
                setTiffCompressionRateProperty(Settings.Default.TiffCompressionRate);
                setTiledTiffCompressionTypeProperty(Settings.Default.TiledTiffCompressionType);
                setTiledTiffCompressionRateProperty(Settings.Default.TiledTiffCompressionRate);
                setTiledTiffColorProperty(Settings.Default.TiledTiffColor);
                setTiffTypeProperty(Settings.Default.TiffType);
                setTiffZeroBasedIndexProperty(Settings.Default.TiffZeroBasedIndex);
                setXResolutionProperty(Settings.Default.Xresolution);
                setYResolutionProperty(Settings.Default.Yresolution);
                setArchiveAnnotationsProperty(Settings.Default.ArchiveAnnotations);
                setExportAnnotationMetadata(Settings.Default.ExportAnnotationMetadata);
                setCopyOrganStainingProperty(Settings.Default.CopyOrganStaining);
                setTiledTiffFileGenerationProperty(Settings.Default.TiledTiffFileGeneration);
                setAlwaysJpegInMrxsOutputProperty(Settings.Default.AlwaysJpegInMrxsOutput);
                setJpegInMrxsCompressionRateProperty(Settings.Default.JpegInMrxsCompressionRate);
                setAnonymizeSlideProperty(Settings.Default.AnonymizeSlide);
                setOutputTileSizeProperty(Settings.Default.TileSize);
            }
        }
        //Save parameters to setting
        public void saveDefaultParameters()
        {
            // Writes every switch back to Settings.Default and then saves. Several values are
            // parsed from text, so invalid text throws before Save is reached; the values assigned
            // before the throw stay in memory but aren't written to disk.
            Settings.Default.HamamatsuBrightness = getHamamatsuBrightnessProperty();
            Settings.Default.HamamatsuContrast = getHamamatsuContrastProperty();
            Settings.Default.HamamatsuGamma = getHamamatsuGammaProperty();
            Settings.Default.Rotate = getRotateProperty();
            Settings.Default.TransferOnly = getTransferOnlyProperty();
            Settings.Default.DicomMaxFrame = int.Parse(getMaxFrameProperty());
            Settings.Default.DicomOpticalPath = int.Parse(getOpticalPathProperty());
            Settings.Default.DicomBasicOffset = getBasicOffsetProperty();
            Settings.Default.DicomUtcBias = getUtcBiasProperty();
            Settings.Default.DicomPixelAccuracy = int.Parse(getPixelAccuracyProperty());
            Settings.Default.DicomXYAccuracy = int.Parse(getXYAccuracyProperty());
            Settings.Default.DicomDepthAccuracy = int.Parse(getDepthAccuracyProperty());
            Settings.Default.DicomSharedPlanePos = getPlanePosSharedProperty();
            Settings.Default.DicomSharedOpticalRef = getOpticalRefSharedProperty();
            Settings.Default.DicomTilePool = int.Parse(getTilePoolProperty());
            Settings.Default.TiffCompressionChange = getTiffCompressionProperty();
            // The TIFF rate is kept only for the JPEG type (3); for other types the previous
            // stored rate remains, so switching back to JPEG later restores it.
            if (getTiffCompressionTypeProperty() == 3)
            {
                Settings.Default.TiffCompressionRate = int.Parse(getTiffCompressionRateProperty());
            }
            Settings.Default.TiffCompressionType = getTiffCompressionTypeProperty();
            Settings.Default.TiledTiffCompressionType = getTiledTiffCompressionTypeProperty();
            // Likewise, the tiled rate is stored only for tiled JPEG (type code 0).
            if (getTiledTiffCompressionTypeProperty() == 0)
            {
                Settings.Default.TiledTiffCompressionRate = int.Parse(getTiledTiffCompressionRateProperty());
            }
            Settings.Default.TiledTiffColor = getTiledTiffColorProperty();
            Settings.Default.TiledTiffFileGeneration = getTiledTiffFileGenerationProperty();
            Settings.Default.TiffType = getTiffTypeProperty();
            Settings.Default.TiffZeroBasedIndex = getTiffZeroBasedIndexProperty();
            // Parsed with the current culture, matching how the setters format the values and how
            // checkResolution validates them.
            Settings.Default.Xresolution = double.Parse(getXResolutionProperty(), System.Globalization.CultureInfo.CurrentCulture);
            Settings.Default.Yresolution = double.Parse(getYResolutionProperty(), System.Globalization.CultureInfo.CurrentCulture);
            Settings.Default.ArchiveAnnotations = getArchiveAnnotationsProperty();
            Settings.Default.ExportAnnotationMetadata = getExportAnnotationMetadata();
            Settings.Default.ZoomlevelResolution = getZoomlevelResolutionProperty();
            Settings.Default.CopyOrganStaining = this.getCopyOrganStainingProperty();
            Settings.Default.AlwaysJpegInMrxsOutput = getAlwaysJpegInMrxsOutputProperty();
            Settings.Default.JpegInMrxsCompressionRate = int.Parse(getJpegInMrxsCompressionRateProperty());
            Settings.Default.AnonymizeSlide = getAnonymizeSlideProperty();
            Settings.Default.TileSize = getOutputTileSizeProperty();
            Settings.Default.Save();
        }
        /// <summary>
        /// Sets the box border to a fixed brush color; the check methods use it to mark a failing
        /// box and colorDefault to restore the normal border. Each call parses the color string
        /// with a new BrushConverter.
        /// </summary>
        public void colorRed(TextBox obj)
        {
            var bc = new BrushConverter();
            obj.BorderBrush = (Brush)bc.ConvertFrom("#FFD61C1C");
        }
        /// <summary>
        /// Restores the border color used for a box that passes its check; checkTiffCompressionType
        /// and checkTiledTiffCompressionType use the same two color strings inline.
        /// </summary>
        public void colorDefault(TextBox obj)
        {
            var bc = new BrushConverter();
            obj.BorderBrush = (Brush)bc.ConvertFrom("#FF727272");
        }
        /// <summary>
        /// Returns true when the destination is invalid, the opposite sense of checkSwitches. For
        /// local output the raw box text must be non-empty, rooted, must not end in '.', and must
        /// not end in a character that is invalid in a file name unless it ends in ":\". For server
        /// output the server box must be filled, and in folder mode the folder box as well.
        /// </summary>
        public bool checkOutputFolder()
        {
            bool ret = false;
            if (getOutputType() == FileType.FT_LOCAL)
            {
                // The empty test comes first, so Last() is never called on an empty string.
                // Examples: "D:\" passes through the ":\" exception, "D:\out\" fails because '\'
                // is an invalid file-name character, "D:\out." fails on the dot, and "out" fails
                // as not rooted.
                if (txtOutputFolder.Text == string.Empty
                    || (System.IO.Path.GetInvalidFileNameChars().Contains(txtOutputFolder.Text.Last()) && !txtOutputFolder.Text.EndsWith(":\\"))
                    || txtOutputFolder.Text.Last() == '.' || !System.IO.Path.IsPathRooted(txtOutputFolder.Text))
                {
                    // Expanding the group brings the red box into view even if the user had folded
                    // it.
                    this.groupboxOutputFolder.IsExpanded = true;
                    colorRed(txtOutputFolder);
                    ret = true;
                }
                else
                {
                    colorDefault(txtOutputFolder);

                }
            }
            else
            {
                // Any output type but local counts as server here, following getOutputType.
                if (txtOutputServer.Text == string.Empty)
                {
                    this.groupboxOutputFolder.IsExpanded = true;
                    colorRed(txtOutputServer);
                    ret = true;
                }
                else
                {
                    colorDefault(txtOutputServerFolder);
                    // Only folder mode needs a folder; barcode-parsed mode names the target on the
                    // server side and leaves the folder box unchecked.
                    if (chbxServerDirectFolder.IsChecked == true)
                    {
                        if (txtOutputServerFolder.Text == string.Empty)
                        {
                            colorRed(txtOutputServerFolder);
                            ret = true;
                        }
                        else
                        {
                            colorDefault(txtOutputServerFolder);

                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Flags compression switched on with no usable type (code 0). The border is set inline
        /// with the same two colors that colorRed and colorDefault use, because this control is not
        /// a TextBox and those helpers take only TextBox.
        /// </summary>
        public bool checkTiffCompressionType()
        {
            bool ret = false;
            if (getTiffCompressionProperty() == true && getTiffCompressionTypeProperty() == 0)
            {
                var bc = new BrushConverter();
                switchTiffCompressionType.BorderBrush = (Brush)bc.ConvertFrom("#FFD61C1C");
                groupboxTiffCompression.IsExpanded = true;
                ret = true;
            }
            else
            {
                var bc = new BrushConverter();
                switchTiffCompressionType.BorderBrush = (Brush)bc.ConvertFrom("#FF727272");
            }
            return ret;
        }
        /// <summary>
        /// Flags a tiled type code outside 0..4, using the inline border colors because the type
        /// control is not a TextBox.
        /// </summary>
        public bool checkTiledTiffCompressionType()
        {
            bool ret = false;
            if (getTiledTiffCompressionTypeProperty() > 4 || getTiledTiffCompressionTypeProperty() < 0)
            {
                var bc = new BrushConverter();
                switchTiledTiffCompressionType.BorderBrush = (Brush)bc.ConvertFrom("#FFD61C1C");
                groupboxTiledTiffCompression.IsExpanded = true;
                ret = true;
            }
            else
            {
                var bc = new BrushConverter();
                switchTiledTiffCompressionType.BorderBrush = (Brush)bc.ConvertFrom("#FF727272");
            }
            return ret;
        }
        /// <summary>
        /// Returns true when the rate is invalid. Non-numeric text fails only while compression is
        /// on and the rate box is enabled. Otherwise the parsed value, 0 after a failed parse, is
        /// range-checked: 1..100 for the JPEG type (3) and 0..100 for any other. For example, "0"
        /// fails with JPEG but passes with BMP, and "abc" in a disabled box is read as 0 and passes
        /// for non-JPEG types.
        /// </summary>
        public bool checkTiffCompressionRate()
        {
            bool ret = false;
            int test = 0;
            bool value = int.TryParse(getTiffCompressionRateProperty(), out test);
            // test keeps 0 after a failed TryParse, which is the value the range branch below sees
            // when this first test doesn't fire.
            if (!value && getTiffCompressionProperty()==true && switchTiffCompressionRate.IsEnabled)
            {
                colorRed(switchTiffCompressionRate);
                groupboxTiffCompression.IsExpanded = true;
                ret = true;
            }
            else
            {
                // JPEG needs a rate of at least 1, while other types accept 0, so "0" alone
                // decides differently in the two branches.
                if (getTiffCompressionTypeProperty() == 3)
                {
                    if (test > 100 || test < 1)
                    {
                        colorRed(switchTiffCompressionRate);
                        groupboxTiffCompression.IsExpanded = true;
                        ret = true;
                    }
                    else
                    {
                        colorDefault(switchTiffCompressionRate);
                    }
                }
                else
                {
                    if (test > 100 || test < 0)
                    {
                        colorRed(switchTiffCompressionRate);
                        groupboxTiffCompression.IsExpanded = true;
                        ret = true;
                    }
                    else
                    {
                        colorDefault(switchTiffCompressionRate);
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Same shape as checkTiffCompressionRate, but without the compression-on condition, and
        /// with tiled JPEG as type code 0. For example, "0" fails for tiled JPEG and passes for an
        /// uncompressed type, and "101" fails in either branch.
        /// </summary>
        public bool checkTiledTiffCompressionRate()
        {
            bool ret = false;
            int test = 0;
            bool value = int.TryParse(getTiledTiffCompressionRateProperty(), out test);
            if (!value && switchTiledTiffCompressionRate.IsEnabled)
            {
                colorRed(switchTiledTiffCompressionRate);
                groupboxTiledTiffCompression.IsExpanded = true;
                ret = true;
            }
            else
            {
                // Type code 0 is tiled JPEG, which needs 1..100; every other type accepts 0..100.
                if (getTiledTiffCompressionTypeProperty() == 0)
                {
                    if (test > 100 || test < 1)
                    {
                        colorRed(switchTiledTiffCompressionRate);
                        groupboxTiledTiffCompression.IsExpanded = true;
                        ret = true;
                    }
                    else
                    {
                        colorDefault(switchTiledTiffCompressionRate);
                    }
                }
                else
                {
                    if (test > 100 || test < 0)
                    {
                        colorRed(switchTiledTiffCompressionRate);
                        groupboxTiledTiffCompression.IsExpanded = true;
                        ret = true;
                    }
                    else
                    {
                        colorDefault(switchTiledTiffCompressionRate);
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// The MRXS JPEG rate is always range-checked 0..100; non-numeric text fails only while the
        /// rate box is enabled, that is while JPEG in MRXS is ticked.
        /// </summary>
        public bool checkMrxsCompressionRate()
        {
            bool ret = false;
            int test = 0;
            bool value = int.TryParse(this.switchJpegCompressionInMrxsRate.Text, out test);
            if (!value && this.switchJpegCompressionInMrxsRate.IsEnabled)
            {
                colorRed(this.switchJpegCompressionInMrxsRate);
                groupboxMrxsCompression.IsExpanded = true;
                ret = true;
            }
            else
            {
                if (test > 100 || test < 0)
                {
                    colorRed(this.switchJpegCompressionInMrxsRate);
                    groupboxMrxsCompression.IsExpanded = true;
                    ret = true;
                }
                else
                {
                    colorDefault(this.switchJpegCompressionInMrxsRate);
                }
            }
            return ret;
        }
        /// <summary>
        /// Judged only for DICOM output and returns true on failure. Any non-negative whole number
        /// passes: "0" and "12" pass, while "-1", "1.5" and "" fail.
        /// </summary>
        public bool checkDicomFrameNumber()
        {
            bool ret = false;
            if (getOutputFormat() == SlideFormat.DICOM)
            {
                int test = 0;
                bool value = int.TryParse(getMaxFrameProperty(), out test);
                if (!value || (value && test < 0))
                {
                    this.groupboxDicomParameters.IsExpanded = true;
                    colorRed(switchDicomMaxFrameNumber);
                    ret = true;
                }
                else
                {
                    colorDefault(switchDicomMaxFrameNumber);
                }
            }
            return ret;
        }
        /// <summary>
        /// Same rule as checkDicomFrameNumber: DICOM output only, non-negative whole number, with
        /// the DICOM group expanded on failure.
        /// </summary>
        public bool checkDicomOpticalPathPerFrame()
        {
            bool ret = false;
            if (getOutputFormat() == SlideFormat.DICOM)
            {
                int test = 0;
                bool value = int.TryParse(getOpticalPathProperty(), out test);
                if (!value || (value && test < 0))
                {
                    this.groupboxDicomParameters.IsExpanded = true;

                    colorRed(switchDicomOpticalPathPerFrame);
                    ret = true;
                }
                else
                {
                    colorDefault(switchDicomOpticalPathPerFrame);
                }
            }
            return ret;
        }
        /// <summary>
        /// Same non-negative integer rule for the pixel-size accuracy value.
        /// </summary>
        public bool checkDicomPixelSizeAccuracy()
        {
            bool ret = false;
            if (getOutputFormat() == SlideFormat.DICOM)
            {
                int test = 0;
                bool value = int.TryParse(getPixelAccuracyProperty(), out test);
                if (!value || (value && test < 0))
                {
                    this.groupboxDicomParameters.IsExpanded = true;
                    colorRed(switchDicomPixelSizeAccuracy);
                    ret = true;
                }
                else
                {
                    colorDefault(switchDicomPixelSizeAccuracy);
                }
            }
            return ret;
        }
        /// <summary>
        /// Same non-negative integer rule for the XY accuracy value.
        /// </summary>
        public bool checkDicomXYAccuracy()
        {
            bool ret = false;
            if (getOutputFormat() == SlideFormat.DICOM)
            {
                int test = 0;
                bool value = int.TryParse(getXYAccuracyProperty(), out test);
                if (!value || (value && test < 0))
                {
                    this.groupboxDicomParameters.IsExpanded = true;
                    colorRed(switchDicomXYAccuracy);
                    ret = true;
                }
                else
                {
                    colorDefault(switchDicomXYAccuracy);
                }
            }
            return ret;
        }
        /// <summary>
        /// Same non-negative integer rule for the depth accuracy value.
        /// </summary>
        public bool checkDicomDepthAccuracy()
        {
            bool ret = false;
            if (getOutputFormat() == SlideFormat.DICOM)
            {
                int test = 0;
                bool value = int.TryParse(getDepthAccuracyProperty(), out test);
                if (!value || (value && test < 0))
                {
                    this.groupboxDicomParameters.IsExpanded = true;
                    colorRed(switchDicomDepthAccuracy);
                    ret = true;
                }
                else
                {
                    colorDefault(switchDicomDepthAccuracy);
                }
            }
            return ret;
        }
        /// <summary>
        /// The pool size must be a whole number from 2048 to 500000 inclusive: "2048" and "500000"
        /// pass, while "2047" and "500001" fail.
        /// </summary>
        public bool checkDicomTilePoolSize()
        {
            bool ret = false;
            if (getOutputFormat() == SlideFormat.DICOM)
            {
                int test = 0;
                bool value = int.TryParse(getTilePoolProperty(), out test);
                if (!value || (value && (test < 2048 || test > 500000)))
                {
                    this.groupboxDicomParameters.IsExpanded = true;
                    colorRed(switchDicomTilePoolSize);
                    ret = true;
                }
                else
                {
                    colorDefault(switchDicomTilePoolSize);
                }
            }
            return ret;
        }
        /// <summary>
        /// Parses both boxes with NumberStyles.Number and the current culture, which also accepts a
        /// sign and group separators, and requires each value to be above zero. If either parse
        /// fails, both boxes are recolored and the group is expanded. If both parse, only the sign
        /// matters and the group is not expanded. For example, under a comma culture "0,5" passes
        /// and "0" fails.
        /// </summary>
        public bool checkResolution()
        {
            bool ret = false;
            double testx, testy;
            bool xval = Double.TryParse(getXResolutionProperty(),NumberStyles.Number, CultureInfo.CurrentCulture, out testx);
            bool yval = Double.TryParse(getYResolutionProperty(), NumberStyles.Number, CultureInfo.CurrentCulture, out testy);
            if (!xval || !yval)
            {
                this.groupboxResolution.IsExpanded = true;
                if (!xval)
                {
                    colorRed(switchXResolution);
                    ret = true;
                }
                else
                {
                    colorDefault(switchXResolution);
                }
                if (!yval)
                {
                    colorRed(switchYResolution);
                    ret = true;
                }
                else
                {
                    colorDefault(switchYResolution);
                }
            }
            else
            {
                // Zero and negative values fail here even though they parsed; each box is colored
                // on its own.
                if (testx <= 0)
                {
                    colorRed(switchXResolution);
                    ret = true;
                }
                else
                {
                    colorDefault(switchXResolution);
                }
                if (testy <= 0)
                {
                    colorRed(switchYResolution);
                    ret = true;
                }
                else
                {
                    colorDefault(switchYResolution);
                }
            }

            return ret;
        }
        /// <summary>
        /// Returns true when every applicable check passes, the inverse of the individual check
        /// methods. No check short-circuits the others, so every invalid box is marked in one pass.
        /// Each group is tested only while it is visible, or only for the matching format, so
        /// options that setSwitchesVisibility hid never block a save.
        /// </summary>
        public bool checkSwitches(bool add)
        {
            bool ret = false;
            // Outside external-call mode the destination is checked only when add is false, as in
            // btnSaveEditSwitches_Click; adding commands and restoring defaults pass true.
            if (!add && checkOutputFolder() == true)
            {
                ret = true;
            }
            if ((this.m_bExternalCallMode) && checkOutputFolder() == true)
            {
                ret = true;
            }
            // Visibility here comes from setSwitchesVisibility, so the compression rules apply
            // only for input/output pairs that show the group.
            if (this.groupboxTiffCompression.Visibility == Visibility.Visible)
            {
                if (checkTiffCompressionType() == true)
                {
                    ret = true;
                }
                if (checkTiffCompressionRate() == true)
                {
                    ret = true;
                }
            }
            if (this.groupboxTiledTiffCompression.Visibility == Visibility.Visible)
            {
                if (checkTiledTiffCompressionType() == true)
                {
                    ret = true;
                }
                if (checkTiledTiffCompressionRate() == true)
                {
                    ret = true;
                }

            }
            // The MRXS compression group is shown for every input, so this check runs whenever
            // that group is visible.
            if (this.groupboxMrxsCompression.Visibility == Visibility.Visible)
            {
                if (checkMrxsCompressionRate() == true)
                {
                    ret = true;
                }
            }
            // The DICOM methods test the output format again themselves; gating them here keeps
            // all six together.
            if (getOutputFormat() == SlideFormat.DICOM)
            {
                if (checkDicomFrameNumber() == true)
                {
                    ret = true;
                }
                if (checkDicomOpticalPathPerFrame() == true)
                {
                    ret = true;
                }
                if (checkDicomPixelSizeAccuracy() == true)
                {
                    ret = true;
                }
                if (checkDicomXYAccuracy() == true)
                {
                    ret = true;
                }
                if (checkDicomDepthAccuracy() == true)
                {
                    ret = true;
                }
                if (checkDicomTilePoolSize() == true)
                {
                    ret = true;
                }
            }
            // The input format that decides the resolution check comes from the external default,
            // then the edited command, and otherwise the main window's input combo.
            SlideFormat input = getInputFormat();
            if (this.m_bExternalCallMode)
            {
                input = this.m_eDefaultFormat;
            }
            else if (this.m_bEditSetting)
            {
                input = this.m_cmdEdit.InputFormat;
            }
            // Only TIFF and JPG input show the resolution group, so only they need valid
            // resolutions.
            if (input == SlideFormat.JPG || input == SlideFormat.TIFF)
            {
                if (checkResolution() == true)
                {
                    ret = true;
                }
            }
            // ret collects failures, so the caller receives true only when nothing failed.
            return !ret;
        }
        /// <summary>
        /// The Command that btnSaveEditSwitches_Click writes, whose InputFormat checkSwitches and
        /// the output-format handler read in edit mode. It starts as a new Command with default
        /// fields until the caller assigns the job being edited.
        /// </summary>
        public Command m_cmdEdit = new Command();
        /// <summary>
        /// The server folder chosen for output. It is replaced by the constructor's folder
        /// argument, and later by isEdit, setCCPath and HandleEndConnectServer; the save paths read
        /// its id or path in folder mode.
        /// </summary>
        public FolderData m_folderdataSelected = new FolderData();
        /// <summary>
        /// The input format used for defaults and visibility; switchOutputFormat_SelectionChanged
        /// resets it from the source that fits the mode.
        /// </summary>
        public ConverterService.SlideFormat m_eInputFormat = new ConverterService.SlideFormat();
        /// <summary>
        /// The output format the constructor applies; the constructor ends up with the oformat
        /// argument after reading the combo.
        /// </summary>
        public ConverterService.SlideFormat m_eOutputFormat = new ConverterService.SlideFormat();
        /// <summary>
        /// The current output login. It is null after a failed login in
        /// btnSelectOutputServer_Click, which the save paths handle by writing empty credentials;
        /// client stays null until a connection completes.
        /// </summary>
        public ServerConnection m_connectionSelectedOutput = new ServerConnection();
        /// <summary>
        /// Set once in the constructor. When true, the dialog edits the per-input DefaultParameters
        /// stores instead of Settings.Default, and always shows the destination and delete options.
        /// </summary>
        public bool m_bExternalCallMode = false;
        /// <summary>
        /// The input format passed in external-call mode; it takes the place of the main window's
        /// input combo in every path that tests m_bExternalCallMode.
        /// </summary>
        public SlideFormat m_eDefaultFormat = new SlideFormat();

        /// <summary>
        /// The order of steps matters. InitializeComponent creates the controls; the input format
        /// is chosen next; output items are shown or collapsed for it and handed to the licence
        /// object. A Loaded handler is attached to finish the setup that needs a loaded window, and
        /// then defaults are loaded and visibility is applied.
        /// </summary>
        public Switches(Licence licence, 
            Command cmdSelected,
            bool bExternalCallMode,
            SlideFormat defaultinput,
            FolderData folder, 
            string ofolder, 
            SlideFormat oformat, 
            bool? deleteinput = null, 
            bool? anonymizeslide = null)
        {
            this.InitializeComponent();
            // NOT_IMPLEMENTED marks "nothing chosen". Only a successful add in normal mode
            // replaces it, so the opener can read SelectedOutputFormat after the dialog closes.
            SelectedOutputFormat = ConverterService.SlideFormat.NOT_IMPLEMENTED;
            this.m_bExternalCallMode = bExternalCallMode;
            this.m_eDefaultFormat = defaultinput;
            this.Owner = System.Windows.Application.Current.MainWindow;
            MainWindow converter = Owner as MainWindow;
            
            m_folderdataSelected = folder;
            SlideFormat input;
            
            if (bExternalCallMode)
            {
                Console.WriteLine("def");
                input = defaultinput;
            }
            else
            {
                // With no command, new slides are being added and the input format comes from the
                // main window's combo; with a command, its own input format and output connection
                // are used.
                if (cmdSelected == null)
                {
                    input = this.getInputFormat();
                }
                else
                {
                    this.m_connectionSelectedOutput = cmdSelected.OutputConnection;
                    input = cmdSelected.InputFormat;
                }
            }
            // Copied once; conversions that start or stop in the main window while this dialog is
            // open don't change it.
            m_bIsConverting = converter.m_bIsConverting;
            // Only MRXS input offers the DICOM, SVS, ROCHE and tiled TIFF output items. For every
            // other input these items are collapsed, and slide-name naming is preselected for
            // server output.
            if (input == ConverterService.SlideFormat.MRXS)
            {
                this.outDicom.Visibility = Visibility.Visible;
                this.outAperio.Visibility = Visibility.Visible;
                this.outRoche.Visibility = Visibility.Visible;
                this.outTiledTiff.Visibility = Visibility.Visible;
                this.chbxServerUseSlideName.IsEnabled = true;
            }
            else
            {
                this.outDicom.Visibility = Visibility.Collapsed;
                this.outAperio.Visibility = Visibility.Collapsed;
                this.outRoche.Visibility = Visibility.Collapsed;
                this.outTiledTiff.Visibility = Visibility.Collapsed;
                this.chbxServerUseSlideName.IsEnabled = true;
                this.chbxServerUseSlideName.IsChecked = true;
            }
            // Each output item is passed together with the input format to the licence object
            // after the rules above, so whatever that object sets is applied last.
            licence.setOutMrxs(outMrxs, input);
            licence.setOutDicom(outDicom, input);
            licence.setOutAperioTiff(outAperio, input);
            licence.setOutRocheTiff(outRoche, input);
            licence.setOutTiledTiff(outTiledTiff, input);

            // The input box holds the internal value string, for example "inMrxs" for MRXS input;
            // the anonymize and naming handlers compare this text to enable behavior only for MRXS
            // input.
            this.txtInputFormat.Text = ConvertInputFormat(input);
            // Finishes setup once the window is loaded: it builds the zoom list, subscribes the
            // compression and output-format handlers, applies the output format and sets the
            // enabling rules that depend on checkbox states restored earlier.
            this.Loaded +=
                delegate(System.Object s, System.Windows.RoutedEventArgs args)
                {
                    // In edit mode the zoom list comes from isEdit's getZoomlevels call instead,
                    // built from the command.
                    if (!m_bEditSetting)
                    {
                        this.getZoomlevels(null, ConverterService.SlideFormat.NOT_IMPLEMENTED);
                    }
                    switchTiffCompression.Checked += switchTiffCompression_Checked;
                    // Set before the next line subscribes SelectionChanged, so applying the
                    // initial format doesn't re-run visibility or reload defaults through
                    // switchOutputFormat_SelectionChanged.
                    setOutputFormatProperty(oformat);
                    this.switchOutputFormat.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(switchOutputFormat_SelectionChanged);
                    // For a selected command, the login state is shown when the command carries a
                    // live connection, and the delete option depends on the input slide's caller.
                    if (cmdSelected != null)
                    {
                        m_cmdSelected = cmdSelected;
                        if ((m_cmdSelected.OutputConnection != null) && (m_cmdSelected.OutputConnection.client != null))
                        {
                            setOutputLoginInfo(true);
                        }
                        // Jobs with this caller get the delete switch hidden; jobs from any other
                        // caller get the Other group and the delete switch shown.
                        if (cmdSelected.InputSlide.caller == CallerApp.CaseViewer)
                        {
                            this.setHidden(this.switchDelete);
                        }
                        else
                        {
                            this.setVisible(this.groupboxOther);
                            this.setVisible(this.switchDelete);
                        }
                    }


                    // Anonymization is enabled for local output or server folder mode; for
                    // barcode-parsed server output, HandleServerParsedFolderChecked decides it
                    // from the barcode and anonymize boxes.
                    if ((chbxLocalOutput.IsChecked == true) ||
                        ((chbxServerOutput.IsChecked == true) && (chbxServerDirectFolder.IsChecked == true)))
                    {
                        switchAnonymizeSlide.IsEnabled = true;
                    }
                    else
                    {
                        HandleServerParsedFolderChecked();
                    }
                    // Finished, running, stopping and warning jobs keep both annotation options
                    // locked. Other jobs can change them only while no conversion runs, and
                    // metadata export also needs local output, matching
                    // switchServerOutput_Checked, which disables export for server output.
                    if (cmdSelected != null)
                    {
                        if (cmdSelected.Status == ConvertStatus.Finished || cmdSelected.Status == ConvertStatus.InProgress
                            || cmdSelected.Status == ConvertStatus.Stopping || cmdSelected.Status == ConvertStatus.Warning)
                        {
                            switchArchiveAnnotations.IsEnabled = false;
                            switchExportAnnotationMetadata.IsEnabled = false;
                        }
                        else
                        {
                            switchArchiveAnnotations.IsEnabled = !m_bIsConverting;
                            switchExportAnnotationMetadata.IsEnabled = chbxLocalOutput.IsChecked.Value && !m_bIsConverting;
                        }
                    }
                    else
                    {
                        // Without a command, metadata export is enabled exactly when local output
                        // is checked.
                        switchExportAnnotationMetadata.IsEnabled = chbxLocalOutput.IsChecked.Value;
                    }

                    // Jobs added as a folder are fixed to direct-folder mode: the parsed-folder,
                    // barcode and slide-name options are checked or disabled so they can't be
                    // switched.
                    if (cmdSelected != null && cmdSelected.isFolderAdd)
                    {
                        chbxServerDirectFolder.IsChecked = true;
                        chbxServerParsedFolder.IsEnabled = false;
                        chbxServerUseBarcode.IsEnabled = false;
                        this.chbxServerUseSlideName.IsEnabled = false;
                    }
                    // Reapplies the transfer-only and archive exclusions for the values restored
                    // before the window loaded, so the dependent boxes match those checks.
                    if (switchTransferOnly.IsChecked == true)
                    {
                        HandleTransferOnlyChecked(true);
                    }
                    if (switchArchiveAnnotations.IsChecked == true)
                    {
                        HandleArchiveAnnotationsChecked(true);
                    }
                };

            // External-call mode always shows the destination group and the delete switch; normal
            // mode collapses both.
            if (bExternalCallMode)
            {
                m_eInputFormat = defaultinput;
                m_eOutputFormat = getOutputFormat();
                this.groupboxOutputFolder.Visibility = Visibility.Visible;
                this.switchDelete.Visibility = Visibility.Visible;
                this.setVisible(this.switchDelete);
                this.setVisible(this.groupboxOther);
            }
            else
            {
                m_eInputFormat = converter.GetInputFormat();
                m_eOutputFormat = getOutputFormat();
                this.groupboxOutputFolder.Visibility = Visibility.Collapsed;
                this.switchDelete.Visibility = Visibility.Collapsed;
            }
            // oformat replaces the value just read from the combo, because the combo is set to
            // oformat only later, in the Loaded handler.
            m_eOutputFormat = oformat;
            // Loads the switches for the input format; in external-call mode this also selects the
            // stored output format and applies visibility.
            initDefaultParameters(m_eInputFormat);
            // In external-call mode, anonymization is limited to the input/output pairs that
            // HandleAnonymizeSlideVisibility allows, overriding the visibility just applied.
            if ((bExternalCallMode == true))
            {
                this.setVisible(this.groupboxOther);
                this.setVisible(this.switchDelete);
                ConverterService.SlideFormat newoutput = getOutputFormat();

                this.HandleAnonymizeSlideVisibility(input, newoutput);
            }

            // When the main window's edit flag is set, visibility is left to isEdit and the flag
            // is reset, so the next dialog opens in normal mode.
            if (!converter.m_bIsEdit)
            {
                if (!bExternalCallMode)
                {
                    this.setSwitchesVisibility(m_eInputFormat, m_eOutputFormat, false);
                }
            }
            else
            {
                converter.m_bIsEdit = false;
            }
        }
        /// <summary>
        /// Reloads the stored defaults for the current input and re-runs the checks, so red borders
        /// left from earlier values are cleared or applied again; checkSwitches(true) skips the
        /// destination check outside external-call mode.
        /// </summary>
        private void btnRestoreDefaultSwitches_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            m_eOutputFormat = getOutputFormat();
            initDefaultParameters(m_eInputFormat);
            this.checkSwitches(true);
        }
        /// <summary>
        /// Switches the dialog to editing an existing Command. It swaps the add button for the save
        /// button, shows the input and destination groups, locks controls for finished or running
        /// jobs through initFinished, loads the command's switches and visibility, and finally
        /// restores its destination.
        /// </summary>
        public void isEdit(bool edit, Command cmd)
        {
            this.m_folderdataSelected = cmd.OutputServerFolder;
            this.m_connectionSelectedOutput = cmd.OutputConnection;
            this.btnAddCommands.Visibility = Visibility.Collapsed;
            this.btnSaveEditSwitches.Visibility = Visibility.Visible;
            this.switchDelete.Visibility = Visibility.Visible; // always enableed in Edit parameter mode
            // Set before getZoomlevels, which takes its edit branch only when this flag is true.
            this.m_bEditSetting = true;
            this.getZoomlevels(cmd, cmd.OutputFormat);
            this.groupboxInputFile.Visibility = Visibility.Visible;
            this.groupboxOutputFolder.Visibility = Visibility.Visible;
            this.initFinished(cmd);
            Command c = cmd;
            // Server input without write permission keeps the delete switch visible but disabled.
            if (cmd.InputSlide.write == BrowserPermission.PERMISSION_NONE && cmd.InputSlide.inputtype == FileType.FT_SERVER) {
                this.switchDelete.IsEnabled = false;
            }
            c.InputSlide = cmd.InputSlide;
            c.InputFormat = cmd.InputFormat;
            this.txtInputFormat.Text = ConvertInputFormat(cmd.InputFormat);
            c.InputType = cmd.InputType;
            c.Switches = cmd.Switches;
            // The switches are loaded before visibility is applied, so restored values such as
            // JPEG in MRXS decide whether transfer-only is enabled.
            this.loadParametersFromCommand(c);
            this.txtInputFile.Text = cmd.InputSlide.displaypath;
            // Applied with isedit set to true, so the anonymize switch and the Other group appear
            // for the input/output pairs that allow them in edit mode.
            this.setSwitchesVisibility(cmd.InputFormat, cmd.OutputFormat, true);
            this.switchDelete.Visibility = Visibility.Visible; // always enableed in Edit parameter mode
            c.OutputFolder = cmd.OutputFolder;
            c.OutputFormat = cmd.OutputFormat;
            c.OutputServerFolder = cmd.OutputServerFolder;
            c.OutputConnection = cmd.OutputConnection;
            m_connectionSelectedOutput = cmd.OutputConnection;
            c.OutputServerFolderType = cmd.OutputServerFolderType;
            c.OutputBarcodeSource = cmd.OutputBarcodeSource;
            c.isFolderAdd = cmd.isFolderAdd;
            c.InputServerFolder = cmd.InputServerFolder;
            // Restores the destination: either a local folder, or server output with folder mode
            // (showing the folder path) or barcode-parsed mode.
            if (c.OutputType == FileType.FT_LOCAL)
            {
                this.setOutputFolder(c.OutputFolder);
                this.chbxLocalOutput.IsChecked = true;
                this.chbxServerUseBarcode.IsChecked = true;
            }
            else if (c.OutputType == FileType.FT_SERVER)
            {
                this.txtOutputServer.Text = c.OutputServerFolder.serverpath;
                this.chbxServerOutput.IsChecked = true;
                // Folder mode shows the stored directory path; barcode-parsed mode leaves the
                // folder box unchanged.
                if (c.OutputServerFolderType == ServerFolderType.SFT_CCFOLDER)
                {
                    this.chbxServerDirectFolder.IsChecked = true;
                    this.txtOutputServerFolder.Text = c.OutputServerFolder.directorypath;
                }
                else if (c.OutputServerFolderType == ServerFolderType.SFT_CCBARCODEPARSE)
                {
                    this.chbxServerParsedFolder.IsChecked = true;
                }
                // Barcode naming is restored only for MRXS input without anonymization, the one
                // combination the anonymize handlers leave open; anything else selects slide-name
                // naming.
                if (c.OutputBarcodeSource == BarcodeSource.BS_SERVERPARSING
                    && false == this.switchAnonymizeSlide.IsChecked && this.txtInputFormat.Text == "inMrxs")
                {
                    this.chbxServerUseBarcode.IsChecked = true;
                }
                else
                {
                    this.chbxServerUseSlideName.IsChecked = true;
                }
                // For server output the local folder box is cleared.
                this.txtOutputFolder.Text = string.Empty;
            }
        }
        /// <summary>
        /// Finished, running, stopping and warning jobs get a read-only view: the save and restore
        /// buttons are hidden and every option container is disabled. Other jobs are locked the
        /// same way only while a conversion is running.
        /// </summary>
        private void initFinished(Command cmd)
        {
            if (cmd.Status == ConvertStatus.Finished || cmd.Status == ConvertStatus.InProgress ||
                cmd.Status == ConvertStatus.Stopping || cmd.Status == ConvertStatus.Warning)
            {
                btnRestoreDefaultSwitches.Visibility = Visibility.Hidden;
                btnSaveEditSwitches.Visibility = Visibility.Hidden;
                this.containerOutputFormat.IsEnabled = false;
                this.containerOutputFolder.IsEnabled = false;
                this.containerCustom.IsEnabled = false;
                this.containerDicomParameters.IsEnabled = false;
                this.containerHamamatsuColor.IsEnabled = false;
                this.containerOther.IsEnabled = false;
                this.containerTiledTiffCompression.IsEnabled = false;
                this.containerTiledTiffColor.IsEnabled = false;
                this.switchTiffCompression.IsEnabled = false;
                this.containerTiffCompression.IsEnabled = false;
                this.containerTiffCompressionRate.IsEnabled = false;
                this.containerTiffSettings.IsEnabled = false;
                this.containerTileSize.IsEnabled = false;
                this.containerTiffIndex.IsEnabled = false;
                this.containerOutputServerFolder.IsEnabled = false;
                this.switchArchiveAnnotations.IsEnabled = false;
                this.switchExportAnnotationMetadata.IsEnabled = false;
                this.containerResolution.IsEnabled = false;
                this.switchZoomlevel.IsEnabled = false;
                this.containerFileGeneration.IsEnabled = false;
                this.containerMrxsCompression.IsEnabled = false;
                this.switchAnonymizeSlide.IsEnabled = false;

            }
            else
            {
                // The same lock as above, applied because a conversion is running rather than
                // because of the job's own status.
                if (m_bIsConverting == true)
                {
                    btnRestoreDefaultSwitches.Visibility = Visibility.Hidden;
                    btnSaveEditSwitches.Visibility = Visibility.Hidden;
                    this.containerOutputFormat.IsEnabled = false;
                    this.containerOutputFolder.IsEnabled = false;
                    this.containerCustom.IsEnabled = false;
                    this.containerDicomParameters.IsEnabled = false;
                    this.containerHamamatsuColor.IsEnabled = false;
                    this.containerOther.IsEnabled = false;
                    this.containerTiledTiffColor.IsEnabled = false;
                    this.containerTiledTiffCompression.IsEnabled = false;
                    this.switchTiffCompression.IsEnabled = false;
                    this.containerTiffCompression.IsEnabled = false;
                    this.containerTiffCompressionRate.IsEnabled = false;
                    this.containerTiffSettings.IsEnabled = false;
                    this.containerTiffIndex.IsEnabled = false;
                    this.containerTileSize.IsEnabled = false;
                    this.containerOutputServerFolder.IsEnabled = false;
                    this.switchArchiveAnnotations.IsEnabled = false;
                    this.switchExportAnnotationMetadata.IsEnabled = false;
                    this.containerResolution.IsEnabled = false;
                    this.switchZoomlevel.IsEnabled = false;
                    this.containerFileGeneration.IsEnabled = false;
                    this.containerMrxsCompression.IsEnabled = false;
                    this.switchAnonymizeSlide.IsEnabled = false;
                }
            }
        }
        /// <summary>
        /// Only after checkSwitches(false) passes, including the destination check, does this copy
        /// the switches and the destination into m_cmdEdit, refresh the status text, flag the
        /// change and close.
        /// </summary>
        private void btnSaveEditSwitches_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (checkSwitches(false) == true)
            {
                saveParametersToCommand(m_cmdEdit);
                // Local and server output are tested separately; getOutputType treats the two
                // boxes as one choice.
                if (chbxLocalOutput.IsChecked == true)
                {
                    m_cmdEdit.OutputFolder = getOutputFolder();
                    m_cmdEdit.OutputType = FileType.FT_LOCAL;
                }
                if (chbxServerOutput.IsChecked == true)
                {
                    m_cmdEdit.OutputConnection = this.m_connectionSelectedOutput;
                    m_cmdEdit.OutputType = FileType.FT_SERVER;
                    // Folder mode copies the chosen folder and its path. Otherwise parsed mode
                    // builds a FolderData from the server display text and the login, and records
                    // whether barcode or slide name names the target.
                    if (chbxServerDirectFolder.IsChecked == true && this.m_folderdataSelected != null)
                    {
                        m_cmdEdit.OutputServerFolderType = ServerFolderType.SFT_CCFOLDER;
                        m_cmdEdit.OutputServerFolder = this.m_folderdataSelected;
                        m_cmdEdit.OutputServerPath = this.m_folderdataSelected.path;
                    }
                    else // no server-side folder defined => use barcode parsing or (on failing) slide name
                    if (chbxServerParsedFolder.IsChecked == true)
                        {
                        // manufacture fake CCfolder 
                            m_cmdEdit.OutputServerFolder = new FolderData()
                            {
                                serverpath = txtOutputServer.Text,
                                servername = m_connectionSelectedOutput.server,
                                username = m_connectionSelectedOutput.username,
                                secureconnection = m_connectionSelectedOutput.secure,
                                password = m_connectionSelectedOutput.password
                            };
                            m_cmdEdit.OutputServerPath = m_cmdEdit.OutputServerFolder.serverpath;
                            m_cmdEdit.OutputServerFolderType = ServerFolderType.SFT_CCBARCODEPARSE;
                            m_cmdEdit.OutputBarcodeSource = chbxServerUseBarcode.IsChecked == true ? BarcodeSource.BS_SERVERPARSING : BarcodeSource.BS_SLIDENAME;
                        } 
                }
                // ProgressText is refreshed from the job's current status, which this dialog
                // doesn't change.
                m_cmdEdit.ProgressText = App.returnStatusText(m_cmdEdit.Status);
                m_cmdEdit.OutputFormat = getOutputFormat();
                m_bChanged = true;
                this.Close();
            }
        }
        /// <summary>
        /// Maps a format to the input value string that getInputFormat reads from the main window's
        /// combo; unknown formats give "inNotImplemented".
        /// </summary>
        private string ConvertInputFormat(SlideFormat value)
        {
            switch (value)
            {
                case SlideFormat.MRXS:
                    return "inMrxs";
                case SlideFormat.DICOM:
                    return "inDicom";
                case SlideFormat.NDPI:
                    return "inHamamatsu";
                case SlideFormat.SVS:
                    return "inAperio";
                case SlideFormat.ROCHE:
                    return "inRocheTiff";
                case SlideFormat.TIFF:
                    return "inTiff";
                case SlideFormat.JPG:
                    return "inImage";
                default:
                    return "inNotImplemented";
            }
        }
        /// <summary>
        /// Trims whitespace and trailing backslashes, then restores the backslash for a bare drive.
        /// For example, " D:\out\ " becomes "D:\out", and "D:\" becomes "D:" and then "D:\" again.
        /// An empty string stays empty.
        /// </summary>
        private string CorrectPath(string strSource)
        {
            if (strSource == string.Empty)
                return string.Empty;
            char[] TrimEndings = { '\\' };
            string strPath = strSource.Trim();
            strPath = strPath.TrimEnd(TrimEndings);
            // Without this step a drive root would end as "D:", which is a drive-relative path
            // rather than the root.
            if (strPath.EndsWith(":"))
                strPath += "\\";
            return strPath;
        }
        /// <summary>
        /// The label shows the slider value in the default double format of the current culture.
        /// </summary>
        private void switchBrightness_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            LabelSwitchBrightness.Text = switchBrightness.Value.ToString();
        }
        private void switchContrast_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            LabelSwitchContrast.Text = switchContrast.Value.ToString();
        }
        private void switchGamma_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            LabelSwitchGamma.Text = switchGamma.Value.ToString();
        }
        /// <summary>
        /// The format "+#;-#;0" gives positive values a plus sign and shows zero plainly: 2 gives
        /// "+2", -3 gives "-3" and 0 gives "0".
        /// </summary>
        private void switchDicomUtcBias_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            LabelDicomUtcBias.Text = switchDicomUtcBias.Value.ToString("+#;-#;0");
        }
        /// <summary>
        /// Uses the Windows Forms folder dialog and checks only the path, not the dialog result; an
        /// empty SelectedPath, as after cancelling, leaves the folder unchanged.
        /// </summary>
        private void btnBrowseOutputFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialogFolderSelection = new System.Windows.Forms.FolderBrowserDialog();
            dialogFolderSelection.ShowDialog();
            if (dialogFolderSelection.SelectedPath != "")
            {
                setOutputFolder(dialogFolderSelection.SelectedPath);
            }
        }
        /// <summary>
        /// After checkSwitches(true) passes, external-call mode saves into the DefaultParameters
        /// store for the caller's input format. Normal mode saves Settings.Default and publishes
        /// the chosen output through SelectedOutputFormat. Both then close the dialog.
        /// </summary>
        private void btnAddCommands_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow converter = Owner as MainWindow;
            if (checkSwitches(true) == true)
            {
                try
                {
                    // Saves into the store for m_eDefaultFormat, the input format given by the
                    // external caller, not the main window's combo.
                    if (this.m_bExternalCallMode)
                    {
                        this.saveParametersToSettings(this.m_eDefaultFormat);
                        this.Close();
                    }
                    else
                    {
                        saveDefaultParameters();
                        Settings.Default.Save();
                        SelectedOutputFormat = getOutputFormat();
                        this.Close();
                    }
                }
                catch (Exception)
                {
                    // Any exception, such as a parse failure inside the save, keeps the dialog
                    // open behind a generic message.
                    System.Windows.MessageBox.Show("error", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
            }
        }
        private void btnCancelSwitches_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Shows and enables the TIFF rate box only for the JPEG type and hides it for BMP; another
        /// value leaves the box as it was, and with nothing selected the method does nothing. The
        /// rate check then re-runs so the border matches the new state.
        /// </summary>
        private void initTiffCompression()
        {
            if (switchTiffCompressionType.SelectedValue != null)
            {
                switch (switchTiffCompressionType.SelectedValue.ToString())
                {
                    case "tiffCompressionBmp":
                        {
                            this.containerTiffCompressionRate.Visibility = Visibility.Collapsed;
                            switchTiffCompressionRate.IsEnabled = false;
                            break;
                        }
                    case "tiffCompressionJpeg":
                        {
                            switchTiffCompressionRate.IsEnabled = true;
                            this.containerTiffCompressionRate.Visibility = Visibility.Visible;
                            break;
                        }
                } 
                // Runs for any non-null selection, so the border is recomputed even when the type
                // matched neither item.
                checkTiffCompressionRate();                 
            }            
        }
        private void switchTiffCompressionType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            initTiffCompression();
        }
        private void btnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Drags the window by the panel: resizing is switched off during the drag, and the
        /// mouse-up handler sets it to CanMinimize; DragMove returns once the button is released.
        /// </summary>
        private void StackPanel_MouseDown(System.Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                if (this.ResizeMode != System.Windows.ResizeMode.NoResize)
                {
                    this.ResizeMode = System.Windows.ResizeMode.NoResize;
                    this.UpdateLayout();
                }
                this.DragMove();
            }
        }
        /// <summary>
        /// Sets the resize mode to CanMinimize only if the mouse-down handler switched it to
        /// NoResize.
        /// </summary>
        private void StackPanel_MouseUp(System.Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.ResizeMode == System.Windows.ResizeMode.NoResize)
            {
                this.ResizeMode = System.Windows.ResizeMode.CanMinimize;
                this.UpdateLayout();
            }
        }
        /// <summary>
        /// Opens the local folder picker, passing it the folder box, and reads the result from its
        /// selectedfolder field after it closes.
        /// </summary>
        private void btnSelectOutputFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {

            SelectFolderWindow outputfolderselector = new SelectFolderWindow();
            outputfolderselector.Owner = this;
            outputfolderselector.getParent(this.txtOutputFolder);

            // A false dialog result with a folder set is taken as a selection; the path is cleaned
            // with CorrectPath before it is shown.
            if (outputfolderselector.ShowDialog() == false)
            {
                if (outputfolderselector.selectedfolder != null)
                {
                    txtOutputFolder.Text = CorrectPath(outputfolderselector.selectedfolder);
                }
            }
        }
        /// <summary>
        /// Maps the selected value to an output format, with unknown values treated as MRXS,
        /// recomputes the input format from the source that fits the mode, and reapplies
        /// visibility. Normal mode also reloads the stored defaults, replacing unsaved edits;
        /// external-call mode also updates anonymize visibility. For a selected command, the delete
        /// option and the zoom list are refreshed for the new output.
        /// </summary>
        private void switchOutputFormat_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            System.Windows.Controls.ComboBox thecombo = sender as System.Windows.Controls.ComboBox;
            SlideFormat newoutputformat = SlideFormat.NOT_IMPLEMENTED;
            switch (thecombo.SelectedValue.ToString())
            {
                case "outMrxs":
                    {
                        newoutputformat = SlideFormat.MRXS;
                    }
                    break;
                case "outDicom":
                    {
                        newoutputformat = SlideFormat.DICOM;
                    }
                    break;
                case "outAperio":
                    {
                        newoutputformat = SlideFormat.SVS;
                    }
                    break;
                case "outRoche":
                    {
                        newoutputformat = SlideFormat.ROCHE;
                    }
                    break;
                case "outTiledTiff":
                    {
                        newoutputformat = SlideFormat.TIFF;
                    }
                    break;
                // Unknown values fall back to MRXS here, while getOutputFormat maps the same
                // values to NOT_IMPLEMENTED.
                default:
                    {
                        newoutputformat = SlideFormat.MRXS;
                    }
                    break;
            }
            // External-call mode takes its input format from m_eDefaultFormat, edit mode from the
            // edited command, and normal mode from the main window's combo.
            if (this.m_bExternalCallMode)
            {
                this.m_eInputFormat = this.m_eDefaultFormat;
                this.setSwitchesVisibility(m_eInputFormat, newoutputformat, false);
                this.HandleAnonymizeSlideVisibility(m_eInputFormat, newoutputformat);
            }
            else if (this.m_bEditSetting)
            {
                this.m_eInputFormat = this.m_cmdEdit.InputFormat;
                this.setSwitchesVisibility(this.m_eInputFormat, newoutputformat, true);
            }
            else
            {
                this.m_eInputFormat = this.getInputFormat();
                this.setSwitchesVisibility(this.m_eInputFormat, newoutputformat, false);
                this.initDefaultParameters(this.m_eInputFormat);
            }
            // Only a command selected at construction triggers this refresh; the zoom list is
            // rebuilt for that command only if getZoomlevels's conditions hold.
            if (this.m_cmdSelected != null)
            {
                if (this.m_cmdSelected.InputSlide.caller == CallerApp.CaseViewer)
                {
                    this.setHidden(this.switchDelete);
                }
                else
                {
                    this.setVisible(this.groupboxOther);
                    this.setVisible(this.switchDelete);
                }

                getZoomlevels(this.m_cmdSelected, newoutputformat);
            }

        }

        /// <summary>
        /// In edit mode the list is built only for MRXS input to tiled TIFF output, and only once.
        /// The input slide is opened locally or through the server connection pool, and each
        /// level's pixel size is appended to its label, so a label L with a level of 2048 by 1024
        /// becomes "L (2048 x 1024)". Any failure while opening or reading is swallowed and leaves
        /// the plain labels. Normal mode builds plain labels with the stored index; external-call
        /// mode builds nothing here.
        /// </summary>
        private void getZoomlevels(Command cmd, SlideFormat output)
        {
            // The list is applied only inside the MRXS-to-TIFF branch, so for other edit pairs the
            // zoom combo keeps whatever list it had.
            if (m_bEditSetting)
            {
                if (cmd.InputFormat == SlideFormat.MRXS && output == SlideFormat.TIFF && !m_bZoomLevelsRead)
                {
                    var data = new List<ZoomlevelData>();
                    data.Add(new ZoomlevelData() { level = 0, label = Properties.Resources.labelPropertyZoomlevelResolution_1_1 });
                    data.Add(new ZoomlevelData() { level = 1, label = Properties.Resources.labelPropertyZoomlevelResolution_1_2 });
                    data.Add(new ZoomlevelData() { level = 2, label = Properties.Resources.labelPropertyZoomlevelResolution_1_4 });
                    data.Add(new ZoomlevelData() { level = 3, label = Properties.Resources.labelPropertyZoomlevelResolution_1_8 });
                    data.Add(new ZoomlevelData() { level = 4, label = Properties.Resources.labelPropertyZoomlevelResolution_1_16 });
                    data.Add(new ZoomlevelData() { level = 5, label = Properties.Resources.labelPropertyZoomlevelResolution_1_32 });
                    data.Add(new ZoomlevelData() { level = 6, label = Properties.Resources.labelPropertyZoomlevelResolution_1_64 });
                    data.Add(new ZoomlevelData() { level = 7, label = Properties.Resources.labelPropertyZoomlevelResolution_1_128 });
                    data.Add(new ZoomlevelData() { level = 8, label = Properties.Resources.labelPropertyZoomlevelResolution_1_256 });
                    data.Add(new ZoomlevelData() { level = 9, label = Properties.Resources.labelPropertyZoomlevelResolution_1_512 });
                    try
                    {
                        SlideIOModuleInterface.wrapper.SeSlideInOut slideInOut = null;
                        // Local input opens the slide file for reading by its path.
                        if (cmd.InputType == FileType.FT_LOCAL)
                        {
                            if (cmd.InputSlide != null)
                            {
                                slideInOut = new SlideIOModuleInterface.wrapper.SeSlideInOutClass();
                                slideInOut.OpenSlide(cmd.InputSlide.path, SlideIOModuleInterface.wrapper.CSeSlideOpenMode.SO_READ);
                            }
                        }
                        else
                        {
                            // Server input needs the server folder's login and the slide id; this
                            // path uses the pool's synchronous ConnectServer, unlike the Begin
                            // call in loadParametersFromSetting.
                            if (cmd.InputServerFolder != null && cmd.InputSlide != null && cmd.InputSlide.id != null)
                            {
                                string fullServerName, sessionId;
                                ConverterService.ConnectionPool.ConnectionResult connectionResult;
                                ClCHand.wrapper.SeClientConnectionHandler clc = ConverterService.ConnectionPoolSingleton.Instance.ConnectServer(
                                    cmd.InputServerFolder.servername,
                                    cmd.InputServerFolder.username,
                                    cmd.InputServerFolder.password,
                                    cmd.InputServerFolder.secureconnection,
                                    out fullServerName, out sessionId,
                                    out connectionResult
                                );
                                if (clc != null)
                                {
                                    object ses;
                                    slideInOut = clc.OpenSlide(cmd.InputSlide.id, 1, out ses) as SlideIOModuleInterface.wrapper.SeSlideInOut;
                                }
                            }
                        }
                        if (slideInOut != null)
                        {
                            // The slide is closed again once its zoom level sizes are read,
                            // or the read fails.
                            try
                            {
                                // The reader takes its inputs as a 2-by-1 object table: row 0
                                // holds the name "idSlideIO" and row 1 the open slide.
                                object[,] objSlideIO = new object[2, 1];
                                objSlideIO[0, 0] = "idSlideIO";
                                objSlideIO[1, 0] = slideInOut;
                                SlideReaderTDHInterface.wrapper.SlideReaderTDHClass reader = new SlideReaderTDHInterface.wrapper.SlideReaderTDHClass();
                                object ses = new object();
                                reader.OpenReadSession(cmd.InputSlide.path, objSlideIO, ref ses);
                                // The query combines two flags; the reply is another name/value
                                // table whose value cell holds an int[2, n] with one column per
                                // level.
                                object query = SlideConverter2Interface.wrapper.TDH_CONVERT_PARAMETERS.TDH_TEMP_FLAGS_SET_SETTINGS_COMBINE_STACK | SlideConverter2Interface.wrapper.TDH_CONVERT_PARAMETERS.TDH_ZOOMLEVEL_SIZE;
                                object outobj = new object();
                                reader.GetSettings(query, ref outobj);
                                var outdata = (outobj as object[,])[1, 0] as int[,];
                                // Column i extends label i, so the label order and the list index,
                                // and with them the stored zoom level, stay aligned.
                                for (int i = 0; i < outdata.GetLength(1); i++)
                                {
                                    data[i].label = data[i].label + " (" + outdata[0, i] + " x " + outdata[1, i] + ")";
                                }
                            }
                            finally
                            {
                                slideInOut.CloseSlide();
                            }
                        }
                    }
                    catch
                    {

                    }
                    // Applied after the try, so the list is set whether or not the sizes could be
                    // read.
                    this.switchZoomlevel.ItemsSource = data;                                
                    this.switchZoomlevel.SelectedIndex = cmd.swZoomlevelResolution;
                    m_bZoomLevelsRead = true;
                }
            }
            else if (!m_bExternalCallMode)
            {
                // The culture override is set first so the resource labels below come in the
                // application's language, as in loadParametersFromSetting.
                Thread.CurrentThread.CurrentUICulture = App.AppCultureOverride;
                var data = new List<ZoomlevelData>();
                data.Add(new ZoomlevelData() { level = 0, label = Properties.Resources.labelPropertyZoomlevelResolution_1_1 });
                data.Add(new ZoomlevelData() { level = 1, label = Properties.Resources.labelPropertyZoomlevelResolution_1_2 });
                data.Add(new ZoomlevelData() { level = 2, label = Properties.Resources.labelPropertyZoomlevelResolution_1_4 });
                data.Add(new ZoomlevelData() { level = 3, label = Properties.Resources.labelPropertyZoomlevelResolution_1_8 });
                data.Add(new ZoomlevelData() { level = 4, label = Properties.Resources.labelPropertyZoomlevelResolution_1_16 });
                data.Add(new ZoomlevelData() { level = 5, label = Properties.Resources.labelPropertyZoomlevelResolution_1_32 });
                data.Add(new ZoomlevelData() { level = 6, label = Properties.Resources.labelPropertyZoomlevelResolution_1_64 });
                data.Add(new ZoomlevelData() { level = 7, label = Properties.Resources.labelPropertyZoomlevelResolution_1_128 });
                data.Add(new ZoomlevelData() { level = 8, label = Properties.Resources.labelPropertyZoomlevelResolution_1_256 });
                data.Add(new ZoomlevelData() { level = 9, label = Properties.Resources.labelPropertyZoomlevelResolution_1_512 });
                this.switchZoomlevel.ItemsSource = data;
                this.switchZoomlevel.SelectedIndex = Settings.Default.ZoomlevelResolution;
                m_bZoomLevelsRead = true;
            }
        }

        /// <summary>
        /// Subscribed in the Loaded handler, so a checked state restored before load doesn't expand
        /// the group; after that, ticking compression opens the group so a type can be chosen.
        /// </summary>
        private void switchTiffCompression_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.groupboxTiffCompression.IsExpanded = true;
        }
        
        /// <summary>
        /// Opens the server folder browser with the current login and folder, passing this window
        /// as actwindow; the window's opacity is set back to 1 when the browser returns false or
        /// throws.
        /// </summary>
        private void btnSelectOutputServerFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ServerFolderWindow servfolderwin = new ServerFolderWindow(false, this.m_connectionSelectedOutput, this.m_folderdataSelected);
            servfolderwin.actwindow = this;
            servfolderwin.isMain = false;
            servfolderwin.isJustLogin = false;
            try
            {
                if (servfolderwin.ShowDialog() == false)
                {
                    this.Opacity = 1;
                }
            }
            catch
            {
                this.Opacity = 1;
            }
        }
        /// <summary>
        /// Stores the chosen folder, which the save paths use by id or path in folder mode, and
        /// shows its server and directory paths.
        /// </summary>
        public void setCCPath(FolderData folder, string path, string serverpath, string directorypath)
        {
            this.m_folderdataSelected = folder;
            txtOutputServer.Text = serverpath;
            txtOutputServerFolder.Text = directorypath;
        }
        private void switchTiledTiffCompressionType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            initTiledTiffCompression();
        }

        /// <summary>
        /// Channel-wise generation enables and expands the color group, while pseudo-colorized
        /// disables and folds it; setSwitchesVisibility applies the same rule for tiled TIFF
        /// output.
        /// </summary>
        private void switchTiledTiffFileGeneration_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (switchTiledTiffFileGeneration.SelectedValue != null)
            {
                switch (switchTiledTiffFileGeneration.SelectedValue.ToString())
                {
                    case "tiledtiffFileGenerationChannelWise":
                        {
                            groupboxFLColor.IsExpanded = true;
                            groupboxFLColor.IsEnabled = true;
                            break;
                        }
                    case "tiledtiffFileGenerationPseudoColorized":
                        {
                            groupboxFLColor.IsExpanded = false;
                            groupboxFLColor.IsEnabled = false;
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Only the tiled JPEG item uses a rate: it shows and enables the box, and any other item
        /// hides and disables it. The rate check then re-runs, so switching to an uncompressed type
        /// lets non-numeric text pass, since a disabled box isn't judged on parsing.
        /// </summary>
        private void initTiledTiffCompression()
        {
            if (switchTiledTiffCompressionType.SelectedValue != null)
            {
                if (switchTiledTiffCompressionType.SelectedValue.ToString() == "tiledtiffCompressionJpeg")
                {
                    this.containerTiledTiffCompressionRate.Visibility = Visibility.Visible;
                    switchTiledTiffCompressionRate.IsEnabled = true;
                }
                else
                {
                    this.containerTiledTiffCompressionRate.Visibility = Visibility.Collapsed;
                    switchTiledTiffCompressionRate.IsEnabled = false;
                }
                checkTiledTiffCompressionRate();
            }
        }
        /// <summary>
        /// Seeds the shared login info from the current connection, runs the login window with the
        /// pool's BeginConnectServer, and on an accepted dialog fetches the pooled connection for
        /// the entered server, user and security setting. Any exception is swallowed and leaves the
        /// previous state.
        /// </summary>
        private void btnSelectOutputServer_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Without a current connection, the login window starts from whatever
                // LoginInfoInstance already holds.
                if (m_connectionSelectedOutput != null)
                {
                    ServerLoginWindow.LoginInfoInstance = new ServerLoginWindow.LoginInfo()
                    {
                        servername = m_connectionSelectedOutput.server,
                        username = m_connectionSelectedOutput.username,
                        password = m_connectionSelectedOutput.password,
                        secureconnection = m_connectionSelectedOutput.secure
                    };
                }

                ServerLoginWindow loginWindow = new ServerLoginWindow();
                loginWindow.Owner = this;
                loginWindow.LoginFunction = ConverterService.ConnectionPoolSingleton.Instance.BeginConnectServer; // wich login function should be called
                loginWindow.ShowDialog();
                // Only an accepted dialog with login info still set leads to a connection lookup;
                // any other result keeps the previous connection.
                if (loginWindow.DialogResult.HasValue == true && loginWindow.DialogResult == true && ServerLoginWindow.LoginInfoInstance != null)
                {
                    ClCHand.wrapper.SeClientConnectionHandler clc =
                    ConverterService.ConnectionPoolSingleton.Instance.GetConnection(
                    ServerLoginWindow.LoginInfoInstance.servername,
                    ServerLoginWindow.LoginInfoInstance.username,
                    ServerLoginWindow.LoginInfoInstance.secureconnection
                            );
                    // A found connection replaces m_connectionSelectedOutput as a new object, so
                    // commands already holding the old one are not affected.
                    if (clc != null)
                    {
                        m_connectionSelectedOutput = new ServerConnection()
                        {
                            client = clc,
                            server = ServerLoginWindow.LoginInfoInstance.servername,
                            secure = ServerLoginWindow.LoginInfoInstance.secureconnection,
                            username = ServerLoginWindow.LoginInfoInstance.username,
                            password = ServerLoginWindow.LoginInfoInstance.password
                        };
                        this.setOutputLoginInfo(true);
                    }
                    else
                    {
                        // With no pooled connection, both the dialog's connection and the shared
                        // login info are cleared, and the save paths then store empty credentials.
                        m_connectionSelectedOutput = null;
                        ServerLoginWindow.LoginInfoInstance = null;
                        this.setOutputLoginInfo(false);
                    }
                }
                this.Opacity = 1;
            }
            catch
            {

            }
        }

        /// <summary>
        /// When logged in, this shows the logged-in image, enables the server panel, sets the
        /// tooltip to the user name and writes the server box as scheme plus server. When logged
        /// out, it clears the image, tooltip and both boxes and disables the panel. Logged-in mode
        /// reads m_connectionSelectedOutput, so that connection must be set before the call.
        /// </summary>
        public void setOutputLoginInfo(bool loggedin)
        {
            if (loggedin == true)
            {
                this.UpdateOutputServerSessionBtnImageIcon(true);
                this.panelServerOutput.IsEnabled = true;
                this.btnSelectOutputServer.ToolTip = Converter.Properties.Resources.labelButtonLoggedInAs + " " + m_connectionSelectedOutput.username;
                string szServer = ((m_connectionSelectedOutput.secure == true) ? "https://" : "http://") + m_connectionSelectedOutput.server;
                // The folder box is cleared when the server text changes, or when the folder
                // belongs to another user, so a folder from a different login isn't kept.
                if (this.txtOutputServer.Text != szServer)
                {
                    this.txtOutputServerFolder.Text = "";
                    this.txtOutputServer.Text = szServer;
                }
                else
                {
                    // The server text is unchanged here, so only the folder owner decides whether
                    // the folder box is cleared.
                    if (m_folderdataSelected != null)
                    {
                        if (m_folderdataSelected.username != m_connectionSelectedOutput.username)
                        {
                            this.txtOutputServerFolder.Text = "";
                            this.txtOutputServer.Text = szServer;
                        }
                    }
                }
            }
            else
            {
                this.UpdateOutputServerSessionBtnImageIcon(false);
                this.btnSelectOutputServer.ToolTip = "";
                this.panelServerOutput.IsEnabled = false;
                this.txtOutputServer.Text = "";
                this.txtOutputServerFolder.Text = "";
            }
        }

        /// <summary>
        /// Builds a pack URI for an image compiled into this assembly's resources, using the
        /// assembly's own name, so the image loads from the application rather than from a file
        /// path.
        /// </summary>
        private void UpdateOutputServerSessionBtnImageIcon(bool bLoggedIn)
        {
            string AssmName = this.GetType().Assembly.GetName().Name;
            string imageSource = (bLoggedIn) ? "Resources/Icons/cc-mu-btnico-logout.png" : "Resources/Icons/cc-mu-btnico-login.png";

            string strPackUri = string.Format("pack://application:,,,/{0};component/{1}", AssmName, imageSource);
            this.OutputServerSessionImage.Source = new BitmapImage(new Uri(strPackUri));
        }



        /// <summary>
        /// The Checked and Unchecked handlers forward to HandleTransferOnlyChecked, which the
        /// Loaded handler also calls for a state restored before load.
        /// </summary>
        private void switchTransferOnly_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            HandleTransferOnlyChecked(true);
        }

        private void switchTransferOnly_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            HandleTransferOnlyChecked(false);
        }

        /// <summary>
        /// Forwards to HandleArchiveAnnotationsChecked, which the Loaded handler also calls for a
        /// state restored before load.
        /// </summary>
        private void switchArchiveAnnotations_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            HandleArchiveAnnotationsChecked(true);
        }

        private void switchArchiveAnnotations_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            HandleArchiveAnnotationsChecked(false);
        }
        private void switchExportAnnotationMetadata_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void switchExportAnnotationMetadata_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// JPEG compression in MRXS output rules out transfer-only: the rate box is enabled and
        /// shown, and transfer-only is cleared and locked. Clearing it raises that box's Unchecked
        /// event.
        /// </summary>
        private void switchJpegCompressionInMrxs_Checked(object sender, RoutedEventArgs e)
        {
            this.switchJpegCompressionInMrxsRate.IsEnabled = true;
            this.containerJpegCompressionInMrxs.Visibility = Visibility.Visible;
            this.switchTransferOnly.IsChecked = false;
            this.switchTransferOnly.IsEnabled = false;
        }

        /// <summary>
        /// Transfer-only becomes selectable again but stays unchecked, and the rate box is disabled
        /// and collapsed.
        /// </summary>
        private void switchJpegCompressionInMrxs_Unchecked(object sender, RoutedEventArgs e)
        {
            this.switchJpegCompressionInMrxsRate.IsEnabled = false;
            this.containerJpegCompressionInMrxs.Visibility = Visibility.Collapsed;
            this.switchTransferOnly.IsEnabled = true;
        }

        /// <summary>
        /// The null tests cover Checked events raised while InitializeComponent is still assigning
        /// controls from the XAML.
        /// </summary>
        private void switchLocalOutput_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Always allow anonymization when saving in local folder
            if (null != this.switchAnonymizeSlide)
            {
                this.switchAnonymizeSlide.IsEnabled = true;
            }

            // Metadata export is re-enabled for local output only while no conversion is running;
            // switchServerOutput_Checked clears and disables it for server output.
            if (!m_bIsConverting && null != this.switchExportAnnotationMetadata)
            {
                this.switchExportAnnotationMetadata.IsEnabled = true;
            }
        }

        private void switchLocalOutput_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void switchServerOutput_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Update dependencies and anonymize slide  enabled status
            if (true == this.chbxServerParsedFolder.IsChecked)
            {
                // Reapplies the barcode/anonymize exclusion right away when parsed mode was
                // already selected before switching to server output.
                this.HandleServerParsedFolderChecked();
            }

            // dependent on current implementation:
            // export not supported on server
            if (null != this.switchExportAnnotationMetadata)
            {
                this.switchExportAnnotationMetadata.IsChecked = false;
                this.switchExportAnnotationMetadata.IsEnabled = false;
            }
        }

        private void switchServerOutput_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Parsed mode brings in the naming rules; see HandleServerParsedFolderChecked.
        /// </summary>
        private void switchServerParsedFolder_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            this.HandleServerParsedFolderChecked();
        }

        private void switchServerParsedFolder_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Update anonymize slide enabled status
            if (this.txtInputFormat.Text == "inMrxs")
            {
                // Leaving parsed mode with MRXS input re-enables anonymization only when the
                // barcode box is checked, the state in which HandleServerParsedFolderChecked had
                // disabled it.
                if (true == this.chbxServerUseBarcode.IsChecked)
                {
                    this.switchAnonymizeSlide.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Barcode naming and anonymization exclude each other; the anonymize handlers enforce the
        /// other direction for MRXS input in parsed mode.
        /// </summary>
        private void switchServerUseBarcode_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Update anonymize slide enabled status
            this.switchAnonymizeSlide.IsEnabled = false;
        }

        private void switchServerUseBarcode_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Update anonymize slide enabled status
            this.switchAnonymizeSlide.IsEnabled = true;
        }

        private void switchAnonymizeSlide_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.txtInputFormat.Text == "inMrxs") // geht weil: MRXS hat img_x_y also Bild-Index und keine propriätären Annotations als Namen
            {
                // In parsed mode, an anonymized MRXS slide can't keep barcode naming, so naming
                // switches to slide name and the barcode box is locked.
                if (true == this.chbxServerParsedFolder.IsChecked)
                {
                    this.chbxServerUseBarcode.IsEnabled = false;
                    this.chbxServerUseBarcode.IsChecked = false;
                    this.chbxServerUseSlideName.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Unlocking the barcode box leaves slide-name naming selected; barcode naming must be
        /// picked again.
        /// </summary>
        private void switchAnonymizeSlide_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.txtInputFormat.Text == "inMrxs")
            {
                if (true == this.chbxServerParsedFolder.IsChecked)
                {
                    this.chbxServerUseBarcode.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Shows the anonymize switch only when both input and output are among MRXS, SVS, NDPI and
        /// DICOM. For example, NDPI to MRXS shows it, while MRXS to tiled TIFF and any TIFF, JPG or
        /// ROCHE input hide it.
        /// </summary>
        private void HandleAnonymizeSlideVisibility(SlideFormat input, SlideFormat output)
        {
            switch (input)
            {
                case SlideFormat.MRXS:
                case SlideFormat.SVS:
                case SlideFormat.NDPI:
                case SlideFormat.DICOM:
                    switch (output)
                    {
                        case SlideFormat.MRXS:
                        case SlideFormat.SVS:
                        case SlideFormat.NDPI:
                        case SlideFormat.DICOM:
                            this.setVisible(this.switchAnonymizeSlide);
                            break;
                        default:
                            this.setHidden(this.switchAnonymizeSlide);
                            break;
                    }
                    break;
                default:
                    this.setHidden(this.switchAnonymizeSlide);
                    break;
            }
        }
        /// <summary>
        /// For MRXS input in parsed mode, barcode naming and anonymization exclude each other: a
        /// checked barcode box disables anonymization, and a checked anonymize box locks and clears
        /// barcode naming and selects slide name. Other inputs always use slide-name naming in
        /// parsed mode.
        /// </summary>
        private void HandleServerParsedFolderChecked()
        {
            if (this.txtInputFormat.Text == "inMrxs")
            {
                if (true == this.chbxServerUseBarcode.IsChecked)
                {
                    this.switchAnonymizeSlide.IsEnabled = false;
                }
                // The barcode box is usable exactly while anonymization is off; IsChecked.Value
                // assumes the anonymize box is not indeterminate.
                this.chbxServerUseBarcode.IsEnabled = !this.switchAnonymizeSlide.IsChecked.Value;
                if (true == this.switchAnonymizeSlide.IsChecked)
                {
                    this.chbxServerUseBarcode.IsChecked = false;
                    this.chbxServerUseSlideName.IsChecked = true;
                }
            }
            else
            {
                this.chbxServerUseBarcode.IsEnabled = false;
                this.chbxServerUseBarcode.IsChecked = false;
                this.chbxServerUseSlideName.IsChecked = true;
            }
        }

        /// <summary>
        /// Transfer-only excludes archived annotations and JPEG in MRXS: checking it clears and
        /// locks both and hides the JPEG rate container, while unchecking only unlocks them.
        /// </summary>
        private void HandleTransferOnlyChecked(bool bChecked)
        {
            // During a conversion in normal mode nothing changes, which leaves the locks from
            // initFinished in place.
            if (m_bIsConverting && !m_bExternalCallMode)
            {
                return;
            }
            if (bChecked == true)
            {
                // handle archive annotation dependencies:
                this.switchArchiveAnnotations.IsChecked = false;
                this.switchArchiveAnnotations.IsEnabled = false;

                // handle jpeg compresed mrxs output dependencies:
                this.switchJpegCompressionInMrxs.IsChecked = false;
                this.switchJpegCompressionInMrxs.IsEnabled = false;
                this.containerJpegCompressionInMrxs.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.switchArchiveAnnotations.IsEnabled = true;
                this.switchJpegCompressionInMrxs.IsEnabled = true;
            }
        }

        /// <summary>
        /// Archiving excludes transfer-only, so checking it clears and locks transfer-only.
        /// Unchecking unlocks transfer-only only while JPEG in MRXS is off, since that option locks
        /// it too.
        /// </summary>
        private void HandleArchiveAnnotationsChecked(bool bChecked)
        {
            if (m_bIsConverting && !m_bExternalCallMode)
            {
                return;
            }
            if (bChecked == true)
            {
                // handle transfer dependencies:
                this.switchTransferOnly.IsChecked = false;
                this.switchTransferOnly.IsEnabled = false;
            }
            else
            {
                // JPEG in MRXS still excludes transfer-only, so the lock stays while that box is
                // checked.
                if (false == this.switchJpegCompressionInMrxs.IsChecked)
                {
                    this.switchTransferOnly.IsEnabled = true;
                }
            }
        }
        /// <summary>
        /// Read by the opener after the dialog closes; it stays NOT_IMPLEMENTED unless the add
        /// button succeeded in normal mode.
        /// </summary>
        public SlideFormat SelectedOutputFormat { get; set; }

        /// <summary>
        /// Reads the owner MainWindow's input combo, so it needs Owner to be a MainWindow with a
        /// selection; unknown values give NOT_IMPLEMENTED.
        /// </summary>
        public SlideFormat getInputFormat()
        {
            MainWindow converter = Owner as MainWindow;
            switch (converter.comboboxInputFormat.SelectedValue.ToString())
            {
                case "inMrxs":
                    {
                        return SlideFormat.MRXS;
                    }
                case "inDicom":
                    {
                        return SlideFormat.DICOM;
                    }
                case "inHamamatsu":
                    {
                        return SlideFormat.NDPI;
                    }
                case "inAperio":
                    {
                        return SlideFormat.SVS;
                    }
                case "inRocheTiff":
                    {
                        return SlideFormat.ROCHE;
                    }
                case "inTiff":
                    {
                        return SlideFormat.TIFF;
                    }
                case "inImage":
                    {
                        return SlideFormat.JPG;
                    }
                default:
                    {
                        return SlideFormat.NOT_IMPLEMENTED;
                    }
            }
        }
        /// <summary>
        /// Uses the same value strings as setOutputFormatProperty; unknown values give
        /// NOT_IMPLEMENTED.
        /// </summary>
        public SlideFormat getOutputFormat()
        {
            switch (this.switchOutputFormat.SelectedValue.ToString())
            {
                case "outMrxs":
                    {
                        return SlideFormat.MRXS;
                    }
                case "outDicom":
                    {
                        return SlideFormat.DICOM;
                    }
                case "outTiledTiff":
                    {
                        return SlideFormat.TIFF;
                    }
                case "outAperio":
                    {
                        return SlideFormat.SVS;
                    }
                case "outRoche":
                    {
                        return SlideFormat.ROCHE;
                    }
                default:
                    {
                        return SlideFormat.NOT_IMPLEMENTED;
                    }
            }
        }
        /// <summary>
        /// Anything but a checked local box, including null, counts as server output.
        /// </summary>
        public FileType getOutputType()
        {
            if (this.chbxLocalOutput.IsChecked == true)
            {
                return FileType.FT_LOCAL;
            }
            else
            {
                return FileType.FT_SERVER;
            }
        }
        /// <summary>
        /// Returns the cleaned path (see CorrectPath) without changing the box text;
        /// checkOutputFolder judges the raw text instead.
        /// </summary>
        public string getOutputFolder()
        {
            return CorrectPath(this.txtOutputFolder.Text);
        }
        /// <summary>
        /// Trimmed on read, whereas setOutputServer stores the text as given.
        /// </summary>
        public string getOutputServer()
        {
            return txtOutputServer.Text.Trim();
        }
        public string getOutputServerFolder()
        {
            return txtOutputServerFolder.Text.Trim();
        }
        /// <summary>
        /// Stores the text unchanged; cleaning happens only when it is read back through
        /// getOutputFolder.
        /// </summary>
        public void setOutputFolder(string folder)
        {
            txtOutputFolder.Text = folder;
        }
        public void setOutputServer(string server)
        {
            txtOutputServer.Text = server;
        }
        public void setOutputServerFolder(string folder)
        {
            txtOutputServerFolder.Text = folder;
        }
        /// <summary>
        /// True once isEdit has run; it selects the command-based paths in checkSwitches,
        /// getZoomlevels, the output-format handler and the Loaded handler.
        /// </summary>
        public bool m_bEditSetting = false;
        /// <summary>
        /// Set in the Loaded handler from the constructor's command; while it is non-null, output
        /// format changes refresh the delete option and the zoom list.
        /// </summary>
        public Command m_cmdSelected = null;
        /// <summary>
        /// Set after any zoom list is built; only the edit branch of getZoomlevels tests it, so the
        /// input slide is opened at most once there.
        /// </summary>
        public bool m_bZoomLevelsRead = false;

        /// <summary>
        /// Item bound to the zoom combo: level matches the list index and the stored value, and
        /// label is the text shown, which edit mode extends with the level's size.
        /// </summary>
        public class ZoomlevelData
        {
            public int level { get; set; }
            public string label { get; set; }
        }

    }
}
