// Stand-in for the slide reader (SlideReaderTDHInterface.wrapper: SlideReaderTDHClass): a plain
// stand-in over the local file, holding only the members that the Converter calls. It reads the
// image size from a PNG, BMP or TIFF header and answers the zoom level sizes (1:1 to 1:512) from
// it; any other file throws.
using System;
using System.IO;
using System.Runtime.InteropServices;
using SlideConverter2Interface.wrapper;
using SlideIOModuleInterface.wrapper;

namespace SlideReaderTDHInterface.wrapper
{
    public class SlideReaderTDHClass
    {
        private const int ZoomLevels = 10;

        private int m_iWidth;
        private int m_iHeight;

        /// <summary>
        /// Opens the slide given as "idSlideIO" in slideIO (row 0 the id, row 1 the slide) or, when
        /// there is none, the one at path.
        /// </summary>
        public void OpenReadSession(string path, object[,] slideIO, ref object session)
        {
            SeSlideInOutClass slide = slideIO != null && slideIO.GetLength(1) > 0 && (slideIO[0, 0] as string) == "idSlideIO" ? slideIO[1, 0] as SeSlideInOutClass : null;
            string file = slide != null && slide.SlidePath != null ? slide.SlidePath : path;
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                byte[] head = reader.ReadBytes(26);
                if (head.Length >= 24 && head[0] == 0x89 && head[1] == 'P')
                {
                    m_iWidth = (int)Number(head, 16, 4, true);
                    m_iHeight = (int)Number(head, 20, 4, true);
                }
                else if (head.Length >= 26 && head[0] == 'B' && head[1] == 'M')
                {
                    m_iWidth = (int)Number(head, 18, 4, false);
                    m_iHeight = Math.Abs((int)Number(head, 22, 4, false));
                }
                else if (head.Length >= 8 && (head[0] == 'I' || head[0] == 'M') && head[0] == head[1])
                {
                    // The first image file directory holds ImageWidth (256) and ImageLength (257).
                    bool bigEndian = head[0] == 'M';
                    reader.BaseStream.Position = Number(head, 4, 4, bigEndian);
                    long entries = Number(reader.ReadBytes(2), 0, 2, bigEndian);
                    for (long i = 0; i < entries; ++i)
                    {
                        byte[] entry = reader.ReadBytes(12);
                        long tag = Number(entry, 0, 2, bigEndian);
                        long value = Number(entry, 8, Number(entry, 2, 2, bigEndian) == 3 ? 2 : 4, bigEndian);
                        if (tag == 256) m_iWidth = (int)value;
                        if (tag == 257) m_iHeight = (int)value;
                    }
                }
                if (m_iWidth <= 0 || m_iHeight <= 0)
                {
                    throw new COMException("Unknown image: " + file, unchecked((int)0x80004005));
                }
            }
            session = this;
        }

        /// <summary>
        /// Answers a query holding TDH_ZOOMLEVEL_SIZE with an id/value column whose value is an
        /// int[2, levels]: row 0 the widths, row 1 the heights, halved from level to level.
        /// </summary>
        public void GetSettings(object query, ref object result)
        {
            if ((Convert.ToInt32(query) & (int)TDH_CONVERT_PARAMETERS.TDH_ZOOMLEVEL_SIZE) != (int)TDH_CONVERT_PARAMETERS.TDH_ZOOMLEVEL_SIZE || m_iWidth == 0)
            {
                throw new COMException("Unsupported query.", unchecked((int)0x80070057));
            }

            int[,] sizes = new int[2, ZoomLevels];
            for (int i = 0; i < ZoomLevels; ++i)
            {
                sizes[0, i] = Math.Max(1, m_iWidth >> i);
                sizes[1, i] = Math.Max(1, m_iHeight >> i);
            }
            object[,] answer = new object[2, 1];
            answer[0, 0] = query;
            answer[1, 0] = sizes;
            result = answer;
        }

        private static long Number(byte[] bytes, int start, int size, bool bigEndian)
        {
            long value = 0;
            for (int i = 0; i < size; ++i)
            {
                value = (value << 8) | bytes[start + (bigEndian ? i : size - 1 - i)];
            }
            return value;
        }
    }
}
