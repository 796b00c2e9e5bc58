using System.Buffers.Text;
using System.Text;
using GenieTake.Core;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;

namespace GenieTake.Tests.Core;

/// <summary>
/// The offline entitlement check. Every key here is made for the test run alone and signs only
/// test tokens; the product's own key is never made, read or embedded.
/// </summary>
public class EntitlementTests
{
    static readonly DateTimeOffset Issued = new(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);
    static readonly DateTimeOffset RenewBy = Issued.AddDays(3);
    const string Device = "device-1";

    readonly byte[] _secret = new byte[Ed25519.SecretKeySize];
    readonly byte[] _public = new byte[Ed25519.PublicKeySize];

    public EntitlementTests()
    {
        Ed25519.GeneratePrivateKey(new SecureRandom(), _secret);
        Ed25519.GeneratePublicKey(_secret, 0, _public, 0);
    }

    static string Payload(string device = Device, int version = 1, string kind = "subscription") =>
        $$"""{"v":{{version}},"acc":"acct-9","dev":"{{device}}","kind":"{{kind}}","until":null,"iat":{{Issued.ToUnixTimeSeconds()}},"renew":{{RenewBy.ToUnixTimeSeconds()}}}""";

    string Sign(string payload)
    {
        var bytes = Encoding.UTF8.GetBytes(payload);
        var signature = new byte[Ed25519.SignatureSize];
        Ed25519.Sign(_secret, 0, bytes, 0, bytes.Length, signature, 0);
        return Base64Url.EncodeToString(bytes) + "." + Base64Url.EncodeToString(signature);
    }

    AccessDecision Check(string token, DateTimeOffset now, DateTimeOffset? latestSeen = null, DateTimeOffset? receivedAt = null, byte[]? key = null) =>
        Entitlement.Check(token, key ?? _public, now, Device, latestSeen, receivedAt);

    [Fact]
    public void ValidlySignedTokenIsGrantedWithItsClaims()
    {
        var decision = Check(Sign(Payload()), Issued.AddHours(2));

        Assert.Equal(AccessStatus.Valid, decision.Status);
        Assert.True(decision.Granted);
        Assert.Equal(AccessKind.Subscription, decision.Claims!.Kind);
        Assert.Equal("acct-9", decision.Claims.Account);
        Assert.Null(decision.Claims.Until);
        Assert.Equal(RenewBy - Issued.AddHours(2), decision.TimeLeft);
    }

    [Fact]
    public void TokenSignedWithAnotherKeyIsRefused()
    {
        var otherSecret = new byte[Ed25519.SecretKeySize];
        var otherPublic = new byte[Ed25519.PublicKeySize];
        Ed25519.GeneratePrivateKey(new SecureRandom(), otherSecret);
        Ed25519.GeneratePublicKey(otherSecret, 0, otherPublic, 0);

        var decision = Check(Sign(Payload()), Issued.AddHours(2), key: otherPublic);

        Assert.Equal(AccessStatus.Denied, decision.Status);
        Assert.Equal(DeniedReason.Tampered, decision.Reason);
        Assert.Null(decision.Claims);
    }

    [Fact]
    public void PayloadChangedAfterSigningIsRefused()
    {
        var signature = Sign(Payload()).Split('.')[1];
        var forged = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Payload(kind: "comp"))) + "." + signature;

        Assert.Equal(DeniedReason.Tampered, Check(forged, Issued.AddHours(2)).Reason);
    }

    [Fact]
    public void TokenAtItsRenewalDeadlineIsExpired()
    {
        var decision = Check(Sign(Payload()), RenewBy);

        Assert.Equal(AccessStatus.Denied, decision.Status);
        Assert.Equal(DeniedReason.Expired, decision.Reason);
    }

    [Fact]
    public void ClockFarBehindTheLatestSeenIsRefusedBeforeTheToken()
    {
        var now = Issued.AddHours(2);
        var token = Sign(Payload());

        // One hour back is tolerated; a moment more is not, whatever the token says.
        Assert.True(Check(token, now, latestSeen: now + Entitlement.ClockTolerance).Granted);
        var decision = Check(token, now, latestSeen: now + Entitlement.ClockTolerance + TimeSpan.FromSeconds(1));
        Assert.Equal(DeniedReason.ClockProblem, decision.Reason);
        Assert.False(decision.Granted);
    }

    [Fact]
    public void TokenADayOldIsGrantedAsOverdue()
    {
        var decision = Check(Sign(Payload()), Issued + Entitlement.OverdueAfter);

        Assert.Equal(AccessStatus.Overdue, decision.Status);
        Assert.True(decision.Granted);
    }

    [Fact]
    public void TokenForAnotherDeviceIsRefusedNamingThatDevice()
    {
        var decision = Check(Sign(Payload(device: "someone-else")), Issued.AddHours(2));

        Assert.Equal(DeniedReason.WrongDevice, decision.Reason);
        Assert.Equal("someone-else", decision.Claims!.Device);
    }

    [Fact]
    public void SignedButUnknownSchemaAndBrokenShapesAreMalformed()
    {
        Assert.Equal(DeniedReason.Malformed, Check(Sign(Payload(version: 2)), Issued.AddHours(2)).Reason);
        Assert.Equal(DeniedReason.Malformed, Check(Sign("""{"v":1}"""), Issued.AddHours(2)).Reason);
        Assert.Equal(DeniedReason.Malformed, Check(Sign(Payload()) + ".x", Issued.AddHours(2)).Reason);
        Assert.Equal(DeniedReason.Malformed, Check(new string('a', Entitlement.MaxLength + 1), Issued).Reason);
    }

    [Fact]
    public void NoTokenIsNoAccess() =>
        Assert.Equal(DeniedReason.NoAccess, Check("", Issued).Reason);

    [Fact]
    public void IssueAheadOfReceiptShiftsTheDeadlines()
    {
        // Received an hour before it was issued (the host clock runs an hour slow): 30 minutes
        // before the deadline by the host clock is already past it by the issuer's.
        var now = RenewBy - TimeSpan.FromMinutes(30);
        var decision = Check(Sign(Payload()), now, receivedAt: Issued - TimeSpan.FromHours(1));

        Assert.Equal(TimeSpan.FromHours(1), decision.ClockOffset);
        Assert.Equal(DeniedReason.Expired, decision.Reason);
    }

    [Fact]
    public void SelfCheckPassesOnTheStandardVector() => Assert.True(Entitlement.SelfCheck());
}
