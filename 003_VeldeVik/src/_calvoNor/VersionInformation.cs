/*
 * Holds build and product identification as compile-time constants, most numbers given both as
 * text and as int. One double, ProductVersionDouble, is computed once during type initialization
 * from the text forms so that versions can be compared as a single number.
 */
namespace _calvoNor
{
    using System;
    internal sealed class VersionInformation
    {
        /// <summary>
        /// The last segment equals _RevisionMod, while ProductVersionInfo ends with _RevisionFull,
        /// and both start with _UserVersion.
        /// </summary>
        public const string FileVersionInfo = "2.3.2.53488";
        public const string ProductVersionInfo = "2.3.2.119024";
        public const string Company = "CALVONOR Ltd.";
        public const string Copyright = "Copyright © 2001-2020 CALVONOR Ltd. All rights reserved.";
        /// <summary>
        /// ProductVersionDouble parses this string and the minor, sprint and full-revision strings,
        /// not the int twins, weighting them 1, 0.01, 0.0001 and 1e-10: 2 + 0.03 + 0.0002 +
        /// 0.0000119024 = 2.0302119024. The ordering holds only while minor and sprint stay below
        /// 100 and the revision below 1,000,000, and a non-numeric string makes the type
        /// initializer throw.
        /// </summary>
        public const string _MajorVersion = "2";
        public const int _MajorVersionInt = 2;
        public const string _MinorVersion = "3";
        public const int _MinorVersionInt = 3;
        public const string _SprintVersion = "2";
        public const int _SprintVersionInt = 2;
        public const string _ServicePackVersion = "0";
        public const int _ServicePackVersionInt = 0;
        public const string _CompileDateYear = "2020";
        public const string _ModuleName = "Converters";
        public const string _ApplicationName = "CALVONOR's Slide Converter";
        public const string _OEMShortName = "CALVONOR";
        public const string _OEMLongName = "CALVONOR Ltd.";
        public const string _CopyrightCompanyShortName = "CALVONOR";
        public const string _CopyrightCompanyLongName = "CALVONOR Ltd.";
        public const string _UserVersion = "2.3.2";
        public const string _StabilityFlag = "RTM";
        public const string _BuildIndex = "0";
        public const int _BuildIndexInt = 0;
        public const string _RevisionFull = "119024";
        public const int _RevisionFullInt = 119024;
        public const string _RevisionMod = "53488";
        public const int _RevisionModInt = 53488;
        public const string _Branch = "^/modules/Converter/Releases/CNV_2.3.2_release";
        public const string _CompileRoot = "d:\\Build\\workspace\\Converter_2.3.2_release";
        // derived versions
        public readonly static double ProductVersionDouble = Int32.Parse(_MajorVersion) * 1.0
                                            + Int32.Parse(_MinorVersion) * 0.01
                                            + Int32.Parse(_SprintVersion) * 0.0001
                                            + Int32.Parse(_RevisionFull) * 1e-10;
    }
}
