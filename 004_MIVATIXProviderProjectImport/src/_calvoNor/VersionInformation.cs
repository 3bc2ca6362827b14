namespace _calvoNor
{
    sealed class VersionInformation
    {
        /// <summary>
        /// Every member is const or static, so an instance holds no state.
        /// </summary>
        public VersionInformation() { }

        public const string FileVersionInfo    = "3.2.5.53217";
        public const string ProductVersionInfo = "3.2.5.118753";
        public const string Company           = "CALVONOR Ltd.";
        public const string Copyright         = "Copyright © 2001-2020 CALVONOR Ltd. All rights reserved.";

        public const string _RevisionFull         = "118753";
        public const int    _RevisionFullInt      = 118753;
        public const string _RevisionMod          = "53217";
        public const int    _RevisionModInt       = 53217;
        public const string _Branch               = "^/modules/Monster/trunk";
        public const string _CompileRoot          = "d:\\Build\\workspace\\MIVATIX_Control_3.2";
        public const string _MajorVersion         = "3";
        public const int    _MajorVersionInt      = 3;
        public const string _MinorVersion         = "2";
        public const int    _MinorVersionInt      = 2;
        public const string _SprintVersion        = "5";
        public const int    _SprintVersionInt     = 5;
        public const string _ServicePackVersion   = "0";
        public const int    _ServicePackVersionInt= 0;
        public const string _CompileDateYear      = "2020";
        public const string _ModuleName           = "MIVATIXControl";
        public const string _ApplicationName      = "MIVATIX Control";
        public const string _OEMShortName         = "CALVONOR";
        public const string _OEMLongName          = "CALVONOR Ltd.";
        public const string _CopyrightCompanyShortName = "CALVONOR";
        public const string _CopyrightCompanyLongName  = "CALVONOR Ltd.";
        public const string _UserVersion          = "3.2";
        public const string _StabilityFlag        = "Alpha";
        public const string _BuildIndex           = "0";
        public const int    _BuildIndexInt        = 0;

        /// <summary>
        /// Packs the version into one double as major + minor/100 + sprint/10000 + revision*1e-10.
        /// For example, 1, 2, 3 and 45 give 1.0203000045. The parts stay apart only while minor and
        /// sprint are below 100 and revision is below 1,000,000. It is computed once, when the type
        /// initializes.
        /// </summary>
        public static readonly double ProductVersionDouble = int.Parse(_MajorVersion)*1.0 + int.Parse(_MinorVersion)*0.01 + int.Parse(_SprintVersion)*0.0001 + int.Parse(_RevisionFull) * 1e-10;
    }

}
