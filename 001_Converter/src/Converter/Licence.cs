/*
 * Holds one flag per slide conversion direction. The constructor fills the locked flags from
 * LicenseHandler and sets MRXS to tiled TIFF, plain TIFF to MRXS and image to MRXS to true
 * unconditionally. The setIn methods enable or disable input-format combo box items and pick a
 * default input. The setOut methods do the same for output items given the chosen input, each
 * selecting its item only when no format earlier in a fixed priority order is allowed.
 * licencedFeatures turns the same flags into a readable list, and the handler is disposed in the
 * finalizer.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using ConverterInterop;

namespace Converter
{
    /// <summary>
    /// License Class
    /// </summary>
    public class Licence
    {
        /// <summary>
        /// Initialised to true and not touched by the constructor, so with default values MRXS
        /// input and MRXS output are always available.
        /// </summary>
        public bool MrxsToMrxs = true;

        public bool MrxsToDicom;
        public bool MrxsToRocheTiff;
        public bool MrxsToAperioTiff;
        public bool MrxsToTiledTiff;

        public bool DicomToMrxs;
        public bool AperioToMrxs;
        public bool HamamatsuToMrxs;
        public bool TiffToMrxs;
        public bool RocheTiffToMrxs;
        public bool ImageToMrxs;

        /// <summary>
        /// Created with the object and used only in the constructor; it is released in the
        /// finalizer rather than at a fixed point.
        /// </summary>
        private LicenseHandler licHandler = new LicenseHandler();
        /// <summary>
        /// Constructor
        /// </summary>
        public Licence()
        {
            // Each locked direction is queried once here, and the fields are not refreshed later,
            // so a new Licence is needed to see a changed license.
            MrxsToDicom = licHandler.LockLicenseMRXSToDicom();
            MrxsToRocheTiff = licHandler.LockLicenseMRXSToRocheTiff();
            MrxsToAperioTiff = licHandler.LockLicenseMRXSToSVS();
            MrxsToTiledTiff = true;
            DicomToMrxs = licHandler.LockLicenseDicomToMRXS();
            AperioToMrxs = licHandler.LockLicenseSVSToMRXS();
            HamamatsuToMrxs = licHandler.LockLicenseNDPToMRXS();
            RocheTiffToMrxs = licHandler.LockLicenseRocheTiffToMRXS();
            TiffToMrxs = true;
            ImageToMrxs = true;
        }
        ~Licence()
        {
            // Runs on the garbage collector's finalizer thread at an unspecified time.
            licHandler.Dispose();
        }

        public void setInMrxs(ComboBoxItem cbi)
        {
            // MRXS input is enabled and selected whenever any conversion from MRXS is allowed,
            // which with the constructor's values is always the case; it is the highest-priority
            // default input.
            if (MrxsToMrxs || MrxsToDicom || MrxsToRocheTiff || MrxsToAperioTiff || MrxsToTiledTiff)
            {
                cbi.IsEnabled = true;
                cbi.IsSelected = true;
            }
            else
            {
                cbi.IsEnabled = false;
            }
        }
        public void setInDicom(ComboBoxItem cbi)
        {
            // DICOM input is only enabled or disabled, never chosen as the default.
            if (DicomToMrxs)
            {
                cbi.IsEnabled = true;
            }
            else
            {
                cbi.IsEnabled = false;
            }
        }
        public void setInAperio(ComboBoxItem cbi)
        {
            if (AperioToMrxs)
            {
                cbi.IsEnabled = true;
                // SVS input becomes the default only when no conversion from MRXS is allowed.
                if (!MrxsToMrxs && !MrxsToDicom && !MrxsToRocheTiff && !MrxsToAperioTiff && !MrxsToTiledTiff)
                {
                    cbi.IsSelected = true;
                }
            }
            else
            {
                cbi.IsEnabled = false;
            }
        }
        public void setInHamamatsu(ComboBoxItem cbi)
        {
            if (HamamatsuToMrxs)
            {
                cbi.IsEnabled = true;
                // NDPI input becomes the default only when none of these flags is set; this
                // condition tests AperioToMrxs in place of MrxsToTiledTiff.
                if (!MrxsToMrxs && !MrxsToDicom && !MrxsToRocheTiff && !MrxsToAperioTiff && !AperioToMrxs)
                {
                    cbi.IsSelected = true;
                }
            }
            else
            {
                cbi.IsEnabled = false;
            }
        }
        public void setInRocheTiff(ComboBoxItem cbi)
        {
            if (RocheTiffToMrxs)
            {
                cbi.IsEnabled = true;
                // Roche TIFF input is the default only when every listed higher-priority flag is
                // false.
                if (!MrxsToMrxs && !MrxsToDicom && !MrxsToRocheTiff && !MrxsToAperioTiff && !AperioToMrxs && !HamamatsuToMrxs)
                {
                    cbi.IsSelected = true;
                }
            }
            else
            {
                cbi.IsEnabled = false;
            }
        }
        public void setInTiff(ComboBoxItem cbi)
        {
            if (TiffToMrxs)
            {
                cbi.IsEnabled = true;
                // Plain TIFF uses the same condition as Roche TIFF.
                if (!MrxsToMrxs && !MrxsToDicom && !MrxsToRocheTiff && !MrxsToAperioTiff && !AperioToMrxs && !HamamatsuToMrxs)
                {
                    cbi.IsSelected = true;
                }
            }
            else
            {
                cbi.IsEnabled = false;
            }
        }
        public void setInImage(ComboBoxItem cbi)
        {
            if (ImageToMrxs)
            {
                cbi.IsEnabled = true;
                // Image input is last in priority and adds TiffToMrxs to the condition. The
                // constructor sets that flag to true, so with constructor values this method never
                // selects the item.
                if (!MrxsToMrxs && !MrxsToDicom && !MrxsToRocheTiff && !MrxsToAperioTiff && !AperioToMrxs && !HamamatsuToMrxs && !TiffToMrxs)
                {
                    cbi.IsSelected = true;
                }
            }
            else
            {
                cbi.IsEnabled = false;
            }
        }
        public void setOutMrxs(ComboBoxItem cbi, ConverterService.SlideFormat input)
        {
            // The item starts disabled and deselected. Only a matching input whose conversion to
            // MRXS is allowed enables and selects it.
            cbi.IsEnabled = false;
            cbi.IsSelected = false;
            switch (input)
            {
                case ConverterService.SlideFormat.MRXS:
                    if (MrxsToMrxs)
                    {
                        cbi.IsEnabled = true;
                        cbi.IsSelected = true;
                        return;
                    }
                    else
                    {
                        return;
                    }
                case ConverterService.SlideFormat.DICOM:
                    if (DicomToMrxs)
                    {
                        cbi.IsEnabled = true;
                        cbi.IsSelected = true;
                        return;
                    }
                    else
                    {
                        return;
                    }
                case ConverterService.SlideFormat.SVS:
                    if (AperioToMrxs)
                    {
                        cbi.IsEnabled = true;
                        cbi.IsSelected = true;
                        return;
                    }
                    else
                    {
                        return;
                    }
                case ConverterService.SlideFormat.NDPI:
                    if (HamamatsuToMrxs)
                    {
                        cbi.IsEnabled = true;
                        cbi.IsSelected = true;
                        return;
                    }
                    else
                    {
                        return;
                    }
                case ConverterService.SlideFormat.ROCHE:
                    if (RocheTiffToMrxs)
                    {
                        cbi.IsEnabled = true;
                        cbi.IsSelected = true;
                        return;
                    }
                    else
                    {
                        return;
                    }
                case ConverterService.SlideFormat.TIFF:
                    if (TiffToMrxs)
                    {
                        cbi.IsEnabled = true;
                        cbi.IsSelected = true;
                        return;
                    }
                    else
                    {
                        return;
                    }
                case ConverterService.SlideFormat.JPG:
                    if (ImageToMrxs)
                    {
                        cbi.IsEnabled = true;
                        cbi.IsSelected = true;
                        return;
                    }
                    else
                    {
                        return;
                    }
                // Formats without a to-MRXS flag leave the item disabled.
                default:
                    return;
            }

        }
        public void setOutDicom(ComboBoxItem cbi, ConverterService.SlideFormat input)
        {
            // DICOM output exists only for MRXS input. It becomes the selected default only when
            // MRXS to MRXS is not allowed, and a disabled item is not deselected here.
            if (input == ConverterService.SlideFormat.MRXS && MrxsToDicom)
            {
                cbi.IsEnabled = true;
                if (!MrxsToMrxs)
                {
                    cbi.IsSelected = true;
                }
            }
            else
            {
                cbi.IsEnabled = false;
            }
        }
        public void setOutAperioTiff(ComboBoxItem cbi, ConverterService.SlideFormat input)
        {
            // Aperio output comes after DICOM in priority, so it is selected only when neither
            // MRXS nor DICOM output is allowed.
            if (input == ConverterService.SlideFormat.MRXS && MrxsToAperioTiff)
            {
                cbi.IsEnabled = true;
                if (!MrxsToMrxs && !MrxsToDicom)
                {
                    cbi.IsSelected = true;
                }
            }
            else
            {
                cbi.IsEnabled = false;
            }
        }
        public void setOutRocheTiff(ComboBoxItem cbi, ConverterService.SlideFormat input)
        {
            // Roche TIFF output is selected only when MRXS, DICOM and Aperio outputs are all
            // unavailable.
            if (input == ConverterService.SlideFormat.MRXS && MrxsToRocheTiff)
            {
                cbi.IsEnabled = true;
                if (!MrxsToMrxs && !MrxsToDicom && !MrxsToAperioTiff)
                {
                    cbi.IsSelected = true;
                }
            }
            else
            {
                cbi.IsEnabled = false;
            }
        }
        public void setOutTiledTiff(ComboBoxItem cbi, ConverterService.SlideFormat input)
        {
            // Tiled TIFF is last in the output priority. With its flag set by the constructor it
            // is enabled for MRXS input, but selected only when every other output from MRXS is
            // off.
            if (input == ConverterService.SlideFormat.MRXS && MrxsToTiledTiff)
            {
                cbi.IsEnabled = true;
                if (!MrxsToMrxs && !MrxsToDicom && !MrxsToAperioTiff && !MrxsToRocheTiff)
                {
                    cbi.IsSelected = true;
                }
            }
            else
            {
                cbi.IsEnabled = false;
            }
        }

        public string licencedFeatures()
        {
            // Appends one line per allowed direction in a fixed order, each ending in a newline.
            string s = "";
            if (MrxsToMrxs)
            {
                s += "MRXS to MRXS\n";
            }
            if (MrxsToDicom)
            {
                s += "MRXS to DICOM\n";
            }
            if (MrxsToRocheTiff)
            {
                s += "MRXS to ROCHETIFF\n";
            }
            if (MrxsToAperioTiff)
            {
                s += "MRXS to SVS\n";
            }
            if (MrxsToTiledTiff)
            {
                s += "MRXS to TILEDTIFF\n";
            }
            if (DicomToMrxs)
            {
                s += "DICOM to MRXS\n";
            }
            if (AperioToMrxs)
            {
                s += "SVS to MRXS\n";
            }
            if (HamamatsuToMrxs)
            {
                s += "NDP to MRXS\n";
            }
            if (TiffToMrxs)
            {
                s += "PLAINTIFF to MRXS\n";
            }
            if (RocheTiffToMrxs)
            {
                s += "ROCHETIFF to MRXS\n";
            }
            if (ImageToMrxs)
            {
                s += "PLAINIMAGE to MRXS\n";
            }
            // Removes the trailing newline; for example, with only MrxsToMrxs set the result is
            // "MRXS to MRXS".
            if (s != "")
            {
                s = s.Substring(0, s.Length - 1);
            }
            // With no flag set, the text is "No licence!" instead of an empty string.
            if (s == "")
            {
                s += "No licence!";
            }
            return s;
        }
    }
}
