namespace ConverterService {
    /// <summary>
    ///     Slide formats 
    /// </summary>
    public enum SlideFormat {
        // The file does not have a slide format
        NOT_IMPLEMENTED = 0,
        // digital slide file formats
        MRXS = 100,
        /// <summary>
        /// Values are grouped by hundreds, with related formats numbered consecutively within each
        /// group.
        /// </summary>
        SVS = 200,
        SIS = 201,
        ACI = 202,
        AFI = 203,
        NDPI = 300,
        VMS = 301,
        VMU = 302,
        NDPIS = 303,
        SIMPLE_TIFF = 305,
        TIFF = 306,
        JPG = 307,
        PNG = 308,
        BMP = 309,
        JP2 = 310,
        JP2T = 311,
        ROCHE = 312,
        JPEGXR = 313,
        DICOM = 400,
        /// <summary>
        /// FOLDER sits at 1000, outside the file format groups.
        /// </summary>
        FOLDER = 1000

    }
}
