/*
 * Holds static fields shared across the program. Blank lines group them into general values, media
 * engine settings, media file extensions and pattern strings, and one string array of extensions
 * comes last.
 */
namespace Resources
{
    /// <summary>
    /// offershot constants
    /// </summary>
    public static class Constants
    {
        public static readonly string LIMELM_GUID;
        public static readonly string OFFSHOOT_INSTALLER;
        public static readonly string SPARKLE_APPCAST;
        public static readonly string SPARKLE_APPCAST_BETA;
        public static readonly string SPARKLE_APPCAST_ALPHA;
        public static readonly string SPARKLE_LPME_APPCAST;
        public static readonly string SPARKLE_PUB_KEY;
        public static readonly string MEDIAENGINE_SPARKLE_PUB_KEY;
        public static readonly string CANISTER_INTEGRATION_KEY_SECRET_OBFUSCATED;
        public static readonly string SENTRY_URL;
        public static readonly string AUTHENTICATION_SALT;

        // Media Engine
        public static readonly string MEDIAENGINE_PROCESSNAME;
        public static readonly string MEDIAENGINE_LOCATION;
        public static readonly string MEDIAENGINE_DEBUG;
        /// <summary>
        /// Unlike most fields here, this one and MEDIAENGINE_PRODUCTION_KEY,
        /// MEDIAENGINE_CLEARCACHE, MEDIAENGINE_SUCCES and MEDIAENGINE_FAILURE are not readonly, so
        /// any code can reassign them at run time.
        /// </summary>
        public static string MEDIAENGINE_DEVELOPER_KEY;
        public static string MEDIAENGINE_PRODUCTION_KEY;
        public static readonly string MEDIAENGINE_ARGUMENTS;
        public static string MEDIAENGINE_CLEARCACHE;
        public static readonly string MEDIAENGINE_URL_STILLS;
        public static readonly string MEDIAENGINE_URL_METADATA;
        public static readonly string MEDIAENGINE_URL_STATUS;
        public static string MEDIAENGINE_SUCCES;
        public static string MEDIAENGINE_FAILURE;
        public static readonly string MEDIAENGINE_STILLS;

        // processableFiles for media engine
        public static readonly string R3D_EXT;
        public static readonly string MXF_EXT;
        public static readonly string MOV_EXT;
        public static readonly string ARI_EXT;
        public static readonly string BRAW_EXT;
        public static readonly string ARI_HDE_EXT;
        public static readonly string AVI_EXT;
        public static readonly string MKV_EXT;
        public static readonly string MPEG_EXT;
        public static readonly string MPG_EXT;
        public static readonly string MP4_EXT;
        public static readonly string MTS_EXT;

        // relevant regexes
        public static readonly string RDC_FOLDER;
        public static readonly string R3D_REGEX;
        public static readonly string MXF_PROXY_REGEX;
        public static readonly string MOV_REGEX;
        public static readonly string MXF_VIDEO_REGEX;
        public static readonly string MXF_INDEX_REGEX;
        public static readonly string MXF_AUDIO_REGEX;
        public static readonly string ARI_REGEX;
        public static readonly string ARI_HDE_REGEX;
        public static readonly string INDEX_PARAMETER;
        public static readonly string FILE_PARAMETER;
        /// <summary>
        /// This is the class's only array; readonly stops the field from being reassigned but does
        /// not stop its elements from being changed.
        /// </summary>
        public static readonly string[] ZERO_BYTE_MEDIA_FILE_EXTENSIONS;
    }
}
