/*
 * Holds the session-device row shown in the device list, and the exception that signals an expired
 * or revoked mining session. The row's status and last-seen strings are computed for display.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RenteVel;

public sealed class MiningSessionDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTimeOffset LastSeenUtc { get; set; }
    public bool IsCurrent { get; set; }
    public int SessionCount { get; set; }
    /// <summary>
    /// Goes through UiText.T, so the label follows the selected language.
    /// </summary>
    public string DeviceStatus => UiText.T(IsCurrent ? "Şu anki cihaz" : "Diğer cihaz");
    /// <summary>
    /// Converted to local time and shown day-first.
    /// </summary>
    public string LastSeen => LastSeenUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
}

public sealed class MiningSessionExpiredException : InvalidOperationException
{
    public MiningSessionExpiredException(string message) : base(message) { }
}
