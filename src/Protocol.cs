using System;
using System.Reflection;
using Microsoft.Win32;

namespace PellaTix
{
    /// <summary>
    /// The vellevel: URL scheme, opening this launcher with the link.
    ///
    /// Registered per user rather than per machine: no elevation, and it
    /// points at the copy the player is actually running.
    /// </summary>
    public static class Protocol
    {
        public static void Register()
        {
            try
            {
                string exe = Assembly.GetExecutingAssembly().Location;
                // The write is skipped when the command already matches this executable exactly,
                // so a moved copy registers itself again.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\vellevel\shell\open\command"))
                    if (key != null && (key.GetValue("") as string) == "\"" + exe + "\" \"%1\"")
                        return;   // already pointing where we are

                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\vellevel"))
                {
                    key.SetValue("", "URL:XD Lands");
                    // The empty "URL Protocol" value is what makes Windows treat the key as a URL
                    // scheme.
                    key.SetValue("URL Protocol", "");
                    using (var cmd = key.CreateSubKey(@"shell\open\command"))
                        cmd.SetValue("", "\"" + exe + "\" \"%1\"");
                }
            }
            catch (Exception) { }
        }
    }
}
