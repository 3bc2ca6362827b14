// Stand-in for the conversion engine (SlideConverter2Interface.wrapper: SlideConverter2, its task
// and its callback interfaces), holding only the members that ConverterService calls. It does no
// image conversion: Start copies each task's source (file or folder) to its destination on a
// worker thread and waits for it, sending progress, message, result and "player stopped" events
// through SetConverterEvent; after Stop it sends "conversion terminated" instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using SlideIOModuleInterface.wrapper;

namespace SlideConverter2Interface.wrapper
{
    public interface ISlideConverter2Callback
    {
        void ConverterEvent(out int iEventID, out object oRetVal);
        void GetEventHandle(out object oRetVal);
        void SetConverterEvent(int iEventID, object oParamIn);
    }

    public interface SlideConverter2Callback : ISlideConverter2Callback
    {
    }

    public interface SlideConverter2Task
    {
        void SourceSet(SCT_SOURCE_DESC_FORMAT eFormat, object oDescriptor, out object oCount);
        void DestinationSet(SCT_DESTINATION_DESC_FORMAT eFormat, object oDescriptor, out object oCount);
    }

    public class SlideConverter2TaskClass : SlideConverter2Task
    {
        internal string SourcePath;
        internal object SourceObject;
        internal string DestinationPath;
        internal object DestinationObject;

        public void SourceSet(SCT_SOURCE_DESC_FORMAT eFormat, object oDescriptor, out object oCount)
        {
            Set(eFormat == SCT_SOURCE_DESC_FORMAT.SCT_SOURCE_DESC_FORMAT_PATH, oDescriptor, out oCount, ref SourcePath, ref SourceObject);
        }

        public void DestinationSet(SCT_DESTINATION_DESC_FORMAT eFormat, object oDescriptor, out object oCount)
        {
            Set(eFormat == SCT_DESTINATION_DESC_FORMAT.SCT_DESTINATION_DESC_FORMAT_PATH, oDescriptor, out oCount, ref DestinationPath, ref DestinationObject);
        }

        /// <summary>
        /// Keeps the first descriptor of an array (or the descriptor itself) as path or as slide.
        /// </summary>
        private static void Set(bool bPath, object oDescriptor, out object oCount, ref string path, ref object slide)
        {
            Array descriptors = oDescriptor as Array;
            oCount = descriptors != null ? descriptors.Length : 1;
            object first = descriptors != null ? (descriptors.Length > 0 ? descriptors.GetValue(0) : null) : oDescriptor;
            if (bPath)
            {
                path = (string)first;
            }
            else
            {
                slide = first;
            }
        }
    }

    public interface SlideConverter2
    {
        void CallbackAdd(SlideConverter2Callback callback);
        void TaskAdd(SlideConverter2Task task);
        void SetSettings(object[,] settings);
        void Start();
        void Stop();
    }

    public class SlideConverter2Class : SlideConverter2
    {
        private const int E_CNV_INFO_PERFORMED_SLIDE_TRANSFER = 0x30000000;
        private const int E_CNV_ERROR_SOURCE_DIR_INACCESSIBLE = unchecked((int)0xB0000005);

        private readonly List<SlideConverter2Callback> m_Callbacks = new List<SlideConverter2Callback>();
        private readonly List<SlideConverter2TaskClass> m_Tasks = new List<SlideConverter2TaskClass>();
        private readonly Dictionary<TDH_CONVERT_PARAMETERS, object> m_Settings = new Dictionary<TDH_CONVERT_PARAMETERS, object>();
        private volatile bool m_bStop;

        public void CallbackAdd(SlideConverter2Callback callback)
        {
            m_Callbacks.Add(callback);
        }

        public void TaskAdd(SlideConverter2Task task)
        {
            m_Tasks.Add((SlideConverter2TaskClass)task);
        }

        /// <summary>
        /// Takes id/value columns: row 0 the TDH_CONVERT_PARAMETERS id, row 1 its value; any other
        /// id throws.
        /// </summary>
        public void SetSettings(object[,] settings)
        {
            for (int i = 0; i < settings.GetLength(1); ++i)
            {
                m_Settings[(TDH_CONVERT_PARAMETERS)settings[0, i]] = settings[1, i];
            }
        }

