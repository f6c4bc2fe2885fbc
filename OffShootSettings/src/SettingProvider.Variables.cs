/*
 * Defines the tokens users type into naming patterns, each as a read-only property that returns a
 * fixed string. They come in three groups: plain tokens, tokens of the file's own date, and tokens
 * of the content date. Below them are the older spellings. Each read of DefaultVariables builds a
 * new array from ten of the plain tokens, so a caller that changes it leaves later reads
 * untouched.
 */
namespace OffShootSettings
{
    /// <summary>
    /// The variables of the label, folder format and rename patterns, as the user types them, and
    /// the older spellings that patterns saved by earlier versions still hold. Month and minute
    /// differ only by letter case ({MM}, {mm}).
    /// </summary>
    public partial class SettingProvider
    {
        #region Variables

        public string VAR_SOURCENAME => "{Source Name}";
        public string VAR_SOURCECOUNTER => "{Source Counter}";
        public string VAR_FILENAME => "{File Name}";
        /// <summary>
        /// Returns the same token as VAR_FILENAME, so changing "{File Name}" above changes both
        /// properties.
        /// </summary>
        public string VAR_FILE_NAME => VAR_FILENAME;
        public string VAR_FILECOUNTER => "{File Counter}";
        public string VAR_FILE_EXTENSION => "{File Extension}";

        /// <summary>
        /// These date tokens carry no prefix. The File and Content groups below repeat the same
        /// parts with a word inside the braces, e.g. {File MM} and {Content MM} beside {MM}.
        /// </summary>
        public string VAR_DATE => "{Date}";
        public string VAR_YEAR4 => "{YYYY}";
        public string VAR_YEAR2 => "{YY}";
        public string VAR_MONTH => "{MM}";
        public string VAR_DAY => "{DD}";
        public string VAR_HOUR => "{HH}";
        public string VAR_MINUTE => "{mm}";
        public string VAR_SECOND => "{SS}";

        public string VAR_FILE_YEAR4 => "{File YYYY}";
        public string VAR_FILE_YEAR2 => "{File YY}";
        public string VAR_FILE_MONTH => "{File MM}";
        public string VAR_FILE_DAY => "{File DD}";
        public string VAR_FILE_HOUR => "{File HH}";
        public string VAR_FILE_MINUTE => "{File mm}";
        public string VAR_FILE_SECOND => "{File SS}";

        public string VAR_CONTENT_YEAR4 => "{Content YYYY}";
        public string VAR_CONTENT_YEAR2 => "{Content YY}";
        public string VAR_CONTENT_MONTH => "{Content MM}";
        public string VAR_CONTENT_DAY => "{Content DD}";
        public string VAR_CONTENT_HOUR => "{Content HH}";
        public string VAR_CONTENT_MINUTE => "{Content mm}";
        public string VAR_CONTENT_SECOND => "{Content SS}";

        /// <summary>
        /// The variables every pattern knows; a review of only these needs no input of its own.
        /// </summary>
        public string[] DefaultVariables => new[]
        {
            VAR_SOURCENAME, VAR_SOURCECOUNTER, VAR_DATE, VAR_YEAR4, VAR_YEAR2, VAR_MONTH, VAR_DAY, VAR_HOUR, VAR_MINUTE, VAR_SECOND
        };

        #endregion

        #region Deprecated variables

        public string DEPRECATED_SOURCENAME => "{SourceName}";
        public string DEPRECATED_SOURCECOUNTER1 => "{SourceCounter}";
        public string DEPRECATED_SOURCECOUNTER2 => "{Counter}";
        public string DEPRECATED_FILE_NAME => "{FileName}";
        public string DEPRECATED_YEAR1 => "{Year}";
        /// <summary>
        /// The older year tokens are lower case, while the current ones, {YYYY} and {YY}, are upper
        /// case.
        /// </summary>
        public string DEPRECATED_YEAR4 => "{yyyy}";
        public string DEPRECATED_YEAR2 => "{yy}";
        public string DEPRECATED_MONTH1 => "{Month}";
        /// <summary>
        /// Like {MM} and {mm}, this month token {M} and the minute token {m} differ only by letter
        /// case.
        /// </summary>
        public string DEPRECATED_MONTH2 => "{M}";
        public string DEPRECATED_DAY1 => "{Day}";
        public string DEPRECATED_DAY2 => "{D}";
        public string DEPRECATED_HOUR1 => "{Hour}";
        public string DEPRECATED_HOUR2 => "{H}";
        public string DEPRECATED_MINUTE1 => "{Minute}";
        public string DEPRECATED_MINUTE2 => "{m}";
        public string DEPRECATED_SECOND1 => "{Second}";
        /// <summary>
        /// Differs from the current {SS} only by having one letter instead of two.
        /// </summary>
        public string DEPRECATED_SECOND2 => "{S}";

        #endregion
    }
}
