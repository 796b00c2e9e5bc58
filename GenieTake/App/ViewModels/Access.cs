using System.IO;
using GenieTake.Core;

namespace GenieTake.App.ViewModels;

/// <summary>
/// This PC's Entitlement: the one piece of paid access GenieTake keeps between runs. The
/// server hands it over on renewal, and every later run checks it against this PC alone.
/// A kept Entitlement that still decides access is not waited on: the renewal runs in the
/// background.
/// </summary>
/// <param name="publicKey">The service's public half, compiled into the app (§13.5).</param>
/// <param name="deviceId">
/// This PC's device ID, which the Entitlement must be bound to. Every file GenieTake keeps is
/// bound to the PC that wrote it, so a copy to another PC is refused rather than picked up.
/// </param>
/// <param name="accountPageUrl">
/// The web page that can always be opened: trial and subscription, sign-in, and removing a
/// PC (§21.8 "Where the ends meet").
/// </param>
public sealed class Access : Observable
{
	/// <summary><c>%APPDATA%\GenieTake</c> via <see cref="DataFolder"/>.</summary>
	public const string FileName = "access.json";

	private readonly IAccessSource _source;
	private readonly byte[] _publicKey;
	private readonly string _deviceId;
	private readonly string _path;
	private readonly TimeProvider _time;
	private readonly string _accountPage;
	private readonly Action<string> _log;

	private AccessRecord _record;
	private RenewOutcome? _lastOutcome;
	private string? _manageUrl;

	/// <summary>The renewal currently running, if there is one (tests await it).</summary>
	public Task Renewal { get; private set; } = Task.CompletedTask;

	public Access(IAccessSource source, byte[] publicKey, string deviceId, string dataFolder,
		TimeProvider time, string accountPageUrl, Action<string>? log = null)
	{
		_source = source;
		_publicKey = publicKey;
		_deviceId = deviceId;
		_time = time;
		_accountPage = accountPageUrl;
		_log = log ?? (_ => { });
		_path = Path.Combine(dataFolder, FileName);

		// A file that cannot be read is logged and treated like no file: the PC starts with an
		// empty record, so access then rests on the renewal.
		var loaded = JsonFile.Load(_path, AccessJson.Default.AccessRecord);
		if (!loaded.Ok)
			_log("Access: " + loaded.Error + " Starting as if no Entitlement was kept.");
		// A file that loads but holds nothing also becomes an empty record, so _record is never
		// null.
		_record = loaded.Ok ? loaded.Value ?? new AccessRecord() : new AccessRecord();
	}

	/// <summary>This PC's access as the last check saw it.</summary>
	public AccessDecision Current { get; private set; }

	/// <summary>
	/// <see langword="true"/> once this session may run the service (DESIGN.md §21.8): either the
	/// decision was granted here, or a renewal brought an Entitlement this PC keeps. Once true it
	/// stays true for the session.
	/// </summary>
	public bool Granted { get; private set; }

	/// <summary>
	/// Whether the speech engine may be started: when no gate is wired in (tests that have no
	/// <see cref="Access"/>) or the decision granted.
	/// </summary>
	public static bool EngineMayStart(bool gated, bool granted) => !gated || granted;

	/// <summary>
	/// The start-up check: the kept Entitlement against this clock and this PC. When a kept Entitlement
	/// still decides access, the server is called in the background instead of being waited for
	/// (DESIGN.md §12 and §21.8). Returns whether the session may run the service.
	/// </summary>
	public async Task<bool> CheckAtStartAsync()
	{
		// Once granted, later calls return at once without checking again, which is what keeps
		// Granted true for the session.
		if (Granted) return true;
		Decide();
		// The renewal that is not awaited is still kept in Renewal. When nothing kept grants
		// access, the server's answer is awaited so it can grant this session.
		if (Current.Granted) RenewAsync();
		else await RenewAsync();
		// Read after the renewal, so an Entitlement that renewal just saved can grant this
		// session.
		Granted = Current.Granted;
		Updated();
		return Granted;
	}

	/// <summary>
	/// Renews the Entitlement, unless a renewal is already running (then that one's
	/// <see cref="Renewal"/> is returned). The sign-in supervisor calls this every hour.
	/// </summary>
	public Task RenewAsync() => Renewal.IsCompleted ? Renewal = RenewCoreAsync() : Renewal;

