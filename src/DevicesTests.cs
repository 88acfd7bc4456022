using System.Text.Json;
using System.Windows.Forms;

namespace RenteVel;

internal static class DevicesTests
{
    /// <summary>
    /// Checks device JSON and localized status labels, then renders MiningDevicesDialog off-screen
    /// in account and demo modes to PNG files while counting callbacks. It then simulates a revoked
    /// session. Results go to devices-tests.txt; Ok throws without a catch, so a failure leaves no
    /// log.
    /// </summary>
    internal static void Run()
    {
        var log = new List<string>();
        var devices = JsonSerializer.Deserialize<List<MiningSessionDevice>>(
            """[{"Id":"server-device-a","Name":"OFIS-BILGISAYARI","Version":"3.2.1","LastSeenUtc":"2026-10-11T12:00:00+00:00","IsCurrent":true,"SessionCount":1},{"Id":"server-device-b","Name":"DIZUSTU-BILGISAYAR","Version":"3.2.1","LastSeenUtc":"2026-10-11T11:00:00+00:00","IsCurrent":false,"SessionCount":1}]""")!;
        Ok(devices.Count == 2 && devices[0].IsCurrent && !devices[1].IsCurrent,
            "Device identity comes from authenticated server classification", log);
        // In "tr" the source text must come back unchanged, and in "en" it must be translated; the
        // language is reset to "tr" afterwards.
        UiText.Language = "tr";
        Ok(devices[0].DeviceStatus == "Şu anki cihaz" && devices[1].DeviceStatus == "Diğer cihaz",
            "Current and remote device labels are distinct", log);
        UiText.Language = "en";
        Ok(devices[0].DeviceStatus == "Current device",
            "Device status follows selected language", log);
        UiText.Language = "tr";

        var calls = 0;
        // The same counting function is passed for both delegate parameters, so any call made
        // while rendering shows up in calls.
        Task<List<MiningSessionDevice>> List(CancellationToken _)
        {
            calls++;
            return Task.FromResult(devices);
        }

        foreach (var demo in new[] { false, true })
        {
            // Demo mode passes only the current device, and the second argument is true only in
            // account mode.
            using var dialog = new MiningDevicesDialog(
                demo ? [devices[0]] : devices,
                !demo,
                List,
                List);
            dialog.ShowInTaskbar = false;
            dialog.StartPosition = FormStartPosition.Manual;
            // Placed far off-screen and kept out of the taskbar; DoEvents lets the shown form
            // finish creation and layout before DrawToBitmap.
            dialog.Location = new Point(-20000, -20000);
            dialog.Show();
            Application.DoEvents();
            dialog.PerformLayout();
            using var bitmap = new Bitmap(dialog.Width, dialog.Height);
            dialog.DrawToBitmap(
                bitmap,
                new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            bitmap.Save(Path.Combine(
                AppContext.BaseDirectory,
                demo ? "screen-devices-demo.png" : "screen-devices-account.png"));
        }
        Ok(calls == 0, "Rendering device list cannot revoke sessions or make network requests", log);

        // A paid entitlement is loaded first, so that clearing it on revocation can be observed.
        using var root = JsonDocument.Parse(
            """{"entitlement":{"tier":"enterprise","emailLimit":1000,"whatsappLimit":100}}""");
        MiningAccount.ReadEntitlement(root.RootElement);
        // The "mining_session_revoked" code must raise MiningSessionExpiredException.
        using var denied = JsonDocument.Parse("""{"code":"mining_session_revoked"}""");
        try { MiningAccount.CheckSessionResponse(denied.RootElement); throw new InvalidDataException("Revocation ignored"); }
        catch (MiningSessionExpiredException) { log.Add("PASS Revocation requests reauthentication instead of silently becoming a demo"); }
        Ok(MiningAccount.RequiresLogin && MiningAccount.Entitlement == null,
            "Revocation clears stale sending entitlements", log);
        // A refused channel surfaces as InvalidOperationException, which
        // MiningSessionExpiredException also derives from.
        try { MiningAccount.RequireChannel(true); throw new InvalidDataException("Revoked entitlement used"); }
        catch (InvalidOperationException) { log.Add("PASS Revoked device cannot send using cached paid rights"); }
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "devices-tests.txt"), log);
    }

    static void Ok(bool ok, string name, List<string> log)
    {
        if (!ok) throw new InvalidDataException(name);
        log.Add("PASS " + name);
    }
}
