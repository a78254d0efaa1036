using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using PhoneLink.Core;

namespace MicDock.Host.Services;

/// <summary>
/// The Windows sound devices MicDock plays into and the microphones apps pick, read through
/// Core Audio. No call throws: a PC without sound, Core Audio or Windows has no devices.
/// </summary>
public static class SoundDevices
{
    private const string MicDockAdapter = "MicDock", CableIn = "CABLE Input", CableOut = "CABLE Output";

    /// <summary>An active endpoint: its name as apps show it and the adapter it belongs to,
    /// which is what ties the two ends of a virtual cable together.</summary>
    private sealed record Endpoint(string Id, string Name, string Adapter);

    private static readonly OutputChoice NoChoice = new(MicRoute.None, null, null, "", null);

    /// <summary>
    /// Turns the output setting into a route. "" takes the MicDock virtual device, else
    /// VB-Cable, else none. A chosen device that is present is used; it is a
    /// <see cref="MicRoute.Fallback"/> when it is no virtual cable, and an absent one counts as "".
    /// </summary>
    public static OutputChoice Choose(string outputDeviceId)
    {
        if (!OperatingSystem.IsWindows()) return NoChoice;
        try
        {
            var render = Endpoints(DataFlow.Render);
            var capture = Endpoints(DataFlow.Capture);

            // A render end is a virtual cable when its adapter also has the matching capture end.
            OutputChoice? Cable(Endpoint r)
            {
                var (route, mic) = r.Adapter.Contains(MicDockAdapter, StringComparison.OrdinalIgnoreCase)
                        ? (MicRoute.MicDock, capture.FirstOrDefault(c => c.Adapter == r.Adapter))
                    : r.Name.StartsWith(CableIn, StringComparison.OrdinalIgnoreCase)
                        ? (MicRoute.VbCable, capture.FirstOrDefault(c => c.Adapter == r.Adapter && c.Name.StartsWith(CableOut, StringComparison.OrdinalIgnoreCase)))
                    : (MicRoute.None, null);
                return mic is null ? null : new OutputChoice(route, r.Id, r.Name, mic.Name, mic.Id);
            }

            if (render.FirstOrDefault(r => r.Id == outputDeviceId) is { } chosen)
                return Cable(chosen) ?? new OutputChoice(MicRoute.Fallback, chosen.Id, chosen.Name, "", null);
            // MicRoute.MicDock sorts before MicRoute.VbCable.
            return render.Select(Cable).OfType<OutputChoice>().MinBy(c => c.Route) ?? NoChoice;
        }
        catch (Exception) { return NoChoice; }   // no audio service, or COM refused: no devices
    }

    /// <summary>True when <paramref name="captureId"/> is the default microphone for calls and for everything else.</summary>
    public static bool IsDefaultCapture(string captureId)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var en = new MMDeviceEnumerator();
            foreach (var role in new[] { Role.Console, Role.Communications })
            {
                if (!en.HasDefaultAudioEndpoint(DataFlow.Capture, role)) return false;
                using var d = en.GetDefaultAudioEndpoint(DataFlow.Capture, role);
                if (d.ID != captureId) return false;
            }
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>The render device with this id, or null when it cannot be had.</summary>
    public static MMDevice? Open(string id)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var en = new MMDeviceEnumerator();
            return en.GetDevice(id);
        }
        catch (Exception ex) { PhoneLinkLog.Error("open device " + id, ex); return null; }
    }

    /// <summary>The active playback devices, by name, for the output list.</summary>
    public static IReadOnlyList<RenderDevice> RenderDevices()
    {
        if (!OperatingSystem.IsWindows()) return [];
        try { return Endpoints(DataFlow.Render).Select(e => new RenderDevice(e.Id, e.Name)).OrderBy(d => d.Name).ToList(); }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// Makes the capture device the default microphone for every role (console, multimedia,
    /// communications). Windows has no public API for this; IPolicyConfig is what its own
    /// Sound control panel uses.
    /// </summary>
    public static void MakeDefaultCapture(string? captureId)
    {
        if (captureId is null || !OperatingSystem.IsWindows()) return;
        try
        {
            var policy = (IPolicyConfig)new PolicyConfigClient();
            try
            {
                foreach (var role in new[] { Role.Console, Role.Multimedia, Role.Communications })
                    Marshal.ThrowExceptionForHR(policy.SetDefaultEndpoint(captureId, role));
            }
            finally { Marshal.ReleaseComObject(policy); }
            PhoneLinkLog.Info("Default microphone set to " + captureId);
        }
        catch (Exception ex) { PhoneLinkLog.Error("make default microphone", ex); }
    }

    /// <summary>Opens the Windows sound settings; the old Sound control panel where Settings is missing.</summary>
    public static void OpenSoundSettings()
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            try { Process.Start(new ProcessStartInfo("control.exe", "mmsys.cpl") { UseShellExecute = true })?.Dispose(); }
            catch (Exception ex2) { PhoneLinkLog.Error("open sound settings", ex2); }
        }
    }

    private static List<Endpoint> Endpoints(DataFlow flow)
    {
        using var en = new MMDeviceEnumerator();
        var list = new List<Endpoint>();
        foreach (var d in en.EnumerateAudioEndPoints(flow, DeviceState.Active))
            using (d)
            {
                // A device that goes away while it is being read is left out.
                try { list.Add(new Endpoint(d.ID, d.FriendlyName, d.DeviceFriendlyName)); }
                catch (COMException) { }
            }
        return list;
    }

    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class PolicyConfigClient { }

    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        // GetMixFormat, GetDeviceFormat, ResetDeviceFormat, SetDeviceFormat, GetProcessingPeriod,
        // SetProcessingPeriod, GetShareMode, SetShareMode, GetPropertyValue, SetPropertyValue:
        // never called, declared only to keep SetDefaultEndpoint at its place in the vtable.
        void Slot1(); void Slot2(); void Slot3(); void Slot4(); void Slot5();
        void Slot6(); void Slot7(); void Slot8(); void Slot9(); void Slot10();
        [PreserveSig]
        int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, Role role);
    }
}
