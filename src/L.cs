using System.Globalization;

namespace PellaTix
{
    /// One answer, in both languages, so every screen tells a player the same thing.
    ///
    /// These messages are built in the background (in Flows) as well as on screen, so the language is a process-wide
    /// setting the form keeps in step with the button — it does not follow the operating system once started.
    public static class L
    {
        /// <summary>
        /// Volatile because background work in Flows reads it while the form changes it.
        /// </summary>
        static volatile bool _en = true;   // the launcher's own language: English. Turned on its own button.

        public static string T(string english, string indonesian) => _en ? english : indonesian;
        public static bool English => _en;
        public static string Code => _en ? "en" : "id";

        /// Take `code` verbatim. Anything other than "id" is English.
        public static void Set(string code) { _en = code != "id"; }

        /// The language the launcher defaults to the first time, before any choice is remembered. Always
        /// English — deliberately independent of the PC's own language.
        public static string System() { return "en"; }

        /// Culture used to print numbers and times.
        public static CultureInfo Culture => CultureInfo.GetCultureInfo(_en ? "en-US" : "id-ID");
    }
}
