/*
 * Holds process-wide static settings with defaults (concurrency sizes, retry count and time,
 * flags) plus a loaded settings object, from which the agent section and the credential are
 * derived. Derived classes can set the protected members and share one lock through
 * GetSettingsLocker.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.Config;
using JalveBex.Core.Data;

namespace JalveBex.Core.Services
{
    public class GlobalSettings
    {
        private readonly static object _settingslocker = new object();
        public static byte ConcurrencySize { get; set; } = 5;
        public static bool IgnoreCertificate { get; protected set; } = false;
        public static byte JobConcurrencySize { get; set; } = 1;

        /// <summary>
        /// Builds a new section on every read, carrying only the agent name from Settings.
        /// </summary>
        public static LocalAgentConfigSection Agent =>
            new LocalAgentConfigSection()
            {
                Name = Settings.AgentName,
            };

        public static byte Retries { get; set; } = 5;
        protected static bool NeedActualizeData { get; set; } = true;
        protected static int RetryTime { get; set; } = 20000;
        public static string UserAgent { get; set; }
        public static bool SaveFileToFileSystem { get; set; } = false;
        public static bool LicensedUsers { get; set; } = false;

        /// <summary>
        /// Unlike the other members, this one is per instance.
        /// </summary>
        public ChaosHandlerTest ChaosHandlerTest { get; set; }

        protected static SelridorSettings Settings { get; set; }

        /// <summary>
        /// Returns null while Settings is unset.
        /// </summary>
        public static SelridorCredential? GetCredential() => Settings?.GetCredential();

        protected static object GetSettingsLocker()
        {
            return _settingslocker;
        }
    }
}
