/*
 * Turns a spreadsheet in XLS, XLSX, ODS or CSV form into a MIVATIXProject. Import loads the bytes
 * or stream into a GemBox ExcelFile, and ImportSpreadSheet then reads Lookup-sheet rows through
 * SampleReader and SampleSerializer until an empty row. The cores are grouped by donor id and by
 * recipient block id, and each recipient block's core and donor layouts are read through
 * LayoutReader. Finally everything is copied into the serializable Model types. The static
 * SourceFormats list is built once, before first use of the class, and names only XLS, XLSX and
 * ODS.
 */
using GemBox.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using MIVATIX.Provider.Project.Import.Model;
using MIVATIX.Provider.Project.Import.SpreadSheet;
using MIVATIX.Provider.Project.Import.SpreadSheet.Model;

namespace MIVATIX.Provider.Project.Import
{
    /// <summary>
    /// Thrown when the spreadsheet content does not meet what the readers require, such as a
    /// missing Lookup sheet, a missing required column header or a missing required value.
    /// </summary>
    [Serializable]
    public class SpreadSheetValidationException : Exception
    {
        public SpreadSheetValidationException(string message) : base(message)
        {

        }
    }

    /// <summary>
    /// Thrown by LoadSpreadSheet for a format value it has no loader for; the message is the enum
    /// member's name.
    /// </summary>
    [Serializable]
    public class NotSupportedFileFormatException : Exception
    {
        public NotSupportedFileFormatException(string message) : base(message)
        {

        }
    }

    public class ProjectImporter
    {
        /// <summary>
        /// Prepended to the hex ARGB color read from the Lookup sheet, giving values such as
        /// #FFFF0000.
        /// </summary>
        private const string ColorPrefix = "#";
        /// <summary>
        /// Unit suffix stripped from donor core height texts, so "2.5 mm" is stored as "2.5".
        /// </summary>
        private const string CoreHeightDimension = " mm";

        public static Model.SourceFormats SourceFormats { get; private set; }

        /// <summary>
        /// Runs once before first use of the type. CSV can be loaded by LoadSpreadSheet but is not
        /// listed here.
        /// </summary>
        static ProjectImporter()
        {
            SourceFormats = new Model.SourceFormats();
            SourceFormats.Formats.Add(new Model.SourceFormat(Model.Format.EXCEL_XLS, "xls", "Microsoft Excel Files (*.xls)"));
            SourceFormats.Formats.Add(new Model.SourceFormat(Model.Format.EXCEL_XLSX, "xlsx", "Microsoft 2007-20XX Excel Files (*.xlsx)"));
            SourceFormats.Formats.Add(new Model.SourceFormat(Model.Format.LIBRE_CALCULATOR, "ods", "Open document format (*.ods)"));
        }

        public MIVATIXProject Import(byte[] sourceBytes, Model.Format sourceFormat)
        {
            // Only this overload checks for null; the bytes are wrapped in a MemoryStream and
            // handed to the stream overload.
            if(sourceBytes == null)
            {
                throw new ArgumentNullException("sourceBytes");
            }

            return Import(new MemoryStream(sourceBytes), sourceFormat);
        }

        public MIVATIXProject Import(System.IO.Stream inputStream, Model.Format sourceFormat)
        {
            // Every imported project is stamped with version 1.0, whatever the source file
            // contains.
            var project = new MIVATIXProject("1.0");
            var spreadsheet = LoadSpreadSheet(inputStream, sourceFormat);
            ImportSpreadSheet(project, spreadsheet, sourceFormat);
            return project;
        }

        /// <summary>
        /// The declared format alone decides which GemBox loader reads the stream, because the
        /// content itself is not inspected.
        /// </summary>
        public ExcelFile LoadSpreadSheet(Stream stream, Model.Format fileFormat)
        {
            SpreadsheetInfo.SetLicense("YOUR-GEMBOX-LICENSE-KEY");
            var excelFile = new ExcelFile();
            switch (fileFormat)
            {
                case Model.Format.EXCEL_XLS:
                    excelFile.LoadXls(stream);
                    break;
                case Model.Format.EXCEL_XLSX:
                    excelFile.LoadXlsx(stream, XlsxOptions.None);
                    break;
                case Model.Format.LIBRE_CALCULATOR:
                    excelFile.LoadOds(stream, OdsOptions.None);
                    break;
                case Model.Format.CSV:
                    excelFile.LoadCsv(stream, CsvType.CommaDelimited);
                    break;
                default:
                    throw new NotSupportedFileFormatException(Enum.GetName(typeof(Model.Format), fileFormat));
            }
            return excelFile;
        }

