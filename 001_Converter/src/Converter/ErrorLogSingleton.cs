using ClCHand.wrapper;
using Microsoft.Win32;
using SlideConverter2Interface.wrapper;
using SlideIOModuleInterface.wrapper;
using SlideReaderTDHInterface.wrapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.TextFormatting;
using System.Collections.ObjectModel;
using System.Reflection;
using Microsoft.Win32.SafeHandles;

namespace Converter
{
    public sealed class ErrorLogSingleton
    {
        /// <summary>
        /// Runs once, on first access to Instance, before any caller sees it; the runtime
        /// guarantees a single run even when threads race to read Instance.
        /// </summary>
        static ErrorLogSingleton()
        {
			Instance = new ErrorLog.CSeErrorLogFile(_calvoNor.VersionInformation.ProductVersionInfo,
													_calvoNor.VersionInformation._Branch,
													_calvoNor.VersionInformation._CompileRoot, true, true);
        }

        public static ErrorLog.CSeErrorLogFile Instance { get; private set; }

        /// <summary>
        /// The private constructor leaves Instance as the only way to get the log.
        /// </summary>
        private ErrorLogSingleton() { }
    }
}
