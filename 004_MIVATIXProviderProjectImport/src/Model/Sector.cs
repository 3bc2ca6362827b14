/*
 * Describes a rectangular sector of a recipient block grid: its position as column and row plus
 * its extent in columns and rows, all written as XML attributes.
 */
using System.Xml.Serialization;

namespace MIVATIX.Provider.Project.Import.Model
{
    public class Sector
    {
        public Sector()
        {
        }

        /// <summary>
        /// The importer passes the layout sector's Left, Top, Width and Height as column, row,
        /// columns and rows, and passes its id as both id and name.
        /// </summary>
        public Sector(string id, string name, int column, int row, int columns, int rows)
        {
            Id = id;
            Name = name;
            Column = column;
            Row = row;
            Columns = columns;
            Rows = rows;
        }


        [XmlAttribute(AttributeName = "sectorID")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "sectorName")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "column")]
        public int Column { get; set; }

        [XmlAttribute(AttributeName = "row")]
        public int Row { get; set; }


        [XmlAttribute(AttributeName = "columns")]
        public int Columns { get; set; }

        [XmlAttribute(AttributeName = "rows")]
        public int Rows { get; set; }
    }
}
