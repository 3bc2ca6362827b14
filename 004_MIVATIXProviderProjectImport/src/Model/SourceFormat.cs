/*
 * Lists the spreadsheet formats the importer offers, each with a file extension and a caption, as
 * an XML document rooted at FileExtensions.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MIVATIX.Provider.Project.Import.Model
{
    public class SourceFormat
    {

        public SourceFormat()
        {
        }

        public SourceFormat(Format Format, string Extension, string Caption)
        {
            this.Format = Format;
            this.FileExtension = Extension;
            this.Caption = Caption;
        }

        /// <summary>
        /// Format is kept in memory only, so the serialized form carries just the extension and
        /// caption.
        /// </summary>
        [XmlIgnore]
        public Format Format { get; set; }

        [XmlAttribute(AttributeName = "extension")]
        public String FileExtension { get; set; }

        [XmlAttribute(AttributeName = "caption")]
        public String Caption { get; set; }
    }

    [XmlRoot(ElementName = "FileExtensions")]
    public class SourceFormats
    {
        public SourceFormats()
        {
            Formats = new List<SourceFormat>();
        }
        /// <summary>
        /// XmlElement on the list writes each format as a sibling Extension element directly under
        /// the root, with no wrapper element.
        /// </summary>
        [XmlElement("Extension")]
        public List<SourceFormat> Formats { get; set; }
    }

}
