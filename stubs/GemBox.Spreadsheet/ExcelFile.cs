// Stand-in for GemBox.Spreadsheet's ExcelFile and SpreadsheetInfo, holding only the members that
// 004_MIVATIXProviderProjectImport calls. It hands xls and xlsx to NPOI and csv to CsvHelper, and
// reads ods with OdsReader; each load adds the file's sheets to Worksheets.
using System.Drawing;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace GemBox.Spreadsheet
{
    public static class SpreadsheetInfo
    {
        private static string licenseKey;

        /// <summary>
        /// Keeps the key; the stand-in has no licensing modes of its own.
        /// </summary>
        public static void SetLicense(string key)
        {
            licenseKey = key;
        }
    }

    public enum XlsxOptions
    {
        None
    }

    public enum OdsOptions
    {
        None
    }

    public enum CsvType
    {
        CommaDelimited
    }

    public class ExcelFile
    {
        public ExcelWorksheetCollection Worksheets { get; } = new ExcelWorksheetCollection();

        public void LoadXls(Stream stream)
        {
            Load(new HSSFWorkbook(stream));
        }

        public void LoadXlsx(Stream stream, XlsxOptions options)
        {
            Load(new XSSFWorkbook(stream));
        }

        public void LoadOds(Stream stream, OdsOptions options)
        {
            OdsReader.Load(stream, Worksheets);
        }

        public void LoadCsv(Stream stream, CsvType type)
        {
            ExcelWorksheet sheet = Worksheets.Add("Sheet1");
            using (var parser = new CsvParser(new StreamReader(stream), new CsvConfiguration(CultureInfo.InvariantCulture)))
            {
                for (int r = 0; parser.Read(); r++)
                {
                    for (int c = 0; c < parser.Count; c++)
                    {
                        if (parser[c].Length > 0)
                            sheet.Rows[r].Cells[c].Value = parser[c];
                    }
                }
            }
        }

        private void Load(IWorkbook workbook)
        {
            for (int i = 0; i < workbook.NumberOfSheets; i++)
            {
                ISheet source = workbook.GetSheetAt(i);
                ExcelWorksheet sheet = Worksheets.Add(source.SheetName);
                for (int r = source.FirstRowNum; r <= source.LastRowNum; r++)
                {
                    IRow row = source.GetRow(r);
                    if (row == null)
                        continue;
                    foreach (ICell cell in row.Cells)
                    {
                        ExcelCell target = sheet.Rows[r].Cells[cell.ColumnIndex];
                        target.Value = ValueOf(cell, cell.CellType);
                        if (IsFilled(cell))
                        {
                            target.Style.FillPattern.PatternStyle = FillPatternStyle.Solid;
                            target.Style.FillPattern.PatternForegroundColor = ColorOf(cell.CellStyle.FillForegroundColorColor);
                        }
                    }
                }
            }
        }

        private static bool IsFilled(ICell cell)
        {
            // An xlsx <patternFill/> without patternType is no fill; NPOI cannot read its FillPattern.
            if (cell.CellStyle is XSSFCellStyle style
                && !((XSSFWorkbook)cell.Sheet.Workbook).GetStylesSource().GetFillAt((int)style.GetCoreXf().fillId).GetCTFill().patternFill.IsSetPatternType())
                return false;
            return cell.CellStyle.FillPattern != NPOI.SS.UserModel.FillPattern.NoFill;
        }

        private static object ValueOf(ICell cell, CellType type)
        {
            switch (type)
            {
                case CellType.Numeric:
                    return DateUtil.IsCellDateFormatted(cell) ? (object)cell.DateCellValue : cell.NumericCellValue;
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                case CellType.Formula:
                    return ValueOf(cell, cell.CachedFormulaResultType);
                default:
                    return null;
            }
        }

        private static Color ColorOf(IColor color)
        {
            byte[] rgb = color is ExtendedColor extended ? extended.RGBWithTint ?? extended.RGB : (color as HSSFColor)?.GetTriplet();
            return rgb == null ? Color.Empty : Color.FromArgb(rgb[0], rgb[1], rgb[2]);
        }
    }
}
