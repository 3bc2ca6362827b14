/*
 * Reads and writes small XML sidecar files that hold case-center metadata for slides and folders.
 * When reading, the sidecar path is the item's path with its last extension replaced by .xml. When
 * writing, .xml is appended to the given path. Slide reads, slide writes and folder writes swallow
 * every exception, while folder reads let exceptions reach the caller.
 */
using System;
using System.Linq;
using System.Windows;
using System.IO;
using System.Xml;

namespace Converter
{
    public class CaseCenterMetadata
    {
        /// <summary>
        /// Only local inputs are read: a slide at C:\s\a.svs looks for C:\s\a.xml, and a slide with
        /// no sidecar keeps its existing ccdata.
        /// </summary>
        public void readSlideData(SlideData slide)
        {
            try
            {
                if (slide.inputtype == FileType.FT_LOCAL)
                {
                    FileInfo fileslide = new FileInfo(slide.path);
                    FileInfo fileText = new FileInfo(System.IO.Path.Combine(fileslide.DirectoryName, System.IO.Path.GetFileNameWithoutExtension(fileslide.FullName)) + ".xml");

                    if (fileText.Exists)
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        xmldoc.Load(fileText.FullName);
                        // ccdata is replaced before parsing, so a sidecar that lacks an element
                        // leaves a fresh object holding only the fields read before it; the name
                        // is set last, and only when all five elements are present.
                        slide.ccdata = new CaseCenterSlideData();

                        XmlNode node = xmldoc.DocumentElement;
                        // If an element is missing, SelectSingleNode returns null and InnerText
                        // throws; the empty catch below absorbs that.
                        string value = node.SelectSingleNode("slidename").InnerText; //Set name from metadata file.
                        slide.ccdata.organ = node.SelectSingleNode("organ").InnerText;
                        slide.ccdata.staining = node.SelectSingleNode("staining").InnerText;
                        slide.ccdata.description = node.SelectSingleNode("description").InnerText;
                        slide.ccdata.barcode = node.SelectSingleNode("barcode").InnerText;

                        slide.ccdata.name = value;
                    }
                }
            }
            catch
            {
            }
        }

        public void writeSlideData(Command c)
        {
            try
            {
                // .xml is appended rather than substituted, so an OutputFile of out\a.tif produces
                // out\a.tif.xml.
                String filepath = c.OutputFile + ".xml";
                SlideData slide = c.InputSlide;
                using (XmlWriter writer = XmlWriter.Create(filepath))
                {
                    writer.WriteStartDocument();
                    // The reader never checks the root element's name; it finds the child elements
                    // by name only, relative to the root.
                    writer.WriteStartElement("CaseCenterSlideMetadata");
                    writer.WriteStartElement("slidename");
                    writer.WriteString(slide.name);
                    writer.WriteEndElement();
                    writer.WriteStartElement("organ");
                    writer.WriteString(slide.ccdata.organ);
                    writer.WriteEndElement();
                    writer.WriteStartElement("staining");
                    writer.WriteString(slide.ccdata.staining);
                    writer.WriteEndElement();
                    writer.WriteStartElement("description");
                    writer.WriteString(slide.ccdata.description);
                    writer.WriteEndElement();
                    writer.WriteStartElement("barcode");
                    writer.WriteString(slide.ccdata.barcode);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns name, type and description in that order, or null when no sidecar exists; type
        /// comes back as the string of the integer that writeFolderData stores, so callers must
        /// parse it.
        /// </summary>
        public object[] readFolderData(String path)
        {
            FileInfo filefolder = new FileInfo(path);
            FileInfo fileText = new FileInfo(System.IO.Path.Combine(filefolder.DirectoryName, System.IO.Path.GetFileNameWithoutExtension(filefolder.FullName)) + ".xml");

            if (fileText.Exists)
            {
                object[] Data = new object[3];
                XmlDocument xmldoc = new XmlDocument();
                // There is no try block here, so a malformed file or a missing element throws to
                // the caller.
                xmldoc.Load(fileText.FullName);

                XmlNode node = xmldoc.DocumentElement;

                Data[0] = node.SelectSingleNode("name").InnerText; //Set name from metadata file.
                Data[1] = node.SelectSingleNode("type").InnerText;
                Data[2] = node.SelectSingleNode("description").InnerText;
                return Data;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Writing for D:\x\case creates D:\x\case.xml, which is the file
        /// readFolderData("D:\x\case") looks for.
        /// </summary>
        public void writeFolderData(String path, FolderData f)
        {
            try
            {
                using (XmlWriter writer = XmlWriter.Create(path + ".xml"))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("CaseCenterFolderMetadata");
                    writer.WriteStartElement("name");
                    writer.WriteString(f.name);
                    writer.WriteEndElement();
                    writer.WriteStartElement("type");
                    // The folder type is stored as its underlying integer, not its enum name.
                    writer.WriteString(((int)f.type).ToString());
                    writer.WriteEndElement();
                    writer.WriteStartElement("description");
                    writer.WriteString(f.ccdata.description);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
            catch
            {
            }
        }
    }
}
