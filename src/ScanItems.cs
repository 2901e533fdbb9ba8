/*
 * Plain data records passed to the cleaner's steps: processes and services with their paths and
 * flags, and startup registry values with their hive, view and command.
 */
using Microsoft.Win32;

namespace GalleRex
{
    public class ProcItem
    {
        public int Pid;
        public string Name;
        public string Path;
        public bool InFolder;
    }

    public class ServiceItem
    {
        public string Name;
        public string ExePath;
        public bool Running;
        public bool InFolder;
    }

    public class StartupItem
    {
        public RegistryHive Hive;
        public RegistryView View;
        public string KeyPath;
        public string ValueName;
        public string Command;
        /// <summary>
        /// Any hive other than LocalMachine is shown as "HKCU".
        /// </summary>
        public string HiveName { get { return Hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU"; } }
        public override string ToString()
        {
            // The 32-bit label is added only for LocalMachine entries read through the 32-bit
            // view.
            return ValueName + "  (" + HiveName
                + (View == RegistryView.Registry32 && Hive == RegistryHive.LocalMachine ? " 32비트" : "") + ")\n" + Command;
        }
    }
}
