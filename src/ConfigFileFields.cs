/*
 * Holds the exact key strings for configuration entries such as transport mode, connection string,
 * scheduler frequency, timeouts and proxy settings.
 */
using System;
using System.IO;

namespace ZenteVik
{
    public static class ConfigFileFields
    {
        /// <summary>
        /// Being const, these values are copied into every assembly that uses them, so changing one
        /// needs those assemblies rebuilt.
        /// </summary>
        public const string FileTransportMode = "File Transport Mode";
        public const string NativeDBConnectString = "Native DB Connect String";
        public const string FrequencyOfScheduler = "Frequency of Scheduler";
        public const string TimeOutNormalUser = "Time out Normal User";
        public const string TimeOutVIPUser = "Time out VIP User";
        public const string AuxiliaryServerURL = "Auxiliary Server URL";
        public const string ProxyURL = "Proxy URL";
        public const string ProxyUserName = "Proxy User Name";
        public const string ProxyPassword = "Proxy Password";
    }
}
