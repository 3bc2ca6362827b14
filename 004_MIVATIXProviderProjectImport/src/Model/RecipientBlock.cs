/*
 * Describes a recipient block with its grid size in columns and rows and the sectors and cores
 * placed on it, written as XML attributes and child lists.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MIVATIX.Provider.Project.Import.Model
{
    public class RecipientBlock
    {
        /// <summary>
        /// XmlSerializer uses this constructor. Chaining leaves Id and Name null and the size 0 by
        /// 0, and creates empty Sectors and Cores lists so callers can add to them directly.
        /// </summary>
        public RecipientBlock():this(null, null, 0, 0)
        {
        }

        public RecipientBlock(string Id, string Name, int Columns, int Rows)
        {
            this.Id = Id;
            this.Name = Name;
            this.Columns = Columns;
            this.Rows = Rows;
            this.Sectors = new List<Sector>();
            this.Cores = new List<Core>();
        }

        [XmlAttribute(AttributeName = "recipientBlockID")]
        public String Id { get; set; }

        [XmlAttribute(AttributeName = "recipientBlockName")]
        public String Name { get; set; }

        [XmlAttribute(AttributeName = "columns")]
        public int Columns { get; set; }

        [XmlAttribute(AttributeName = "rows")]
        public int Rows { get; set; }

        public List<Sector> Sectors { get; set; }

        public List<Core> Cores { get; set; }
    }
}
