using System.Buffers.Text;
using System.Text;
using System.Text.Json;

using Org.BouncyCastle.Math.EC.Rfc8032;

namespace GenieTake.Core;

/// <summary>
/// The signed-token format of HORIZON.md §5.1: base64url(payload) "." base64url(signature),
/// Ed25519 over the exact payload bytes, no padding.
/// </summary>
public static class Entitlement
{
    /// <summary>A replacement is overdue once this much time has passed since the last one was issued.</summary>
    public static readonly TimeSpan OverdueAfter = TimeSpan.FromDays(1);

    /// <summary>How far the host clock may fall behind the latest recorded clock value before access is denied.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(1);

    /// <summary>Tokens longer than this are rejected outright rather than parsed.</summary>
    public const int MaxLength = 2048;

    /// <summary>Verifies a token's signature and device binding, and whether its renewal deadline has passed at <paramref name="now"/>.</summary>
    public static (TokenCheck Check, EntitlementClaims? Claims) Verify(string token, ReadOnlySpan<byte> publicKey, string deviceId, DateTimeOffset now)
    {
        if (token.Length > MaxLength || publicKey.Length != Ed25519.PublicKeySize)
            return (TokenCheck.Malformed, null);

        var parts = token.Split('.');
        // Exactly two segments are required, and an empty one fails in TryDecode. The size test
        // keeps a short signature away from Ed25519.Verify.
        if (parts.Length != 2 || !TryDecode(parts[0], out var payload) || !TryDecode(parts[1], out var signature) || signature.Length != Ed25519.SignatureSize)
            return (TokenCheck.Malformed, null);

        // The signature is checked over the decoded payload bytes before any JSON is read, so
        // Parse only ever sees signed bytes.
        if (!Ed25519.Verify(signature, 0, publicKey.ToArray(), 0, payload, 0, payload.Length))
            return (TokenCheck.BadSignature, null);

        var claims = Parse(payload);
        if (claims is null)
            return (TokenCheck.Malformed, null);

        // The claims are still returned so the denial can show which device the token names.
        if (claims.Device != deviceId)
            return (TokenCheck.WrongDevice, claims);

        // At exactly RenewBy the token counts as expired.
        return (now < claims.RenewBy ? TokenCheck.Valid : TokenCheck.Expired, claims);
    }

