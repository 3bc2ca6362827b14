/*
 * Holds an error whose code is written as the errorCode attribute and whose message becomes the
 * element's text content in XML.
 */
using System;
using System.Xml.Serialization;

namespace MIVATIX.Provider.Project.Import.Model
{
    public class Error
    {
        public Error()
        {
        }

        public Error(string Message, string Code)
        {
            this.Message = Message;
            this.Code = Code;
        }

        [XmlAttribute(AttributeName = "errorCode")]
        public String Code { get; set; }

        [XmlText()]
        public String Message { get; set; }
    }
}