	/// <summary>
	/// Asks the server for a fresh Entitlement and keeps it if it checks out here. A refusal that
	/// ends access forgets the kept Entitlement; an unreachable server leaves it as it is.
	/// </summary>
	private async Task RenewCoreAsync()
	{
		RenewResult result;
		try
		{
			// The call is never cancelled from here. An hourly call made while this one runs gets
			// this one back through RenewAsync.
			result = await _source.RenewAsync(CancellationToken.None);
		}
		catch (Exception ex) when (ServerCall.Failed(ex))
		{
			// Failures that count as the server being out of reach become Offline, which leaves
			// the kept Entitlement in place.
			result = RenewResult.Offline(ex.Message);
		}
		catch (Exception ex)
		{
			// Any other error is logged in full and turned into a refusal, so it does not escape
			// from the server call.
			_log($"Access: renewal failed with an error: {ex}");
			result = RenewResult.Refused(ex.Message);
		}
		// Kept for the gate properties. Every renewal replaces both, so an Offline result clears
		// an earlier sign-in or device-limit gate.
		_lastOutcome = result.Outcome;
		_manageUrl = result.ManageUrl;
		var now = _time.GetUtcNow();
		switch (result.Outcome)
		{
			case RenewOutcome.Renewed:
				// Only the issue time is read from these claims. They are null when the
				// Entitlement does not verify for this key, PC and clock.
				var claims = Entitlement.Verify(result.Entitlement, _publicKey, _deviceId, now).Item2;
				// The server's issue time counts as seen when it is later than this PC's clock.
				var latest = claims != null && claims.IssuedAt > now ? claims.IssuedAt : now;
				// The new record keeps the later of server time and local time as the latest seen,
				// and now as when it was received.
				var renewed = new AccessRecord(result.Entitlement, latest, now);
				var decision = Entitlement.Check(renewed.Entitlement, _publicKey, now, _deviceId, latest, now);
				if (decision.Granted)
				{
					Save(renewed);
				}
				else
				{
					_log($"Access: the server sent an Entitlement that does not check out here ({decision.Reason}); keeping the one this PC had.");
					// Claims that verified still move the remembered clock forward, though the
					// Entitlement itself is not kept.
					if (claims != null)
						Save(_record with { LatestSeen = latest });
				}
				break;
			case RenewOutcome.SignedOut:
			case RenewOutcome.NoAccess:
			case RenewOutcome.DeviceRemoved:
				// Written only when there is something to forget, so repeated refusals do not
				// rewrite the file.
				if (_record.Entitlement != null)
					Save(_record with { Entitlement = null });
				break;
			default:
				// Every other outcome, DeviceLimit included, keeps the Entitlement as it was.
				_log($"Access: renewal {result.Outcome}, the kept Entitlement carries on: {result.Error}");
				break;
		}
		// Decided again from the updated record, so Current and the gate text match the new
		// answer.
		Decide();
		Updated();
	}

	/// <summary>
	/// Quit and Clear data forget the Entitlement the moment any of this has run, so that even
	/// if the process is killed before the file is removed, the next start finds nothing kept
	/// and checks afresh.
	/// </summary>
	public void Forget()
	{
		// Saved before anything else, so the file no longer holds the Entitlement even if the
		// process ends straight after.
		Save(_record with { Entitlement = null });
		Decide();
		Updated();
	}

	/// <summary>
	/// Checks the kept Entitlement now, and extends what this PC remembers of the clock if the
	/// clock reading is the latest there has ever been (it may only move forwards: the bound
	/// rules in DESIGN.md §21.7 rely on that).
	/// </summary>
	private void Decide()
	{
		var now = _time.GetUtcNow();
		Current = Entitlement.Check(_record.Entitlement, _publicKey, now, _deviceId, _record.LatestSeen, _record.ReceivedAt);
		// The remembered clock only moves forwards. With 10:00 remembered, a reading of 09:50
		// leaves 10:00 in place, and a reading of 10:05 is saved.
		if (_record.LatestSeen is not { } latest || now > latest)
			Save(_record with { LatestSeen = now });
	}

	private void Save(AccessRecord record)
	{
		// Memory is updated even when writing fails. The failure is only logged, so this run
		// carries on with the new record.
		_record = record;
		var saved = JsonFile.Save(_path, record, AccessJson.Default.AccessRecord);
		if (!saved.Ok)
			_log("Access: " + saved.Error);
	}

	/// <summary>
	/// Every derived property reads Current, Granted or the last outcome, so all of them are raised
	/// together.
	/// </summary>
	private void Updated() => Notify(
		nameof(Current), nameof(Granted), nameof(KindText),
		nameof(OfflineNotice), nameof(Notice),
		nameof(GateAction), nameof(GateLink), nameof(GateTitle), nameof(GateMessage));

	/// <summary>
	/// The account line exactly as DESIGN.md §21.8 words it ("Trial: 9 days left", "Subscription"),
	/// or <see langword="null"/> when the current check does not grant access.
	/// </summary>
	public string? KindText
	{
		get
		{
			if (!Current.Granted || Current.Claims is not { } claims) return null;
			if (claims.Kind == AccessKind.Trial && claims.Until is { } until)
			{
				// Days left are counted on the clock the check used, with its offset added. 9.5
				// days rounds to 10 days left. 0.4 days, or a date already past, rounds below 1
				// and reads "ends today".
				var left = until - (_time.GetUtcNow() + Current.ClockOffset);
				var days = (int)Math.Round(left.TotalDays, MidpointRounding.AwayFromZero);
				return days < 1 ? "Trial: ends today" : "Trial: " + Plural(days, "day") + " left";
			}
			return claims.Kind switch
			{
				AccessKind.Trial => "Trial",
				AccessKind.Subscription => "Subscription",
				_ when claims.Until is { } gift => $"Complimentary access until {gift.UtcDateTime:d MMMM yyyy}",
				_ => "Complimentary access",
			};
		}
	}

