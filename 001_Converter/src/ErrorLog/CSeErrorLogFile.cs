/*
 * Writes timestamped log entries, optionally with a short stack trace, to a size-limited text file
 * and optionally to the console. The constructor picks the settings folder: next to the module
 * when the process path names a known host executable, otherwise next to the process. It then
 * reads the DEBUG flags and size limit through ReadOnlyIniFileReader, builds the log path from the
 * process name and a run header, and writes a first entry. Every public method funnels into
 * InternalAddStringLogToFile inside a catch-all, so logging never throws to the caller.
 * m_LockObject guards the one-time header and serialises this instance's file writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ErrorLog
{
  public class CSeErrorLogFile
  {
    protected readonly bool m_WriteLogToConsole;
    protected readonly bool m_WriteTraceToConsole;
    protected readonly bool m_NeedToLog;
    protected readonly bool m_DebugLog;
    protected readonly bool m_InfoLog;
    /// <summary>
    /// Set once the run header has been prepended to an entry; read and set only under
    /// m_LockObject.
    /// </summary>
    protected bool m_ErrLogCreated;
    protected readonly bool m_CutOff = true;
    protected readonly long m_CutOffSizeInBytes = 524288L;
    protected readonly bool m_UseTempDirectory = true;
    protected readonly string m_ModuleName = "";
    protected readonly string m_SourceRootFolderLowerCase = "";
    protected readonly string m_HeaderString = "";
    protected readonly string m_LogFileName = "";
    protected readonly object m_LockObject = new object();

    public CSeErrorLogFile(string version, string branch, string sourceRootFolder, bool logToConsole, bool traceToConsole)
    {
      bool isHostedModule = false;
      m_WriteLogToConsole = logToConsole;
      m_WriteTraceToConsole = traceToConsole;
      m_LogFileName = "";
      m_SourceRootFolderLowerCase = sourceRootFolder.ToLower();

      string processPath = Process.GetCurrentProcess().MainModule.FileName;
      // CodeBase is a file URI, so its path is unescaped (for example %20 back to a space) before
      // GetFullPath.
      UriBuilder codeBase = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
      string modulePath = Path.GetFullPath(Uri.UnescapeDataString(codeBase.Path));

      // Modules loaded by a host process keep their settings next to the module itself
      string settingsDirectory = "";
      // Matching is by substring on the upper-cased full path, so any path containing one of these
      // names counts as hosted.
      string processPathUpper = processPath.ToUpper();
      if (processPathUpper.Contains("DLLHOST.EXE") || processPathUpper.Contains("REGSVR32.EXE") ||
          processPathUpper.Contains("REGASM.EXE") || processPathUpper.Contains("MSIEXEC.EXE") ||
          processPathUpper.Contains("W3WP.EXE") || processPathUpper.Contains("DOTNET.EXE") ||
          processPathUpper.Contains("PHP-CGI.EXE"))
      {
        settingsDirectory = Path.GetDirectoryName(modulePath);
        isHostedModule = true;
      }
      else
      {
        settingsDirectory = Path.GetDirectoryName(processPath);
      }

      string logFileName = Path.GetFileNameWithoutExtension(Path.GetFileName(processPath));
      if (string.IsNullOrWhiteSpace(logFileName))
      {
        // The log is named after the process, not the module, so modules in the same process that
        // resolve to the same directory share one file; the Module= field tells their entries
        // apart.
        logFileName = "UNKNOWN";
      }
      logFileName += ".log";

      string settingsFile = Path.Combine(settingsDirectory, "ModuleSettings.ini");
      bool anySettingFound = false;
      ReadOnlyIniFile.ReadOnlyIniFileReader settings = new ReadOnlyIniFile.ReadOnlyIniFileReader(settingsFile, false);
      bool hasValue;

      // The levels nest: OTHERLOG also turns on info output, INFOLOG implies APPLOG, and APPLOG
      // alone enables file logging. A key counts toward anySettingFound only if it is present and
      // parses as a bool.
      m_DebugLog = settings.GetAsBool("DEBUG", "OTHERLOG", out hasValue, false);
      anySettingFound |= hasValue;
      m_InfoLog = m_DebugLog | settings.GetAsBool("DEBUG", "INFOLOG", out hasValue, false);
      anySettingFound |= hasValue;
      m_NeedToLog = m_InfoLog | settings.GetAsBool("DEBUG", "APPLOG", out hasValue, false);
      anySettingFound |= hasValue;
      m_CutOff = settings.GetAsBool("DEBUG", "APPLOGCUTOFF", out hasValue, true);
      anySettingFound |= hasValue;
      // The reader matches keys case-sensitively, so this key must appear in the file exactly as
      // UseTempDirectory.
      m_UseTempDirectory = settings.GetAsBool("DEBUG", "UseTempDirectory", out hasValue, true);
      anySettingFound |= hasValue;

      long cutOffSizeInKBytes = settings.GetAsLong("DEBUG", "APPLOGCUTOFFSIZEINKBYTE", out hasValue, 4096L);
      // Smaller values are raised to 512; e.g. 100 becomes 512, giving 524288 bytes, while the
      // default 4096 gives 4194304 bytes.
      if (cutOffSizeInKBytes < 512L)
      {
        cutOffSizeInKBytes = 512L;
      }
      m_CutOffSizeInBytes = cutOffSizeInKBytes * 1024L;

      // A hosted module with no usable DEBUG settings logs next to the module instead of in the
      // temp directory.
      if (isHostedModule && !anySettingFound)
      {
        m_UseTempDirectory = false;
      }

      string logDirectory = "";
      if (!m_UseTempDirectory)
      {
        logDirectory = settingsDirectory;
      }
      if (string.IsNullOrWhiteSpace(logDirectory))
      {
        logDirectory = Path.GetTempPath();
      }

      // An empty name means nothing is written to file, though console output still works.
      if (string.IsNullOrWhiteSpace(logDirectory))
      {
        m_LogFileName = "";
      }
      else
      {
        m_LogFileName = Path.Combine(logDirectory, logFileName);
      }

      string processStartTime = Process.GetCurrentProcess().StartTime.ToString("yyyy.MM.dd HH:mm:ss.fff");
      StringBuilder header = new StringBuilder(1024);
      header.AppendLine("************************************************************************");
      header.AppendLine(string.Format("NEW RUN, module ({0})", modulePath));
      header.AppendLine(string.Format("    of process ({0})", processPath));
      header.AppendLine(string.Format("    created at:{0}", processStartTime));
      header.AppendLine(string.Format("    Module Version:{0} Branch:{1}", version, branch));
      header.AppendLine("************************************************************************");
      m_HeaderString = header.ToString();

      m_ModuleName = Path.GetFileNameWithoutExtension(modulePath);
      if (string.IsNullOrWhiteSpace(m_ModuleName))
      {
        m_ModuleName = "UNKNOWN";
      }

      m_ErrLogCreated = false;
      // Skipping one frame and showing one makes the first entry record the constructor itself.
      InternalAddStringLogToFile(false, 1, 1, null, "Logging started, logging switched on");
    }

    /// <summary>
    /// Keeps the last half of the allowed size of the file and moves it to the beginning.
    /// </summary>
    protected void TruncateFile(FileStream file)
    {
      // Copying starts half the cut-off size before the end; with the default 4096 KiB limit, the
      // last 2 MiB are moved to offset 0 in 64 KiB chunks, seeking between the read and write
      // positions for each chunk.
      int bufferSize = 65536;
      byte[] buffer = new byte[bufferSize];
      int bytesRead;
      long writePosition = 0L;
      long readOffsetFromEnd = -(m_CutOffSizeInBytes >> 1);

      do
      {
        file.Seek(readOffsetFromEnd, SeekOrigin.End);
        bytesRead = file.Read(buffer, 0, bufferSize);
        if (bytesRead > 0)
        {
          file.Seek(writePosition, SeekOrigin.Begin);
          file.Write(buffer, 0, bufferSize);
        }
        writePosition += bytesRead;
        readOffsetFromEnd += bytesRead;
      } while (bytesRead == bufferSize);

      // Setting the length to the bytes copied drops the old tail, and the position is left at the
      // end so the caller's write appends.
      file.SetLength(writePosition);
      file.Seek(writePosition, SeekOrigin.Begin);
    }

    /// <summary>
    /// skipFrames goes straight to StackTrace; maxFrames 0 omits the trace, and -1 never equals the
    /// counter, so the whole stack is walked.
    /// </summary>
    protected void InternalAddStringLogToFile(bool writeToConsole, int skipFrames, int maxFrames, IFormatProvider provider, string format, params object[] args)
    {
      StringBuilder entry = new StringBuilder("", 1024);
      string message = string.Empty;

      // Returns before any formatting when neither file nor console output is wanted.
      if (!m_NeedToLog && !writeToConsole)
      {
        return;
      }

      // Only the flag check is locked; whichever entry arrives first carries the header.
      lock (m_LockObject)
      {
        if (!m_ErrLogCreated)
        {
          entry.Append(m_HeaderString);
          m_ErrLogCreated = true;
        }
      }

      entry.AppendFormat("{0} Module={1} ThreadID={2}",
        DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff"),
        m_ModuleName,
        Thread.CurrentThread.ManagedThreadId.ToString());

      if (maxFrames != 0)
      {
        StackTrace stackTrace = new StackTrace(skipFrames, true);
        bool previousFrameHadLine = true;
        int frameCount = 0;
        foreach (StackFrame frame in stackTrace.GetFrames())
        {
          // Frames without line information are not printed; a run of them shows as one "..." line
          // before the next frame that has a line number, and they still count toward maxFrames.
          if (frame.GetFileLineNumber() > 0)
          {
            if (!previousFrameHadLine)
            {
              entry.AppendLine("        ...");
            }
            previousFrameHadLine = true;
            entry.Append("        ");
            entry.AppendLine(frame.ToString());
          }
          else
          {
            previousFrameHadLine = false;
          }

          frameCount++;
          if (frameCount == maxFrames)
          {
            break;
          }
        }
      }

      // An empty format adds no message line, and the console then receives an empty line.
      if (!string.IsNullOrWhiteSpace(format))
      {
        if (provider == null)
        {
          message = string.Format(format, args);
        }
        else
        {
          message = string.Format(provider, format, args);
        }
        entry.Append("    ");
        entry.AppendLine(message);
      }

      if (!string.IsNullOrWhiteSpace(m_LogFileName) && m_NeedToLog)
      {
        // Encoded without a byte-order mark, so appended entries never embed one mid-file.
        byte[] bytes = new UTF8Encoding(false).GetBytes(entry.ToString());
        bool written = false;
        Stopwatch stopwatch = Stopwatch.StartNew();

        do
        {
          try
          {
            lock (m_LockObject)
            {
              // FileShare.Read lets others read the log meanwhile, but a second writer gets an
              // IOException and retries below.
              using (FileStream stream = new FileStream(m_LogFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
              {
                // Set as soon as the file opens, so an IOException after opening ends the loop
                // rather than retrying.
                written = true;
                long length = stream.Seek(0L, SeekOrigin.End);
                // The size check comes before the write, so the file can exceed the limit by one
                // entry until the next write.
                if (m_CutOff && length > m_CutOffSizeInBytes)
                {
                  TruncateFile(stream);
                }
                stream.Write(bytes, 0, bytes.Length);
                stream.Close();
              }
            }
          }
          catch (IOException)
          {
            // the file may be locked by another process, retry for a short while
            if (stopwatch.ElapsedMilliseconds > 100L)
            {
              // Retries with 1 ms pauses stop once about 100 ms have passed; the entry is then
              // lost.
              break;
            }
            Thread.Sleep(1);
          }
          catch (Exception)
          {
            // Any other exception drops the entry at once.
            break;
          }
        } while (!written);
      }

      if (writeToConsole)
      {
        // Only the formatted message goes to the console, without header, timestamp or stack
        // frames.
        Console.WriteLine(message);
      }
    }

    public void AddStringLogToFile(int maxFrames, IFormatProvider provider, string format, params object[] args)
    {
      try
      {
        // Frame 0 is InternalAddStringLogToFile and frame 1 this wrapper, so skipping 2 starts the
        // trace at the caller.
        InternalAddStringLogToFile(m_WriteLogToConsole, 2, maxFrames, provider, format, args);
      }
      catch (Exception)
      {
      }
    }

    public void AddStringLogToFile(IFormatProvider provider, string format, params object[] args)
    {
      try
      {
        InternalAddStringLogToFile(m_WriteLogToConsole, 2, -1, provider, format, args);
      }
      catch (Exception)
      {
      }
    }

    public void AddStringLogToFile(string format, params object[] args)
    {
      try
      {
        InternalAddStringLogToFile(m_WriteLogToConsole, 2, -1, null, format, args);
      }
      catch (Exception)
      {
      }
    }

    public void AddExceptionToLogFile(Exception exception)
    {
      try
      {
        // The exception text is passed as an argument, not as the format, so braces inside it are
        // not read as placeholders.
        InternalAddStringLogToFile(m_WriteLogToConsole, 2, 1, null, "Exception:\t{0}", exception.ToString());
      }
      catch (Exception)
      {
      }
    }

    public void InfoAddStringLogToFile(IFormatProvider provider, string format, params object[] args)
    {
      try
      {
        if (m_InfoLog)
        {
          // Info and debug entries use the trace-console flag instead of the log-console flag and
          // always show one frame.
          InternalAddStringLogToFile(m_WriteTraceToConsole, 2, 1, provider, "Information:\t" + format, args);
        }
      }
      catch (Exception)
      {
      }
    }

    public void InfoAddStringLogToFile(string format, params object[] args)
    {
      try
      {
        if (m_InfoLog)
        {
          InternalAddStringLogToFile(m_WriteTraceToConsole, 2, 1, null, "Information:\t" + format, args);
        }
      }
      catch (Exception)
      {
      }
    }

    public void DebugAddStringLogToFile(IFormatProvider provider, string format, params object[] args)
    {
      try
      {
        // OTHERLOG also raises m_InfoLog and m_NeedToLog, so enabled debug entries always reach
        // the file.
        if (m_DebugLog)
        {
          InternalAddStringLogToFile(m_WriteTraceToConsole, 2, 1, provider, "Tracelog:\t" + format, args);
        }
      }
      catch (Exception)
      {
      }
    }

    public void DebugAddStringLogToFile(string format, params object[] args)
    {
      try
      {
        if (m_DebugLog)
        {
          InternalAddStringLogToFile(m_WriteTraceToConsole, 2, 1, null, "Tracelog:\t" + format, args);
        }
      }
      catch (Exception)
      {
      }
    }

    public bool IsDebugLogEnabled()
    {
      // Callers can check this before building debug text that DebugAddStringLogToFile would
      // discard.
      return m_DebugLog;
    }
  }
}
