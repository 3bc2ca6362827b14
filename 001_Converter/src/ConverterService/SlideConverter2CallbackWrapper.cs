/*
 * Receives converter events through the COM-visible ISlideConverter2Callback interface and
 * forwards them to optional .NET delegates. SetConverterEvent dispatches on the event ID, unpacks
 * the two-row object array that carries typed values, validates them and invokes the matching
 * delegate under m_CallbackWrapperSyncObj. An unset delegate makes its event a no-op, and
 * ConverterEvent and GetEventHandle only return zero.
 */
using SlideConverter2Interface.wrapper;
using System;
using System.Runtime.InteropServices;

namespace ConverterService
{
    /// <summary>
    /// No class interface is generated; COM clients get ISlideConverter2Callback as the default
    /// interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ComDefaultInterface(typeof(ISlideConverter2Callback))]
    public class SlideConverter2CallbackWrapper : SlideConverter2Callback, ISlideConverter2Callback
    {
        public Action<double> ProgressAction { get; set; }
        public Action<double, string> MessageAction { get; set; }
        public Action ConversionSuccessfulAction { get; set; }
        public Action ConversionStoppedAction { get; set; }
        public Action<PROC_RESULT_SEVERITY, long> ConversionResultAction { get; set; }

        public void ConverterEvent(out int iEventID, out object oRetVal)
        {
            // Not implemented
            iEventID = 0;
            oRetVal = 0;
        }

        public void GetEventHandle(out object oRetVal)
        {
            // Not implemented
            oRetVal = 0;
        }

        /// <summary>
        /// Taken around each delegate null check and invocation; the property setters do not take
        /// it.
        /// </summary>
        private object m_CallbackWrapperSyncObj = new object();

        /// <summary>
        /// Negative IDs and null payloads are ignored. Payloads are object[2, n]: row 0 holds a
        /// PROC_DATA_TYPE per column and row 1 its value.
        /// </summary>
        public void SetConverterEvent(int iEventID, object oParamIn)
        {
            if (iEventID < 0 || oParamIn == null)
            {
                return;
            }

            if (iEventID == (int)PROC_ACTION.PROC_ACTION_CONV_PROGRESS)
            {
                lock (m_CallbackWrapperSyncObj)
                {
                    if (ProgressAction == null)
                    {
                        return;
                    }
                }

                object[,] vecData = (object[,])oParamIn;
                double dEventPercent = 0;
                // Length counts both rows, so halving gives the column count: a 2x3 array has
                // Length 6 and 3 columns. If several columns carry the overall percent, the last
                // one wins.
                int iDataLength = vecData.Length / 2;
                for (int l = 0; l < iDataLength; ++l)
                {
                    if (vecData[0, l] != null && vecData[1, l] != null)
                    {
                        PROC_DATA_TYPE eDataType = (PROC_DATA_TYPE)vecData[0, l];
                        if (eDataType == PROC_DATA_TYPE.PROC_DATA_TYPE_PERCENT_OVERALL)
                        {
                            dEventPercent = (double)vecData[1, l];
                        }
                    }
                }

                // Values outside 0 to 100 are dropped; with no overall-percent column the initial
                // 0 is reported.
                if (dEventPercent < 0 || dEventPercent > 100)
                {
                    return;
                }

                lock (m_CallbackWrapperSyncObj)
                {
                    ProgressAction(dEventPercent);
                }
            }
            else if (iEventID == (int)PROC_ACTION.PROC_ACTION_CONV_MESSAGE)
            {
                lock (m_CallbackWrapperSyncObj)
                {
                    if (MessageAction == null)
                    {
                        return;
                    }
                }

                object[,] vecData = (object[,])oParamIn;
                // Starts at -1 so a message without a percent column fails the check below and is
                // dropped.
                double dEventPercent = -1;
                string strMessage = null;
                int iDataLength = vecData.Length / 2;
                for (int l = 0; l < iDataLength; ++l)
                {
                    if (vecData[0, l] != null && vecData[1, l] != null)
                    {
                        PROC_DATA_TYPE eDataType = (PROC_DATA_TYPE)vecData[0, l];
                        if (eDataType == PROC_DATA_TYPE.PROC_DATA_TYPE_PERCENT)
                        {
                            dEventPercent = (double)vecData[1, l];
                        }
                        else if (eDataType == PROC_DATA_TYPE.PROC_DATA_TYPE_MESSAGE)
                        {
                            strMessage = (string)vecData[1, l];
                        }
                    }
                }

                if (dEventPercent < 0 || strMessage == null)
                {
                    return;
                }

                lock (m_CallbackWrapperSyncObj)
                {
                    MessageAction(dEventPercent, strMessage);
                }
            }
            else if (iEventID == (int)PROC_ACTION.PROC_ACTION_PLAYER_STOPPED)
            {
                // The player-stopped event is reported as a successful conversion; the delegate
                // runs while holding the lock.
                lock (m_CallbackWrapperSyncObj)
                {
                    if (ConversionSuccessfulAction == null)
                    {
                        return;
                    }

                    ConversionSuccessfulAction();
                }
            }
            else if (iEventID == (int)PROC_ACTION.PROC_ACTION_CONVERSION_TERMINATED)
            {
                lock (m_CallbackWrapperSyncObj)
                {
                    if (ConversionStoppedAction == null)
                    {
                        return;
                    }

                    ConversionStoppedAction();
                }
            }
            else if(iEventID == (int)PROC_ACTION.PROC_ACTION_CONV_RESULT)
            {
                lock (m_CallbackWrapperSyncObj)
                {
                    if (ConversionResultAction == null)
                    {
                        return;
                    }
                }

                object[,] vecData = (object[,])oParamIn;
                // Only column 0 is read: row 0 holds the severity and row 1 the result code.
                if (vecData[0, 0] != null)
                {
                    PROC_RESULT_SEVERITY eEventResultSeverity = (PROC_RESULT_SEVERITY)vecData[0, 0];
                    // Cast through uint so the signed code keeps its 32-bit pattern as a
                    // non-negative long, e.g. -1 becomes 4294967295.
                    long iEventResultCode = (uint)(Int32)vecData[1, 0];

                    lock (m_CallbackWrapperSyncObj)
                    {
                        ConversionResultAction(eEventResultSeverity, iEventResultCode);
                    }
                }
            }
        }
    }
}
