/*
 * Enumerates four input file formats: two Excel variants, LIBRE_CALCULATOR and CSV.
 */
using MIVATIX.Provider.Project.Import.SpreadSheet.Model;

namespace MIVATIX.Provider.Project.Import.Model
{
    public enum Format
    {
        EXCEL_XLS,
        EXCEL_XLSX,
        LIBRE_CALCULATOR,
        CSV
    }
}
