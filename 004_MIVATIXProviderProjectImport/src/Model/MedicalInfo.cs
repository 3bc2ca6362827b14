using System;
using System.Xml.Serialization;

namespace MIVATIX.Provider.Project.Import.Model
{
    /// <summary>
    /// One medical detail of a donor block: the lookup sheet's extra column header and its value,
    /// both written as XML attributes.
    /// </summary>
    public class MedicalInfo
    {
        public MedicalInfo()
        {
        }

        public MedicalInfo(string Key, string Value)
        {
            this.Key = Key;
            this.Value = Value;
        }

        [XmlAttribute(AttributeName = "key")]
        public String Key { get; set; }

        [XmlAttribute(AttributeName = "value")]
        public String Value { get; set; }
    }
}
