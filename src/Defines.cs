namespace Config
{
    public static class Defines
    {
        /// <summary>
        /// Appended to an asset bundle URL, naming the build target that the bundle was built for.
        /// </summary>
        public const string standaloneWindows64Postfix = "_StandaloneWindows64";
        public const string iosPostfix = "_iOS";
        public const string androidPostfix = "_Android";
        public const string webglPostfix = "_WebGL";
        public const string wsaPlayerPostfix = "_WSAPlayer";
        public const string standaloneOSXPostfix = "_StandaloneOSX";

        /// <summary>
        /// The storage host that model URLs start with; GltfLoader mirrors the path after it in its cache.
        /// </summary>
        public static string hostDomain = "http://localhost:8000/";
    }
}
