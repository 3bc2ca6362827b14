/*
 * Carries an annotation's name, color and comment, which XmlSerializer writes as the attributes
 * annotationName, color and Comment of its element.
 */
using System;
using System.Xml.Serialization;

namespace MIVATIX.Provider.Project.Import.Model
{
    public class Annotation
    {
        [XmlAttribute(AttributeName = "annotationName")]
        public String Name { get; set; }

        [XmlAttribute(AttributeName = "color")]
        public String Color { get; set; }

        [XmlAttribute(AttributeName = "Comment")]
        public String Comment { get; set; }
    }
}
