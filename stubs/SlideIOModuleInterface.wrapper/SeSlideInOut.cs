// Stand-in for the slide I/O module (SlideIOModuleInterface.wrapper): a plain stand-in over the
// local file, holding only the members that ConverterService and the Converter call. A slide is a
// file or a folder; its parameters are the "KEY = VALUE" lines of the Slidedat.ini in the slide's
// folder (for "x.mrxs" the folder "x" beside it). SlidePath tells the other stand-ins where the
// slide's data lies.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace SlideIOModuleInterface.wrapper
{
    public enum CSeSlideOpenMode
    {
        SO_READ = 0,
        SEOM_READ = SO_READ,
        ssoLoadSlideStructure = 1
    }

    public interface ISeSlideInOut
    {
        int OpenSlide(string path, CSeSlideOpenMode mode);
        void CloseSlide();
        void CreateSlide(string path, string guid, string name, string profile, int reserved1, int reserved2);
        object get_LayerOtherParamValue(string layer, string param);
        object get_LevelOtherParamValue(string layer, string level, string param);
    }

    public interface SeSlideInOut : ISeSlideInOut
    {
    }

    public class SeSlideInOutClass : SeSlideInOut
    {
        /// <summary>File or folder of the open or created slide; null when none is.</summary>
        public string SlidePath { get; private set; }

        private Dictionary<string, string> m_Params;

        /// <summary>
        /// Opens an existing slide file or folder; a missing one throws with the file-not-found
        /// HRESULT. Returns 0 (S_OK).
        /// </summary>
        public int OpenSlide(string path, CSeSlideOpenMode mode)
        {
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                throw new COMException("Slide not found: " + path, unchecked((int)0x80070002));
            }

            SlidePath = path;
            m_Params = null;
            return 0;
        }

        public void CloseSlide()
        {
            SlidePath = null;
            m_Params = null;
        }

        /// <summary>
        /// Names the path the slide's data is written to, and makes its parent folder.
        /// </summary>
        public void CreateSlide(string path, string guid, string name, string profile, int reserved1, int reserved2)
        {
            string parent = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(parent);
            SlidePath = path;
            m_Params = null;
        }

        public object get_LayerOtherParamValue(string layer, string param)
        {
            return GetParam(param);
        }

        public object get_LevelOtherParamValue(string layer, string level, string param)
        {
            return GetParam(param);
        }

        private string GetParam(string param)
        {
            if (SlidePath == null)
            {
                throw new COMException("No slide is open.", unchecked((int)0x80004005));
            }

            if (m_Params == null)
            {
                m_Params = new Dictionary<string, string>();
                string folder = Directory.Exists(SlidePath) ? SlidePath : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(SlidePath)), Path.GetFileNameWithoutExtension(SlidePath));
                string ini = Path.Combine(folder, "Slidedat.ini");
                if (File.Exists(ini))
                {
                    foreach (string line in File.ReadAllLines(ini))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0 && !m_Params.ContainsKey(line.Substring(0, i).Trim()))
                        {
                            m_Params.Add(line.Substring(0, i).Trim(), line.Substring(i + 1).Trim());
                        }
                    }
                }
            }

            string value;
            return m_Params.TryGetValue(param, out value) ? value : string.Empty;
        }
    }
}
