/*
 * Describes a filePattern element: a required pattern string, whether it is a regular expression,
 * and regex flags restricted by its token to the letters i, x, m, s and g. It only stores parsed
 * values; ConfigElement holds arrays of these for its includes, excludes and texts lists.
 */
namespace GarreLix.FileManage.Shared.NAnt
{
    #region using
    using GarreLix.Code.Generators;
    using global::NAnt.Core;
    using global::NAnt.Core.Attributes;
    #endregion

    [ElementName("filePattern")]
    [LexicToken("___filepattern.filesync.garrelix", AcceptCommonAttrib = false, DisplayName = "pattern")]
    public class FilePatternElement : Element
    {
        #region Attributes
        [TaskAttribute("pattern", Required = true)]
        [TokenAttribute("pattern", true, "", vType = ValueType.Normal, Description = "The pattern for the file collection. A collection of patterns can be specifiled by separating them by ';'")]
        public string Pattern { set { _pattern = value; } get { return _pattern; } }

        [TaskAttribute("isRegex")]
        [TokenAttribute("isRegex", "", vType = ValueType.Boolean, Description = "Whether or not the pattern is a regular expression. The default is false.")]
        public bool IsRegex { set { _isRegex = value; } get { return _isRegex; } }

        [TaskAttribute("regexFlags")]
        [TokenAttribute("regexFlags", "", vType = ValueType.MultiEnum, EnumList = "i;x;m;s;g", Description = "Provided that the pattern is a regular expression, the options for it.")]
        public string Flags { set { _flags = value; } get { return _flags; } }
        #endregion

        #region Members
        /// <summary>
        /// Patterns are treated as plain patterns unless isRegex is set, and flags default to an
        /// empty string rather than null.
        /// </summary>
        bool _isRegex = false;
        string _pattern;
        string _flags = "";
        #endregion
    }
}
