// Stand-in for the converter's helper functions (ConverterInterop: GeneralUtils), holding only
// FormatErrorMessage: it turns an HRESULT into text, naming the slide server's own codes.
using System.Runtime.InteropServices;

namespace ConverterInterop
{
    public static class GeneralUtils
    {
        public static void FormatErrorMessage(int hresult, ref string message)
        {
            switch (unchecked((uint)hresult))
            {
                case 0x810300FE:
                    message = "The user name or the password is wrong.";
                    break;
                case 0x80072EFD:
                    message = "The server cannot be reached.";
                    break;
                case 0x81030101:
                    message = "The session has expired or does not exist.";
                    break;
                default:
                    message = Marshal.GetExceptionForHR(hresult)?.Message;
                    break;
            }
        }
    }
}
