/*
 * Exercises MiningAccount tier and quota rules by feeding synthetic entitlement JSON through
 * ReadEntitlement and checking which channels RequireChannel allows. Direct RequireChannel calls
 * must succeed, and Expect calls must be refused with InvalidOperationException. It also checks
 * that the device id is the first half of the 64-character fingerprint and survives entitlement
 * changes. There is no catch, so a failure propagates and license-tests.txt is not written.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RenteVel;

internal static class LicenseTests
{
    static void Assert(bool value, string name, List<string> log)
    {
        if (!value) throw new InvalidDataException(name);
        log.Add("PASS " + name);
    }

    internal static void Run()
    {
        var log = new List<string>();
        Assert(MiningAccount.Fingerprint.Length == 64 &&
               CompanyClient.DeviceId == MiningAccount.Fingerprint[..32],
            "Stable Windows device digest identifies every workspace", log);
        var before = CompanyClient.DeviceId;
        // A WhatsApp limit of 0: email (false) is allowed and WhatsApp (true) is refused.
        SetEntitlement("premium", 10, 0);
        MiningAccount.RequireChannel(false);
        Expect(true, "Premium cannot open or send WhatsApp", log);

        // 10 used out of a limit of 10, so email is refused.
        SetEntitlement("premium", 10, 0, 10, 0);
        Expect(false, "Premium email quota is enforced before sending", log);
        SetEntitlement("premium_plus", 100, 10);
        MiningAccount.RequireChannel(true);
        MiningAccount.RequireChannel(false);
        SetEntitlement("premium_plus", 100, 10, 100, 10);
        Expect(true, "Premium+ WhatsApp quota exhausted", log);
        Expect(false, "Premium+ email quota exhausted", log);
        // One below each limit (999/1000, 99/100) allows both channels; reaching both limits at
        // the next call refuses both.
        SetEntitlement("enterprise", 1000, 100, 999, 99);
        MiningAccount.RequireChannel(true);
        MiningAccount.RequireChannel(false);
        SetEntitlement("enterprise", 1000, 100, 1000, 100);
        Expect(true, "Enterprise WhatsApp quota exhausted", log);
        Expect(false, "Enterprise email quota exhausted", log);
        // An email limit of 0 with one WhatsApp allowance: WhatsApp works while unused, and once
        // one is used it is refused too.
        SetEntitlement("free", 0, 1, 0, 0);
        MiningAccount.RequireChannel(true);
        Expect(false, "Demo has no email sending", log);
        SetEntitlement("free", 0, 1, 0, 1);
        Expect(true, "Demo total WhatsApp allowance exhausted", log);
        Assert(CompanyClient.DeviceId == before,
            "Changing account entitlement cannot reset device identity", log);

        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "license-tests.txt"), log);
    }

    /// <summary>
    /// Builds {"entitlement":{tier, emailLimit, whatsappLimit, emailUsed, whatsappUsed}} from the
    /// anonymous type's property names and replaces the current entitlement.
    /// </summary>
    internal static void SetEntitlement(
        string tier, int email, int wa, int usedEmail = 0, int usedWa = 0)
    {
        using var root = JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            entitlement = new
            {
                tier,
                emailLimit = email,
                whatsappLimit = wa,
                emailUsed = usedEmail,
                whatsappUsed = usedWa
            }
        }));
        MiningAccount.ReadEntitlement(root.RootElement);
    }

    static void Expect(bool whatsapp, string name, List<string> log)
    {
        // InvalidDataException does not derive from InvalidOperationException, so an allowed call
        // escapes this catch and fails the run.
        try { MiningAccount.RequireChannel(whatsapp); throw new InvalidDataException(name); }
        catch (InvalidOperationException) { log.Add("PASS " + name); }
    }
}
