/*
 * Lists DirectShow video input devices and turns the result into a state for the capture picker.
 * DshowDeviceEnumerator wraps each filter as a Device holding a display name and a moniker string,
 * and its lookups enumerate afresh on every call. CaptureDevicePickerState.Build checks capture
 * support first and then the device count, mapping the outcome to one of three availabilities with
 * a localized message. It takes the enumeration as a delegate so that it can be replaced.
 */
using System.Collections.Generic;
using ELM.Model.Media.DirectShow;
using ELM.View;

namespace ELM.Model.Media.Vlc;

/// <summary>
/// Installed DirectShow video-capture devices, for the capture picker. Enumeration
/// failures yield an empty list.
/// </summary>
public static class DshowDeviceEnumerator
{
    /// <summary>
    /// Pairs the name shown to the user with the moniker string that identifies the device; lookups
    /// by either value take the first match.
    /// </summary>
    public sealed class Device
    {
        public Device(string friendlyName, string moniker)
        {
            this.FriendlyName = friendlyName;
            this.Moniker = moniker;
        }

        public string FriendlyName { get; }
        public string Moniker { get; }
    }

    public static IReadOnlyList<Device> Enumerate()
    {
        var devices = new List<Device>();
        try
        {
            // Any exception from the device API, even partway through, goes to the catch, and
            // devices added before it stay in the list.
            foreach (FilterInfo filter in new FilterInfoCollection(FilterCategory.VideoInputDevice))
            {
                devices.Add(new Device(filter.Name, filter.MonikerString));
            }
        }
        catch
        {
            // No device API on this machine -> empty list -> "no devices" state.
        }
        return devices;
    }

    public static IReadOnlyList<string> EnumerateFriendlyNames()
    {
        var names = new List<string>();
        foreach (Device device in Enumerate())
        {
            names.Add(device.FriendlyName);
        }
        return names;
    }

    /// <summary>
    /// Enumerates afresh on each call and compares monikers ordinally, returning the first match;
    /// null or empty input returns null without enumerating.
    /// </summary>
    public static string? FriendlyNameForMoniker(string moniker)
    {
        if (string.IsNullOrEmpty(moniker))
        {
            return null;
        }
        foreach (Device device in Enumerate())
        {
            if (string.Equals(device.Moniker, moniker, System.StringComparison.Ordinal))
            {
                return device.FriendlyName;
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the same fresh enumeration with an ordinal, case-sensitive name match; a null or empty
    /// name returns false without enumerating.
    /// </summary>
    public static bool HasDeviceWithFriendlyName(string? friendlyName)
    {
        if (string.IsNullOrEmpty(friendlyName))
        {
            return false;
        }
        foreach (Device device in Enumerate())
        {
            if (string.Equals(device.FriendlyName, friendlyName, System.StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>The capture picker card's state, pure so it is testable.</summary>
public sealed class CaptureDevicePickerState
{
    public enum Availability
    {
        ready,                  // devices present
        noDevices,              // capture supported, no devices installed
        captureUnsupported,     // capture not supported
    }

    private CaptureDevicePickerState(Availability state, IReadOnlyList<DshowDeviceEnumerator.Device> devices, string? message)
    {
        this.State = state;
        this.Devices = devices;
        this.Message = message;
    }

    public Availability State { get; }
    public IReadOnlyList<DshowDeviceEnumerator.Device> Devices { get; }
    public string? Message { get; }
    public bool IsSelectionEnabled => this.State == Availability.ready;

    public static CaptureDevicePickerState Build()
    {
        // Uses the real enumerator and assumes that capture is supported.
        return Build(DshowDeviceEnumerator.Enumerate, true);
    }

    /// <summary>
    /// Order matters: unsupported capture wins regardless of devices. A null delegate, a null
    /// result or a throwing delegate all become an empty list and so the noDevices state. Only a
    /// non-empty list gives ready, with a null Message.
    /// </summary>
    public static CaptureDevicePickerState Build(System.Func<IReadOnlyList<DshowDeviceEnumerator.Device>> enumerate, bool isCaptureSupported)
    {
        if (!isCaptureSupported)
        {
            return new CaptureDevicePickerState(Availability.captureUnsupported, System.Array.Empty<DshowDeviceEnumerator.Device>(), Localizer.T("CAPTURE-UNSUPPORTED-TITLE", "This machine can't capture video"));
        }

        IReadOnlyList<DshowDeviceEnumerator.Device> devices;
        try
        {
            devices = enumerate?.Invoke() ?? System.Array.Empty<DshowDeviceEnumerator.Device>();
        }
        catch
        {
            devices = System.Array.Empty<DshowDeviceEnumerator.Device>();
        }

        if (devices.Count == 0)
        {
            return new CaptureDevicePickerState(Availability.noDevices, System.Array.Empty<DshowDeviceEnumerator.Device>(), Localizer.T("CAPTURE-NO-DEVICES", "No capture devices found"));
        }

        return new CaptureDevicePickerState(Availability.ready, devices, null);
    }
}
