/*
 * Plain data holders that a scan fills for display. UninstallEntry describes one uninstall
 * registry entry, with a checkbox state that starts ticked. Only IsChecked raises change
 * notification, so bound views pick up ticks but not edits to other fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Win32;

namespace GalleRex
{
    public class UninstallEntry : INotifyPropertyChanged
    {
        public string DisplayName { get; set; }
        public string Version { get; set; }
        public string Publisher { get; set; }
        public string RegistryPath { get; set; }
        public string UninstallString { get; set; }
        public string QuietUninstallString { get; set; }
        public string Kind { get; set; }
        public bool Broken { get; set; }
        public bool WindowsInstaller { get; set; }
        public bool PerUser { get; set; }

        bool _isChecked = true;
        public bool IsChecked { get { return _isChecked; } set { _isChecked = value; OnChanged("IsChecked"); } }

        /// <summary>
        /// Joins the optional version, Kind and a per-user label with " · ". For example, Version
        /// "2.0", Kind "msi" and PerUser true give "2.0 · msi · 이 사용자만". An empty version is left
        /// out.
        /// </summary>
        public string Detail
        {
            get
            {
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(Version)) parts.Add(Version);
                parts.Add(Kind);
                if (PerUser) parts.Add("이 사용자만");
                return string.Join(" · ", parts);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnChanged(string n) { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(n)); }
    }

    /// <summary>
    /// Every list starts empty, so consumers can add to or iterate any of them without null checks.
    /// </summary>
    public class ScanResult
    {
        public List<UninstallEntry> Programs = new List<UninstallEntry>();
        public List<string> RunningProcesses = new List<string>();
        public List<string> RunningServices = new List<string>();
        public List<ProcItem> Processes = new List<ProcItem>();
        public List<ServiceItem> Services = new List<ServiceItem>();
        public List<StartupItem> Startup = new List<StartupItem>();
        public List<string> Folders = new List<string>();
        public List<string> RegistryKeys = new List<string>();
        public List<string> Shortcuts = new List<string>();
        public List<string> Warnings = new List<string>();
    }
}
