/*
 * Exposes one shared ErrorLog.CSeErrorLogFile, built by the static constructor before Instance is
 * first read; the private constructor keeps the class from being instantiated.
 */
namespace Converter
{
    public sealed class ErrorLogSingleton
    {
        static ErrorLogSingleton()
        {
			Instance = new ErrorLog.CSeErrorLogFile(_calvoNor.VersionInformation.ProductVersionInfo,
													_calvoNor.VersionInformation._Branch,
													_calvoNor.VersionInformation._CompileRoot, true, true);
        }

        public static ErrorLog.CSeErrorLogFile Instance { get; private set; }

        private ErrorLogSingleton() { }
    }
}
