/*
 * Checks RSA-signed scene-access tickets and looks up scene entries in them. Verify checks the
 * signature over the payload with a PEM public key, then parses the JSON and returns the ticket
 * only if it matches the given account, license, plan and machine hash and is within its time
 * window; otherwise it returns null. Resolve takes such a ticket and picks the scene entry that
 * lists a package name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelriRix.SceneAccess;

public sealed class SceneAccessTicket
{
    public string Purpose { get; set; } = "RSVH.SceneAccess.v1";
    public string AccountId { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string MachineHash { get; set; } = string.Empty;
    public string Plan { get; set; } = string.Empty;
    public DateTime IssuedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public bool Active { get; set; }
    public bool RestrictedToGrantedScenes { get; set; }
    public List<SceneAccessEntry> Scenes { get; set; } = [];
}

public sealed class SceneAccessEntry
{
    public string SceneId { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string[] PackageNames { get; set; } = [];
    public bool Premium { get; set; }
    public bool Allowed { get; set; }
}

public static class SceneAccessTicketVerifier
{
    public static SceneAccessTicket? Verify(
        SignedSceneAccessTicket signed,
        string publicKey,
        string accountId,
        string licenseId,
        string machineHash,
        string plan,
        DateTime now)
    {
        try
        {
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportFromPem(publicKey);
            var payload = System.Text.Encoding.UTF8.GetBytes(signed.Payload);
            var signature = Convert.FromBase64String(signed.Signature);
            // The signature is over the exact UTF-8 bytes of the Payload string, so the JSON is
            // parsed only after this check passes.
            if (!rsa.VerifyData(payload, signature, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1))
                return null;

            var ticket = System.Text.Json.JsonSerializer.Deserialize<SceneAccessTicket>(signed.Payload);
            // Machine hash is compared ignoring case and the other fields exactly; issue time may
            // be up to five minutes ahead (now 12:00 accepts 12:04), and a ticket expiring exactly
            // at now is rejected.
            return ticket is not null &&
                   ticket.Purpose == "RSVH.SceneAccess.v1" &&
                   ticket.AccountId == accountId &&
                   ticket.LicenseId == licenseId &&
                   ticket.Plan == plan &&
                   string.Equals(ticket.MachineHash, machineHash, StringComparison.OrdinalIgnoreCase) &&
                   ticket.IssuedAtUtc <= now.AddMinutes(5) &&
                   ticket.ExpiresAtUtc > now
                ? ticket
                : null;
        }
        catch (Exception ex) when (
            ex is System.Security.Cryptography.CryptographicException ||
            ex is ArgumentException ||
            ex is FormatException ||
            ex is System.Text.Json.JsonException)
        {
            // A bad key, Base64 signature or JSON gives null instead of an exception.
            return null;
        }
    }

    public static SceneAccessEntry? Resolve(SceneAccessTicket ticket, string packageName)
    {
        var matches = ticket.Scenes
            .Where(scene => scene.PackageNames.Contains(packageName, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        // No match, or matches under two different SceneIds, gives null; several entries sharing
        // one SceneId (ignoring case) give the first.
        if (matches.Select(scene => scene.SceneId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
            return null;
        return matches.FirstOrDefault();
    }
}
