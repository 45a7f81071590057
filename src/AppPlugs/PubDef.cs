/*
 * Static build settings; BaseRealUrl reads APPPLUGS_BASE_URL once, at type initialization, and
 * falls back to a fixed default when it is unset.
 */
namespace AppPlugs
{
    class PubDef
    {
        public static string VERSION = "1.1.0.11";
        public static string SoftChannel = "common";

        public static string SoftName = "demo.app.pc";

        public static string PATH = "AppPlugs";

        public static readonly string BaseRealUrl = System.Environment.GetEnvironmentVariable("APPPLUGS_BASE_URL") ?? "https://store.example";
        public static readonly string BaseDevUrl = "https://dev-store.example";
    }
}
