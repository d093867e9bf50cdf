namespace Autodesk.InventorBuilder
{
    /// <summary>
    /// Static and internal, and every member is a const string, so there is nothing to construct
    /// and no state to share.
    /// </summary>
    internal static class VersionInfo
    {
        /// <summary>
        /// Being const, these strings are copied into each caller's compiled code, so a change here
        /// reaches users only after they are rebuilt. The value keeps the four dot-separated
        /// numeric parts an assembly version string uses.
        /// </summary>
        public const string AssemblyVersion = "31.20.33400.0000";
        /// <summary>
        /// The year and the major number are held as text, not integers, so a caller that compares
        /// them numerically must parse them first.
        /// </summary>
        public const string ProductVersionYear = "2027";
        public const string ProductVersionNumberMajor = "31";
        public const string CopyRightFrom1996 = "Copyright \x00A9 1996-2026 Autodesk, Inc.";
        public const string CopyRightFrom1997 = "Copyright \x00A9 1997-2026 Autodesk, Inc.";
        public const string CopyRightFrom1998 = "Copyright \x00A9 1998-2026 Autodesk, Inc.";
        public const string CopyRightFrom1999 = "Copyright \x00A9 1999-2026 Autodesk, Inc.";
        public const string CopyRightFrom2000 = "Copyright \x00A9 2000-2026 Autodesk, Inc.";
        public const string CopyRightFrom2001 = "Copyright \x00A9 2001-2026 Autodesk, Inc.";
        public const string CopyRightFrom2002 = "Copyright \x00A9 2002-2026 Autodesk, Inc.";
        public const string CopyRightFrom2003 = "Copyright \x00A9 2003-2026 Autodesk, Inc.";
        public const string CopyRightFrom2004 = "Copyright \x00A9 2004-2026 Autodesk, Inc.";
        public const string CopyRightFrom2005 = "Copyright \x00A9 2005-2026 Autodesk, Inc.";
        public const string CopyRightFrom2006 = "Copyright \x00A9 2006-2026 Autodesk, Inc.";
        public const string CopyRightFrom2007 = "Copyright \x00A9 2007-2026 Autodesk, Inc.";
        public const string CopyRightFrom2008 = "Copyright \x00A9 2008-2026 Autodesk, Inc.";
        public const string CopyRightFrom2009 = "Copyright \x00A9 2009-2026 Autodesk, Inc.";
        public const string CopyRightFrom2010 = "Copyright \x00A9 2010-2026 Autodesk, Inc.";
        public const string CopyRightFrom2011 = "Copyright \x00A9 2011-2026 Autodesk, Inc.";
        public const string CopyRightFrom2012 = "Copyright \x00A9 2012-2026 Autodesk, Inc.";
        public const string CopyRightFrom2013 = "Copyright \x00A9 2013-2026 Autodesk, Inc.";
        public const string CopyRightFrom2014 = "Copyright \x00A9 2014-2026 Autodesk, Inc.";
        public const string CopyRightFrom2015 = "Copyright \x00A9 2015-2026 Autodesk, Inc.";
        public const string CopyRightFrom2016 = "Copyright \x00A9 2016-2026 Autodesk, Inc.";
        public const string CopyRightFrom2017 = "Copyright \x00A9 2017-2026 Autodesk, Inc.";
        /// <summary>
        /// From this constant on, the notice holds only that shared end year, so these nine strings
        /// are identical and the year in the name does not appear in the text.
        /// </summary>
        public const string CopyRightFrom2018 = "Copyright \x00A9 2026 Autodesk, Inc.";
        public const string CopyRightFrom2019 = "Copyright \x00A9 2026 Autodesk, Inc.";
        public const string CopyRightFrom2020 = "Copyright \x00A9 2026 Autodesk, Inc.";
        public const string CopyRightFrom2021 = "Copyright \x00A9 2026 Autodesk, Inc.";
        public const string CopyRightFrom2022 = "Copyright \x00A9 2026 Autodesk, Inc.";
        public const string CopyRightFrom2023 = "Copyright \x00A9 2026 Autodesk, Inc.";
        public const string CopyRightFrom2024 = "Copyright \x00A9 2026 Autodesk, Inc.";
        public const string CopyRightFrom2025 = "Copyright \x00A9 2026 Autodesk, Inc.";
        public const string CopyRightFrom2026 = "Copyright \x00A9 2026 Autodesk, Inc.";
    }
}
