// Stand-in for the engine's format checker (SlideConverter2Interface.wrapper: DirectoryInfoTDH),
// holding only the members that ConverterService calls. It tells a slide's format from its file
// extension or signature: a folder with a Slidedat.ini is MRXS, one with DICOM files is DICOM;
// a TIFF is ROCHE ("iScan" in its header), SVS ("Aperio"), TIFF (several images) or SIMPLE_TIFF
// (one image, reported as small, as are plain raster images).
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace SlideConverter2Interface.wrapper
{
    public interface DirectoryInfoTDH
    {
        void CheckFileFormat(string path, out TDH_FILE_FORMAT format);
        void CheckTiffFormat(string path, out TDH_FILE_FORMAT format);
        void SetMetadata(object[,] metadata);
        object GetMetadata();
    }

    public class DirectoryInfoTDHClass : DirectoryInfoTDH
    {
        private bool m_bOnlyOneFormat;
        private int m_iFocusFormat;
        private bool m_bSmallImage;

        /// <summary>
        /// With only-one-format checking on and a focus format set, any other format reads as
        /// TDH_FF_NOT_IMPLEMENTED.
        /// </summary>
        public void CheckFileFormat(string path, out TDH_FILE_FORMAT format)
        {
            m_bSmallImage = false;
            if (Directory.Exists(path))
            {
                if (File.Exists(Path.Combine(path, "Slidedat.ini")))
                    format = TDH_FILE_FORMAT.TDH_FF_MRXS;
                else if (Directory.GetFiles(path).Any(IsDicom))
                    format = TDH_FILE_FORMAT.TDH_FF_DICOM;
                else
                    format = TDH_FILE_FORMAT.TDH_FF_FOLDER;
            }
            else
            {
                switch (Path.GetExtension(Exists(path)).ToLowerInvariant())
                {
                    case ".mrxs": format = TDH_FILE_FORMAT.TDH_FF_MRXS; break;
                    case ".svs": format = TDH_FILE_FORMAT.TDH_FF_SVS; break;
                    case ".sis": format = TDH_FILE_FORMAT.TDH_FF_SIS; break;
                    case ".aci": format = TDH_FILE_FORMAT.TDH_FF_ACI; break;
                    case ".afi": format = TDH_FILE_FORMAT.TDH_FF_AFI; break;
                    case ".ndpi": format = TDH_FILE_FORMAT.TDH_FF_NDPI; break;
                    case ".vms": format = TDH_FILE_FORMAT.TDH_FF_VMS; break;
                    case ".vmu": format = TDH_FILE_FORMAT.TDH_FF_VMU; break;
                    case ".ndpis": format = TDH_FILE_FORMAT.TDH_FF_NDPIS; break;
                    case ".jp2": format = TDH_FILE_FORMAT.TDH_FF_JP2; break;
                    case ".jxr": format = TDH_FILE_FORMAT.TDH_FF_JPEGXR; break;
                    default:
                        byte[] head = ReadHead(path, 132);
                        if (IsDicom(path))
                            format = TDH_FILE_FORMAT.TDH_FF_DICOM;
                        else if (IsTiff(head))
                            CheckTiffFormat(path, out format);
                        else
                            m_bSmallImage = (format = RasterFormat(head)) != TDH_FILE_FORMAT.TDH_FF_NOT_IMPLEMENTED;
                        break;
                }
            }

            if (m_bOnlyOneFormat && m_iFocusFormat != 0 && (int)format != m_iFocusFormat)
            {
                format = TDH_FILE_FORMAT.TDH_FF_NOT_IMPLEMENTED;
            }
        }

        public void CheckTiffFormat(string path, out TDH_FILE_FORMAT format)
        {
            m_bSmallImage = false;
            byte[] head = ReadHead(Exists(path), 65536);
            if (IsTiff(head))
            {
                string text = Encoding.ASCII.GetString(head);
                if (text.Contains("iScan"))
                    format = TDH_FILE_FORMAT.TDH_FF_ROCHE;
                else if (text.Contains("Aperio"))
                    format = TDH_FILE_FORMAT.TDH_FF_SVS;
                else
                    format = TiffImageCount(path) > 1 ? TDH_FILE_FORMAT.TDH_FF_TIFF : TDH_FILE_FORMAT.TDH_FF_SIMPLE_TIFF;
            }
            else
            {
                format = RasterFormat(head) != TDH_FILE_FORMAT.TDH_FF_NOT_IMPLEMENTED ? TDH_FILE_FORMAT.TDH_FF_SIMPLE_TIFF : TDH_FILE_FORMAT.TDH_FF_NOT_IMPLEMENTED;
            }
            m_bSmallImage = (format == TDH_FILE_FORMAT.TDH_FF_SIMPLE_TIFF);
        }

        /// <summary>
        /// Takes id/value columns for the two format-checking settings; any other id throws.
        /// </summary>
        public void SetMetadata(object[,] metadata)
        {
            for (int i = 0; i < metadata.GetLength(1); ++i)
            {
                switch ((TDH_CONVERT_PARAMETERS)metadata[0, i])
                {
                    case TDH_CONVERT_PARAMETERS.ID_FORMAT_CHECKING_ONLY_ONE_FORMAT_PARAM:
                        m_bOnlyOneFormat = Convert.ToInt32(metadata[1, i]) != 0;
                        break;
                    case TDH_CONVERT_PARAMETERS.ID_FORMAT_CHECKING_FORMAT_FOCUS_PARAM:
                        m_iFocusFormat = Convert.ToInt32(metadata[1, i]);
                        break;
                    default:
                        throw new ArgumentException("Unknown metadata id " + metadata[0, i]);
                }
            }
        }

        /// <summary>
        /// Tells whether the image of the last checked file is small, as an id/value column.
        /// </summary>
        public object GetMetadata()
        {
            object[,] metadata = new object[2, 1];
            metadata[0, 0] = TDH_CONVERT_PARAMETERS.ID_SMALL_IMAGE_QXP_PARAM;
            metadata[1, 0] = m_bSmallImage ? 1 : 0;
            return metadata;
        }

        private static string Exists(string path)
        {
            if (!File.Exists(path))
            {
                throw new COMException("File not found: " + path, unchecked((int)0x80070002));
            }
            return path;
        }

        private static byte[] ReadHead(string path, int length)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] head = new byte[Math.Min(length, stream.Length)];
                stream.Read(head, 0, head.Length);
                return head;
            }
        }

        private static bool IsDicom(string path)
        {
            byte[] head = ReadHead(path, 132);
            return Path.GetExtension(path).ToLowerInvariant() == ".dcm" || (head.Length == 132 && Encoding.ASCII.GetString(head, 128, 4) == "DICM");
        }

        private static bool IsTiff(byte[] head)
        {
            return head.Length >= 8 && ((head[0] == 'I' && head[1] == 'I' && head[2] == 42 && head[3] == 0) || (head[0] == 'M' && head[1] == 'M' && head[2] == 0 && head[3] == 42));
        }

        private static TDH_FILE_FORMAT RasterFormat(byte[] head)
        {
            if (head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF)
                return TDH_FILE_FORMAT.TDH_FF_JPG;
            if (head.Length >= 8 && head[0] == 0x89 && Encoding.ASCII.GetString(head, 1, 3) == "PNG")
                return TDH_FILE_FORMAT.TDH_FF_PNG;
            if (head.Length >= 2 && head[0] == 'B' && head[1] == 'M')
                return TDH_FILE_FORMAT.TDH_FF_BMP;
            return TDH_FILE_FORMAT.TDH_FF_NOT_IMPLEMENTED;
        }

        /// <summary>
        /// Counts the image file directories of a classic TIFF by following their chain.
        /// </summary>
        private static int TiffImageCount(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                bool bigEndian = reader.ReadByte() == 'M';
                reader.BaseStream.Position = 4;
                long offset = ReadNumber(reader, 4, bigEndian);
                int count = 0;
                while (offset != 0 && offset + 2 <= reader.BaseStream.Length && count < 1000)
                {
                    ++count;
                    reader.BaseStream.Position = offset;
                    long entries = ReadNumber(reader, 2, bigEndian);
                    reader.BaseStream.Position = offset + 2 + entries * 12;
                    offset = ReadNumber(reader, 4, bigEndian);
                }
                return count;
            }
        }

        private static long ReadNumber(BinaryReader reader, int size, bool bigEndian)
        {
            byte[] bytes = reader.ReadBytes(size);
            long value = 0;
            for (int i = 0; i < bytes.Length; ++i)
            {
                value |= (long)bytes[bigEndian ? i : bytes.Length - 1 - i] << (8 * (bytes.Length - 1 - i));
            }
            return value;
        }
    }
}
