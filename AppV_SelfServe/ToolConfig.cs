/*
 * Loads the client settings once, in the constructor, from a single machine-wide registry key into
 * public fields that the rest of the program reads, and that Settings lists by reflection. Flags
 * are stored as integers and read as true when non-zero. The two helpers absorb a missing key, a
 * missing value or a value of the wrong type, so construction does not fail on a bad or absent
 * configuration.
 */
using Microsoft.Win32;

namespace AppV_SelfServe
{
    /// <summary>
    /// The client's configuration, read from the service's key HKLM\SOFTWARE\LorroTia\PullApps.
    /// Each value is named after its member without "R_"; a missing value reads as false, 0 or "".
    /// </summary>
    public class ToolConfig
    {
        public bool R_UseAD;
        public string R_OU;
        public bool R_UseAAD;
        public string R_AadDomain;
        public string R_AadAppSecret;
        public string R_URI_AppV;
        public string R_URI_Msix;
        public int R_EventLogLevel;
        public bool R_AutoApply;
        public int R_TimerValue;    // seconds
        public bool R_Do_Unpublish;
        public bool R_Do_RemoveUser;
        public bool R_Do_RemoveMachine;
        public bool R_Do_RemoveMissingFromShare;
        public bool R_ShowUnauthorized;
        public bool R_ShowUnavailable;

        public ToolConfig()
        {
            // OpenSubKey gives null when the key is absent; the null is passed on and both helpers
            // treat it like a missing value, so every field takes its default.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LorroTia\PullApps"))
            {
                R_UseAD = ReadInt(key, "UseAD") != 0;
                R_OU = ReadString(key, "OU");
                R_UseAAD = ReadInt(key, "UseAAD") != 0;
                R_AadDomain = ReadString(key, "AadDomain");
                R_AadAppSecret = ReadString(key, "AadAppSecret");
                R_URI_AppV = ReadString(key, "URI_AppV");
                R_URI_Msix = ReadString(key, "URI_Msix");
                R_EventLogLevel = ReadInt(key, "EventLogLevel");
                R_AutoApply = ReadInt(key, "AutoApply") != 0;
                R_TimerValue = ReadInt(key, "TimerValue");
                R_Do_Unpublish = ReadInt(key, "Do_Unpublish") != 0;
                R_Do_RemoveUser = ReadInt(key, "Do_RemoveUser") != 0;
                R_Do_RemoveMachine = ReadInt(key, "Do_RemoveMachine") != 0;
                R_Do_RemoveMissingFromShare = ReadInt(key, "Do_RemoveMissingFromShare") != 0;
                R_ShowUnauthorized = ReadInt(key, "ShowUnauthorized") != 0;
                R_ShowUnavailable = ReadInt(key, "ShowUnavailable") != 0;
            }
        }

        private static int ReadInt(RegistryKey key, string name)
        {
            try
            {
                // A DWORD converts directly and a numeric string such as "15" is parsed; a
                // non-numeric string or a binary value throws, and the catch turns that into 0.
                return System.Convert.ToInt32(key?.GetValue(name) ?? 0);
            }
            catch
            {
                return 0;
            }
        }

        private static string ReadString(RegistryKey key, string name)
        {
            // Any value type is turned into text, so a DWORD holding 30 reads as "30".
            return key?.GetValue(name)?.ToString() ?? "";
        }
    }
}
