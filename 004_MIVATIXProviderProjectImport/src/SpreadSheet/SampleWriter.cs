/*
 * Writes Core samples into a worksheet named Lookup in a GemBox ExcelFile. The first BeginElement
 * finds or creates that sheet. Header keys go to row 0, taking columns in the order they are first
 * written. Each element's values go to the current row, which starts at 1 and is moved on by
 * EndElement.
 */
using GemBox.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Linq;
using MIVATIX.Provider.Project.Import.SpreadSheet.Model;

namespace MIVATIX.Provider.Project.Import.SpreadSheet
{
    public class SampleWriter : IDocumentWriter<Core>
    {
        private const string lookUpSheetname = "Lookup";
        private ExcelFile file;
        private ExcelWorksheet lookUpSheet;
        /// <summary>
        /// Starts at 1 because row 0 holds the headers.
        /// </summary>
        private int writingRowIndex = 1;
        private bool initialized = false;
        private int headerRowIndex = 0;

        /// <summary>
        /// Keyed by the exact attribute Key; case and spacing matter, unlike the sheet-name lookup.
        /// </summary>
        private Dictionary<string, AttributeHeader> headers;

        public SampleWriter(ExcelFile file)
        {
            this.file = file;
            headers = new Dictionary<string, AttributeHeader>();
        }
        public void BeginElement()
        {
            if (!initialized)
            {
                Initialize();
            }
        }

        public void EndElement()
        {
            writingRowIndex++;
        }

        /// <summary>
        /// BeginElement must run first, since lookUpSheet is only assigned in Initialize.
        /// </summary>
        public void WriteAttribute(string value, CoreAttribute attribute)
        {
            int columnIndex = 0;
            if (headers.ContainsKey(attribute.Key))
            {
                columnIndex =  headers[attribute.Key].Index;
            }
            else
            {
                // A new key takes the column after the highest one in use: indexes 0, 1 and 2 give
                // column 3.
                if(headers.Count!=0)
                    columnIndex  = headers.Values.Max((AttributeHeader header) => header.Index) + 1;
                else
                    columnIndex = 0;
                // The header cell is written once per key, the first time it appears.
                lookUpSheet.Rows[headerRowIndex].Cells[columnIndex].Value = attribute.Key;

                headers.Add(attribute.Key,
                   new AttributeHeader(columnIndex,
                       attribute.Key));
            }
            lookUpSheet.Rows[writingRowIndex].Cells[columnIndex].Value = value;
        }

        public void Initialize()
        {
            SpreadSheetUtils.FindOrCreateSheet(lookUpSheetname, out lookUpSheet, file);
            initialized = true;
        }
    }
}