        public void ImportSpreadSheet(MIVATIXProject project, ExcelFile spreadsheet, Model.Format fileFormat)
        {
            // SampleReader looks up the Lookup sheet in its constructor, so a file without one
            // throws SpreadSheetValidationException here.
            SampleReader reader = new SampleReader(spreadsheet);
            var samplesDeserializer = new SampleSerializer();
            var rawSampleCollection = new Dictionary<int, SpreadSheet.Model.Core>();
            // Each pass hands the reader to the deserializer, which fills rawSampleCollection; the
            // loop stops once the reader's current row has no non-null cell.
            while (!reader.AtEnd)
            {
                samplesDeserializer.DeSerialize(reader, rawSampleCollection);
            }

            // Collect donor and MIVATIX block information and assemble them.
            var donorBlocks = new Dictionary<string, SpreadSheet.Model.DonorBlock>();
            var recipientBlocks = new Dictionary<string, SpreadSheet.Model.MIVATIXBlock>();
            foreach (SpreadSheet.Model.Core core in rawSampleCollection.Values)
            {
                // Cores without a donor id join no donor block, but they are still assigned to
                // their recipient block below.
                if (!string.IsNullOrEmpty(core.DonorId))
                {
                    // The first core seen for a donor id supplies the block's name; later cores
                    // with the same id only add themselves to its list.
                    if (!donorBlocks.ContainsKey(core.DonorId))
                    {
                        var vdonor = new SpreadSheet.Model.DonorBlock { Id = core.DonorId, Name = core.DonorName };
                        donorBlocks.Add(vdonor.Id, vdonor);
                    }
                    donorBlocks[core.DonorId].Cores.Add(core);
                }

                // As with donors, the first core of a block id sets the block name used later.
                if (!recipientBlocks.ContainsKey(core.BlockId))
                {
                    var vblock = new MIVATIXBlock { Id = core.BlockId, Name = core.BlockName};
                    recipientBlocks.Add(vblock.Id, vblock);
                }
                recipientBlocks[core.BlockId].Cores.Add(core);
            }

            // Step through the layout to get sector CoreLayout for every block.
            foreach (MIVATIXBlock block in recipientBlocks.Values)
            {
                // A fresh reader is made for each block, and ReadLayout also resets its own cursor
                // and header maps, so the core layout and then the donor layout are read
                // independently.
                LayoutReader lreader = new LayoutReader(spreadsheet);
                lreader.ReadLayout(block.CoreLayout);
                lreader.ReadLayout(block.DonorLayout);
            }

            foreach (SpreadSheet.Model.DonorBlock block in donorBlocks.Values)
            {
                var fblock = new Model.DonorBlock { Id = block.Id, Name = block.Name };
                foreach (SpreadSheet.Model.Core core in block.Cores)
                {
                    // Merges the dynamic attributes of all cores into one list per donor block,
                    // and for a repeated key the first value encountered wins; for example, cores
                    // with Age=60 and then Age=61 yield a single Age=60 entry.
                    foreach (DynamicAttribute attribute in core.DynamicAttributes)
                    {
                        if (!fblock.MedicalInfos.Any(info => info.Key.Equals(attribute.Key)))
                        {
                            fblock.MedicalInfos.Add(new MedicalInfo(attribute.Key, attribute.Value));
                        }
                    }
                }
                project.DonorBlocks.Add(fblock);
            }

            foreach (MIVATIXBlock block in recipientBlocks.Values)
            {
                var fblock = new Model.RecipientBlock { Id = block.Id };
                // A missing or empty block name falls back to the block id.
                fblock.Name = String.IsNullOrEmpty(block.Name) ? block.Id : block.Name;

                // The grid size comes from the core layout only, not from the donor layout.
                fblock.Columns = block.CoreLayout.Width;
                fblock.Rows = block.CoreLayout.Height;

                foreach (SpreadSheet.Model.Sector sector in block.CoreLayout.sectors.Values)
                {
                    // The layout sector id is used as both the sector id and the sector name.
                    fblock.Sectors.Add(new Model.Sector(sector.Id, sector.Id, sector.Left, sector.Top, sector.Width, sector.Height));
                }

                foreach (MIVATIX.Provider.Project.Import.SpreadSheet.Model.Core sample in block.Cores)
                {
                    // The raw integer id becomes the string coreID attribute.
                    var fsample = new Model.Core { Id = sample.Id.ToString(), Name = sample.AnnotationName, Comment = sample.AnnotationComment };
                    if (!string.IsNullOrEmpty(sample.AnnotationColor))
                    {
                        // Fix for Excel color issue
                        if (sample.AnnotationColor.StartsWith("00"))
                        {
                            // Replaces zeros only within the first two characters, turning a zero
                            // alpha byte into ff: "00FF8000" becomes "ffFF8000", which becomes
                            // "#FFFF8000" after the prefix and ToUpper below.
                            StringBuilder sbcolor = new StringBuilder(sample.AnnotationColor);
                            sbcolor.Replace('0', 'f', 0, 2);
                            sample.AnnotationColor = sbcolor.ToString();
                        }

                        fsample.Color = ProjectImporter.ColorPrefix + sample.AnnotationColor.ToUpper();
                    }

                    if (!String.IsNullOrEmpty(sample.DonorCoreHeight))
                    {
                        // LastIndexOf finds the final " mm"; for "2.5 mm" the index is 3 and "2.5"
                        // is kept, while a value without the suffix is kept whole.
                        int dimensionIndex = sample.DonorCoreHeight.LastIndexOf(ProjectImporter.CoreHeightDimension);
                        fsample.DonorCoreHeight = dimensionIndex >= 0 ? sample.DonorCoreHeight.Substring(0, dimensionIndex) : sample.DonorCoreHeight;
                    }

                    fsample.DonorBlockId = sample.DonorId;
                    // The sector reference is filled from the core's SectorName.
                    fsample.SectorId = sample.SectorName;
                    fsample.Column = sample.Column;
                    fsample.Row = sample.Row;

                    fblock.Cores.Add(fsample);
                }

                project.RecipientBlocks.Add(fblock);
            }
        }

    }
}
