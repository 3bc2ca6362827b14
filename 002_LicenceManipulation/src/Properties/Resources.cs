using System.Drawing;

namespace LicenceManipulation.Properties
{
    /// <summary>
    /// The form's images, kept as plain embedded files (MC200 is a blank placeholder) and read
    /// through a stream, which works under Mono as well.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap MC200 =>
            new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("LicenceManipulation.Properties.MC200.png"));
    }
}
