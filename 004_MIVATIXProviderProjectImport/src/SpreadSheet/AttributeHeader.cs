/*
 * Pairs a row or column index in a sheet with the header text found there, so readers can locate
 * cells by header.
 */
using System;

namespace MIVATIX.Provider.Project.Import.SpreadSheet
{
    public class AttributeHeader
    {
        public int Index { get; set; }
        public string Id { get; set; }

        public AttributeHeader(int index, string id)
        {
            this.Index = index;
            this.Id = id;
        }

    }
}
