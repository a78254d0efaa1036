using MicDock.Host.Audio;
using MicDock.Host.Resources;
using PhoneLink.Core;

namespace MicDock.Host.Services;

/// <summary>
/// What the PC thinks the microphone is doing, in words and one lamp state.
/// Lives in the service so the tray, the menu, the main screen and the hotkey
/// all give the same answer to "is there a call?".
/// </summary>
public sealed record MicStatus(LampState Lamp, string Label, string Title, string Subtitle, VoicePhone? Active)
{
    public static MicStatus From(MicDockService svc)
    {
        var phones = svc.Voice.Phones;
        // A phone that is actually receiving audio wins over one whose mic channel is merely open.
        var active = phones.FirstOrDefault(p => p.Live && p.MicChannelOpen && p.Receiving)
                  ?? phones.FirstOrDefault(p => p.Live && p.MicChannelOpen);
        if (active != null)
        {
            var route = Route(active.Peer);
            var sub = L.Format("Status_RouteDelay", route, active.DelayMs);
            return active.Muted
                ? new MicStatus(LampState.Muted, L.Get("Lamp_Muted"), L.Format("Status_Muted", Short(active.Name)), sub, active)
                : new MicStatus(LampState.OnAir, L.Get("Lamp_OnAir"), L.Format("Status_Live", Short(active.Name)), sub, active);
        }
        // No live phone: any connected phone shows as off air with its name.
        var connected = phones.FirstOrDefault();
        if (connected != null)
            return new MicStatus(LampState.OffAir, L.Get("Lamp_OffAir"), L.Format("Status_Connected", Short(connected.Name)), L.Get("Status_TapStart"), connected);
        // Reconnecting is shown only if a lost phone had been live, not for one that merely
        // connected once.
        if (svc.Voice.Lost.Any(l => l.WasLive))
            return new MicStatus(LampState.Reconnecting, L.Get("Lamp_OffAir"), L.Get("Status_Reconnecting"), L.Get("Status_OpenApp"), null);
        return new MicStatus(LampState.OffAir, L.Get("Lamp_OffAir"), L.Get("Status_Waiting"), L.Get("Status_OpenApp"), null);
    }

    /// <summary>Shortened so it never wraps; the LRM marks its direction.</summary>
    public static string Short(string name) =>
        (name.Length <= 14 ? name : name[..13].TrimEnd(' ', '_', '-', '.') + "…") + "\u200E";

    /// <summary>Menus and status lines name the actual route instead of a generic local readiness string.</summary>
    public static string Route(PeerContext p) =>
        L.Get(p.Transport == LinkTransport.Usb ? "Route_Usb" : "Route_Wifi");
}
