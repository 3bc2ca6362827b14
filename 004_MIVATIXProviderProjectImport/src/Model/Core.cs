/*
 * Describes one core placed in a recipient block, serialized by XmlSerializer as attributes of a
 * single element. It holds the core's grid column and row, its sector, its donor block, the donor
 * core height and an optional annotation. The importer fills it through property initializers, and
 * two constructors set the same fields by position.
 */
using System;
using System.Xml.Serialization;

namespace MIVATIX.Provider.Project.Import.Model
{
    public class Core
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances when reading XML.
        /// </summary>
        public Core()
        {
        }

        public Core(string Id, int Column, int Row, string SectorId, string DonorBlockId, string DonorCoreHeight, string Name, string Color, string Comment) 
        {
            this.Name = Name;
            this.Id = Id;
            this.Column = Column;
            this.Row = Row;
            this.SectorId = SectorId;
            this.DonorBlockId = DonorBlockId;
            this.DonorCoreHeight = DonorCoreHeight;
            this.Color = Color;
            this.Comment = Comment;
        }

        /// <summary>
        /// Leaves Name, Color and Comment null, and XmlSerializer omits null string attributes, so
        /// a core built this way carries no annotation in its XML.
        /// </summary>
        public Core(string Id, int Column, int Row, string SectorId, string DonorBlockId, string DonorCoreHeight)
        {
            this.Id = Id;
            this.Column = Column;
            this.Row = Row;
            this.SectorId = SectorId;
            this.DonorBlockId = DonorBlockId;
            this.DonorCoreHeight = DonorCoreHeight;
        }

        [XmlAttribute(AttributeName = "annotationName")]
        public String Name { get; set; }

        [XmlAttribute(AttributeName = "coreID")]
        public String Id { get; set; }

        /// <summary>
        /// Column and Row are value types, so they are always written, as 0 when never set.
        /// </summary>
        [XmlAttribute(AttributeName = "column")]
        public int Column { get; set; }

        [XmlAttribute(AttributeName = "row")]
        public int Row { get; set; }

        [XmlAttribute(AttributeName = "sectorID")]
        public string SectorId { get; set; }

        [XmlAttribute(AttributeName = "donorBlockID")]
        public string DonorBlockId { get; set; }

        [XmlAttribute(AttributeName = "donorCoreHeight")]
        public string DonorCoreHeight { get; set; }

        [XmlAttribute(AttributeName = "color")]
        public string Color { get; set; }

        [XmlAttribute(AttributeName = "annotationComment")]
        public string Comment { get; set; }

    }
}
