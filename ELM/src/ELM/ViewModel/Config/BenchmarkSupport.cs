using System;
using System.Collections.Generic;
using System.Text.Json;
using ELM.Model.Benchmark;
using ELM.View;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELM.ViewModel.Config
{
    /// <summary>What the host PC is, recorded once per test run.</summary>
    public class MachineInfo
    {
        public string Hostname { get; set; }
        public string CpuName { get; set; }
        public int LogicalCores { get; set; }
    }

    /// <summary>The one-file summary of a completed sweep.</summary>
    public class CapabilityProfile
    {
        public MachineInfo Machine { get; set; }

        public string AppVersion { get; set; }

        /// <summary>
        /// Stored in UTC so profiles saved on different machines compare without time zone offsets.
        /// </summary>
        public DateTime SavedUtc { get; set; }

        /// <summary>How the sweep was measured.</summary>
        public int Method { get; set; }

        public List<ShowScaleBenchmark.ShowScaleResult> Scale { get; set; }
    }

    /// <summary>One network adapter the PC has, as the Network card shows it.</summary>
    public partial class BenchmarkNic : ObservableObject
    {
        public BenchmarkNic(string name, string ip, string broadcastIp, long linkSpeedBps, bool loopback, int projectUniverses, bool selected)
        {
            // A null or empty name falls back to the IP, so DisplayLabel always has some text to
            // show.
            Name = string.IsNullOrEmpty(name) ? ip : name;
            Ip = ip;
            BroadcastIp = broadcastIp;
            LinkSpeedBps = linkSpeedBps;
            Loopback = loopback;
            ProjectUniverses = projectUniverses;
            // This writes the field rather than the property, so the starting selection never
            // raises OnIsSelectedChanged and UserChanged stays false until the user toggles it.
            _isSelected = selected;
        }

        /// <summary>The adapter's name; the IP address when no name is given.</summary>
        public string Name { get; }

        public string Ip { get; }

        public string BroadcastIp { get; }

        /// <summary>
        /// Zero or less is shown as unknown speed in DisplayLabel rather than being formatted.
        /// </summary>
        public long LinkSpeedBps { get; }

        public bool Loopback { get; }

        /// <summary>The universes this adapter carries.</summary>
        public int ProjectUniverses { get; }

        /// <summary>True once the selection has been changed.</summary>
        public bool UserChanged { get; private set; }

        /// <summary>The adapter shown on its own line: name, address and link speed.
        /// Loopback has no link.</summary>
        public string DisplayLabel => Loopback
            ? Localizer.T("✅ NDA: Udostępnić void Localizer.T(, ELM);EN: Expose void Localizer.T(, ELM)", "✅ NDA: ELM.View.Localizer.T(, ELM)EN: ELM.View.Localizer.T(, ELM)", Name)
            : Localizer.T("❌ NDA: Ustaw void Localizer.T(, ELM);EN: Set void Localizer.T(, ELM)", "❌ NDA: ELM.View.Localizer.T(, ELM)EN: ELM.View.Localizer.T(, ELM)", Name, Ip, LinkSpeedBps > 0 ? CapabilitySimulatorViewModel.linkSpeedText(LinkSpeedBps) : Localizer.T("❌ NDA: nieznana void Localizer.T(, ELM);EN: unknown void Localizer.T(, ELM)", "❌ NDA: ELM.View.Localizer.T(, ELM)EN: ELM.View.Localizer.T(, ELM)"));

        [ObservableProperty]
        private bool _isSelected;

        /// <summary>
        /// Any later set, including setting it back to its first value, marks the adapter as
        /// changed; nothing here clears the flag.
        /// </summary>
        partial void OnIsSelectedChanged(bool value) => UserChanged = true;
    }
}