        /// <summary>
        /// Runs the tasks on a worker thread and returns when it ends. A source that cannot be read
        /// is reported as an error result and thrown as a COMException.
        /// </summary>
        public void Start()
        {
            m_bStop = false;
            Exception failure = null;
            Thread worker = new Thread(() =>
            {
                try
                {
                    Run();
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            worker.Start();
            worker.Join();
            if (failure != null)
            {
                throw failure as COMException ?? new COMException(failure.Message, failure.HResult);
            }
        }

        public void Stop()
        {
            m_bStop = true;
        }

        private void Run()
        {
            foreach (SlideConverter2TaskClass task in m_Tasks)
            {
                string source = PathOf(task.SourceObject) ?? task.SourcePath;
                string destination = PathOf(task.DestinationObject) ?? task.DestinationPath;
                if (source == null || (!File.Exists(source) && !Directory.Exists(source)) || destination == null)
                {
                    Send(PROC_ACTION.PROC_ACTION_CONV_RESULT, PROC_RESULT_SEVERITY.PROC_RESULT_SEV_ERROR, E_CNV_ERROR_SOURCE_DIR_INACCESSIBLE);
                    throw new COMException("Source not accessible: " + source, E_CNV_ERROR_SOURCE_DIR_INACCESSIBLE);
                }

                // A folder slide is copied file by file below the destination; a file goes to the
                // destination path, or into it when that is a folder.
                List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();
                if (Directory.Exists(source))
                {
                    foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                    {
                        files.Add(new KeyValuePair<string, string>(file, Path.Combine(destination, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar))));
                    }
                }
                else
                {
                    files.Add(new KeyValuePair<string, string>(source, Directory.Exists(destination) ? Path.Combine(destination, Path.GetFileName(source)) : destination));
                }

                long total = 0;
                files.ForEach(x => total += new FileInfo(x.Key).Length);
                long copied = 0;
                Send(PROC_ACTION.PROC_ACTION_CONV_MESSAGE, PROC_DATA_TYPE.PROC_DATA_TYPE_PERCENT, 0d, PROC_DATA_TYPE.PROC_DATA_TYPE_MESSAGE, "Copying " + source);
                byte[] buffer = new byte[65536];
                foreach (KeyValuePair<string, string> file in files)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file.Value)));
                    using (FileStream input = File.OpenRead(file.Key))
                    using (FileStream output = File.Create(file.Value))
                    {
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (m_bStop)
                            {
                                Send(PROC_ACTION.PROC_ACTION_CONVERSION_TERMINATED);
                                return;
                            }
                            output.Write(buffer, 0, read);
                            copied += read;
                            Send(PROC_ACTION.PROC_ACTION_CONV_PROGRESS, PROC_DATA_TYPE.PROC_DATA_TYPE_PERCENT_OVERALL, copied * 100.0 / total);
                        }
                    }
                }
                if (total == 0)
                {
                    Send(PROC_ACTION.PROC_ACTION_CONV_PROGRESS, PROC_DATA_TYPE.PROC_DATA_TYPE_PERCENT_OVERALL, 100d);
                }
                Send(PROC_ACTION.PROC_ACTION_CONV_RESULT, PROC_RESULT_SEVERITY.PROC_RESULT_SEV_INFO, E_CNV_INFO_PERFORMED_SLIDE_TRANSFER);
            }
            Send(PROC_ACTION.PROC_ACTION_PLAYER_STOPPED);
        }

        private static string PathOf(object slide)
        {
            SeSlideInOutClass slideInOut = slide as SeSlideInOutClass;
            return slideInOut != null ? slideInOut.SlidePath : slide as string;
        }

        /// <summary>
        /// Sends one event with its pairs as a 2-by-n array: row 0 the tags, row 1 the values.
        /// </summary>
        private void Send(PROC_ACTION eAction, params object[] pairs)
        {
            object[,] data = new object[2, pairs.Length / 2];
            for (int i = 0; i < pairs.Length / 2; ++i)
            {
                data[0, i] = pairs[2 * i];
                data[1, i] = pairs[2 * i + 1];
            }
            m_Callbacks.ForEach(x => x.SetConverterEvent((int)eAction, data));
        }
    }
}