    /// <summary>
    /// The verdict for right now. <paramref name="latestSeen"/> is the highest clock value this
    /// installation has recorded; <paramref name="receivedAt"/> is the instant the token was received.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A host clock more than <see cref="ClockTolerance"/> behind <paramref name="latestSeen"/> is
    /// denied first, with <see cref="DeniedReason.ClockProblem"/>.
    /// </para>
    /// <para>
    /// When <paramref name="receivedAt"/> is supplied and is not later than <paramref name="latestSeen"/>,
    /// the amount by which issue lies ahead of receipt is recorded in <see cref="AccessDecision.ClockOffset"/>
    /// and the deadlines are read at now shifted forward by that offset.
    /// </para>
    /// <para>Past <see cref="OverdueAfter"/> since issue, a valid token is granted as overdue.</para>
    /// <para>
    /// No mutable state and no system clock in here: the host keeps the token and the clock mark,
    /// and passes "now".
    /// </para>
    /// </remarks>
    public static AccessDecision Check(string token, ReadOnlySpan<byte> publicKey, DateTimeOffset now, string deviceId,
        DateTimeOffset? latestSeen, DateTimeOffset? receivedAt = null)
    {
        // Example: with latestSeen at 12:00, a now of 10:59 is denied and 11:00 passes. This runs
        // before any token check, so a clock problem outranks every other reason.
        if (latestSeen is not null && now < latestSeen.Value - ClockTolerance)
            return new(AccessStatus.Denied, DeniedReason.ClockProblem);

        if (string.IsNullOrEmpty(token))
            return new(AccessStatus.Denied, DeniedReason.NoAccess);

        var (verified, claims) = Verify(token, publicKey, deviceId, now);

        var offset = TimeSpan.Zero;
        // The offset path runs only for a token that verified. With no latestSeen the lifted
        // comparison is false, so any receivedAt applies.
        if (verified is TokenCheck.Valid or TokenCheck.Expired && receivedAt is DateTimeOffset received && !(received > latestSeen))
        {
            // Example: issued at 10:05, received at 10:00, gives a 5-minute offset. Receipt at or
            // after issue gives zero, so now is never shifted backwards.
            offset = claims!.IssuedAt > received ? claims.IssuedAt - received : TimeSpan.Zero;
            // Expiry is re-read at the shifted instant, so a token Verify found valid can turn
            // expired here.
            verified = now + offset >= claims.RenewBy ? TokenCheck.Expired : TokenCheck.Valid;
        }

        var reviewed = now + offset;
        // Valid here means reviewed is before RenewBy, so TimeLeft is positive. Overdue starts
        // exactly one day after issue.
        return verified switch
        {
            TokenCheck.Valid => new(reviewed - claims!.IssuedAt >= OverdueAfter ? AccessStatus.Overdue : AccessStatus.Valid, DeniedReason.None, claims, claims.RenewBy - reviewed, offset),
            TokenCheck.Expired => new(AccessStatus.Denied, DeniedReason.Expired, claims, TimeSpan.Zero, offset),
            TokenCheck.WrongDevice => new(AccessStatus.Denied, DeniedReason.WrongDevice, claims),
            TokenCheck.BadSignature => new(AccessStatus.Denied, DeniedReason.Tampered),
            _ => new(AccessStatus.Denied, DeniedReason.Malformed),
        };
    }

    /// <summary>
    /// Startup self-check against the RFC 8032 empty-message test vector 1: the valid signature
    /// must verify and a corrupted one must not.
    /// </summary>
    public static bool SelfCheck()
    {
        var publicKey = Convert.FromHexString("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
        var signature = Convert.FromHexString("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
        if (!Ed25519.Verify(signature, 0, publicKey, 0, [], 0, 0)) return false;
        // Flipping one bit must make verification fail.
        signature[0] ^= 1;
        return !Ed25519.Verify(signature, 0, publicKey, 0, [], 0, 0);
    }

    private static bool TryDecode(string segment, out byte[] bytes)
    {
        try
        {
            bytes = Base64Url.DecodeFromChars(segment.AsSpan());
            // An empty segment decodes to no bytes and counts as a failure.
            return bytes.Length > 0;
        }
        catch (FormatException)
        {
            bytes = [];
            return false;
        }
    }

    private static EntitlementClaims? Parse(byte[] payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;

            // "until" must be present but may be null. Any other missing or ill-typed field, or a
            // schema other than 1, rejects the whole token.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("v", out var version) || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var schema) || schema != 1 ||
                Text(root, "acc") is not { } account ||
                Text(root, "dev") is not { } device ||
                Text(root, "kind") is not { } kindText ||
                kindText switch { "trial" => AccessKind.Trial, "subscription" => AccessKind.Subscription, "comp" => AccessKind.Comp, _ => (AccessKind?)null } is not { } kind ||
                !root.TryGetProperty("until", out var untilProperty) ||
                (untilProperty.ValueKind is not JsonValueKind.Null && Seconds(untilProperty) is null) ||
                !root.TryGetProperty("iat", out var issuedProperty) || Seconds(issuedProperty) is not { } issuedAt ||
                !root.TryGetProperty("renew", out var renewProperty) || Seconds(renewProperty) is not { } renewBy)
                return null;

            return new(account, device, kind,
                untilProperty.ValueKind is not JsonValueKind.Null ? Seconds(untilProperty) : null,
                issuedAt, renewBy);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static DateTimeOffset? Seconds(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var seconds) && seconds >= 0 && seconds <= 253402300799
            ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
}
