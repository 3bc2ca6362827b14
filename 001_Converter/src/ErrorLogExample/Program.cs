using System;
using ErrorLog;

namespace ErrorLogExample
{
  /// <summary>
  /// Writes a few entries through CSeErrorLogFile. ModuleSettings.ini beside this program decides
  /// which of them reach the log file. Usage: ErrorLogExample [number of plain entries]
  /// </summary>
  public static class Program
  {
    public static void Main(string[] args)
    {
      int count = args.Length > 0 ? int.Parse(args[0]) : 1;
      CSeErrorLogFile log = new CSeErrorLogFile("1.0", "example", "", false, false);

      for (int i = 0; i < count; i++)
      {
        log.AddStringLogToFile("Entry {0}", i);
      }
      log.InfoAddStringLogToFile("An information entry");
      log.DebugAddStringLogToFile("A debug entry");
      try
      {
        throw new InvalidOperationException("An example exception");
      }
      catch (Exception exception)
      {
        log.AddExceptionToLogFile(exception);
      }
    }
  }
}
