/*
 * Assigns a fixed numeric code to each detailed conversion outcome. The top hex digit marks the
 * kind: 0x3 for informational codes and 0xB for non-fatal errors. The long backing type is needed
 * because 0xB0000000 (2952790016) is larger than int.MaxValue.
 */
using System;

using System.Runtime.CompilerServices;

namespace Converter {
    /// <summary>
    ///  Detailed conversion result codes
    /// </summary>
    public enum ConversionResultID : long {

        // Info messages
        E_CNV_INFO_PERFORMED_SLIDE_TRANSFER             = 0x30000000,

        // Non-fatal error messages
        E_CNV_ERROR_CANNOT_RECOGNIZE_FILE_FORMAT        = 0xB0000000,
        E_CNV_ERROR_IMAGE_CODEC_FAILED                  = 0xB0000001,
        E_CNV_ERROR_ORDINARY_TIFF_EXCEEDS_SIZE_LIMIT    = 0xB0000002,
        E_CNV_ERROR_NOT_A_DIGITAL_SLIDE                 = 0xB0000003,
        E_CNV_ERROR_INVALID_ANNOTATION_GUID             = 0xB0000004,
        E_CNV_ERROR_SOURCE_DIR_INACCESSIBLE             = 0xB0000005,
        /// <summary>
        /// General error codes run from 0xB0000000 to 0xB0000006, so a new general code would take
        /// 0xB0000007 and stay clear of the DICOM block at 0xB0000100.
        /// </summary>
        E_CNV_ERROR_SCAN_MAP_IS_EMPTY                   = 0xB0000006,

        // DICOM Transportation Errors
        E_CNV_ERROR_DCM_FILE_PATH_COLLISION             = 0xB0000100,
        E_CNV_ERROR_DCM_BOT_OVERFLOW                    = 0xB0000101,
        E_CNV_ERROR_DCM_BAD_INIT_PDU_TYPE               = 0xB0000102,
        E_CNV_ERROR_DCM_BAD_PDU_TYPE                    = 0xB0000103,
        E_CNV_ERROR_DCM_ASSOCIATION_REJECTED            = 0xB0000104,
        E_CNV_ERROR_DCM_TRANSFER                        = 0xB0000105,
        E_CNV_ERROR_DCM_UNSUPPORTED_TRANSFER_SYNTAX     = 0xB0000106,
        E_CNV_ERROR_DCM_ABSTRACT_NUMBER                 = 0xB0000107,
        E_CNV_ERROR_DCM_ASSOCIATION_OPEN                = 0xB0000108,
        E_CNV_ERROR_DCM_ABORT                           = 0xB0000109,
        E_CNV_ERROR_DCM_INVALID_COMMAND_RETURNED        = 0xB000010A,
        E_CNV_ERROR_DCM_ASSOCIATION_ABORTED             = 0xB000010B,
        E_CNV_ERROR_DCM_DATA_RECEIVED_TOO_SHORT         = 0xB000010C,
        E_CNV_ERROR_DCM_ACCEPTED_CONTEXT                = 0xB000010D,
        E_CNV_ERROR_DCM_ZERO_BYTES_READ                 = 0xB000010E,
        E_CNV_ERROR_DCM_REMOTE_PCID                     = 0xB000010F,
        E_CNV_ERROR_DCM_SCP                             = 0xB0000110,
        /// <summary>
        /// DICOM transport codes are numbered consecutively from 0xB0000100 to 0xB0000111, so no
        /// two names share a value, and the next one would be 0xB0000112.
        /// </summary>
        E_CNV_ERROR_DCM_TRANSFER_SYNTAX                 = 0xB0000111
    }
}