	/// <summary>
	/// The line shown while access runs on the kept Entitlement because the server could not be
	/// reached to renew it (DESIGN.md §21.8 "A line in the window only when it helps"), or
	/// <see langword="null"/> otherwise.
	/// </summary>
	public string? OfflineNotice =>
		Current.Status != AccessStatus.OfflineCheckDue ? null :
		"GenieTake could not reach its server to renew access. It keeps working for "
			+ Span(Current.TimeLeft) + " more; connect to the internet before then.";

	/// <summary>
	/// What the account line says when this session was granted access but the latest check no
	/// longer grants it; <see langword="null"/> otherwise.
	/// </summary>
	public string? Notice => !Granted || Current.Granted
		? null
		: GateTitle + ". GenieTake keeps running until you quit; the next time it starts, it asks "
			+ "you to sort this out.";

	/// <summary>
	/// 1 gives "1 day"; 0 and 2 give "0 days" and "2 days".
	/// </summary>
	private static string Plural(int n, string unit) => $"{n} {unit}{(n == 1 ? "" : "s")}";

	/// <summary>
	/// Whole units are truncated: 1.9 days reads "1 day", 23.5 hours reads "23 hours", and 40
	/// minutes reads "less than an hour".
	/// </summary>
	private static string Span(TimeSpan left) =>
		left.TotalDays >= 1 ? Plural((int)left.TotalDays, "day") :
		left.TotalHours >= 1 ? Plural((int)left.TotalHours, "hour") :
		"less than an hour";

	/// <summary>
	/// Whether the check refused because the clock went back, and the server did not say that this
	/// PC is signed out or removed.
	/// </summary>
	private bool ClockGoneBack => Current.Reason == DeniedReason.ClockWentBackALot &&
		_lastOutcome is not (RenewOutcome.SignedOut or RenewOutcome.DeviceRemoved);

	/// <summary>
	/// What the account has to do (DESIGN.md §21.8 "The account gate"), going by the last renewal's
	/// outcome, or <see cref="GateAction.None"/> when the clock has gone back or nothing was learned.
	/// </summary>
	public GateAction GateAction => this switch
	{
		{ ClockGoneBack: true } => GateAction.None,
		{ _lastOutcome: RenewOutcome.SignedOut or RenewOutcome.DeviceRemoved } => GateAction.SignIn,
		{ _lastOutcome: RenewOutcome.DeviceLimit } => GateAction.ManageDevices,
		{ _lastOutcome: RenewOutcome.NoAccess } => GateAction.Subscribe,
		{ _lastOutcome: RenewOutcome.Renewed } => GateAction.Subscribe,
		_ => GateAction.None,
	};

	/// <summary>
	/// Where the gate window's Open-it-now button opens: for manage-devices, the page the server
	/// named when it is an absolute http(s) URL, else the account page; for subscribe, the account
	/// page; otherwise nothing. The server's response is data, never a reason to launch a non-web
	/// target.
	/// </summary>
	public string? GateLink =>
		GateAction switch
		{
			GateAction.ManageDevices when Uri.TryCreate(_manageUrl, UriKind.Absolute, out var page) &&
				(page.Scheme == Uri.UriSchemeHttps || page.Scheme == Uri.UriSchemeHttp) => _manageUrl,
			GateAction.Subscribe or GateAction.ManageDevices => _accountPage,
			_ => null,
		};

	/// <summary>What the account line says when it is the only reason GenieTake went quiet (§21.8).</summary>
	public string? GateTitle => this switch
	{
		{ ClockGoneBack: true } => "Your PC's clock has gone back",
		{ GateAction: GateAction.SignIn } =>
			_lastOutcome is RenewOutcome.DeviceRemoved ? "This PC was removed from your account" : "Sign in to use GenieTake",
		{ GateAction: GateAction.ManageDevices } => "Your account is already on two PCs",
		{ GateAction: GateAction.Subscribe } => "Your access to GenieTake has ended",
		_ => "GenieTake could not check your access",
	};

	/// <summary>The gate's sentence saying what to do next (§21.8 "The account gate").</summary>
	public string GateMessage => this switch
	{
		{ ClockGoneBack: true } =>
			"GenieTake checks access against this PC's clock, which is now earlier than it was. "
				+ "Set the clock to the right time, then Check again.",
		{ GateAction: GateAction.SignIn } => "Sign in with your GenieTake account in your browser.",
		{ GateAction: GateAction.ManageDevices } =>
			"Remove one of them on your account page, then Check again.",
		{ GateAction: GateAction.Subscribe } => "Subscribe on your account page, then Check again.",
		_ => Current.Reason == DeniedReason.OfflineTooLong
			? "GenieTake could not reach its server for 7 days, so its access has run out. "
				+ "Connect to the internet, then Check again."
			: "GenieTake could not reach its server. Connect to the internet, then Check again.",
	};
}
