using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using HL7Insight.Core.Licensing;
using Microsoft.Win32;

namespace HL7Insight.App.Services;

/// <summary>The single runtime authority for commercial capability entitlement (CAP-046). All
/// three tiers use the same code path; nothing here is gated OS-specifically or on debug.</summary>
public sealed partial class LicenseService
{
    /// <summary>The product id the licence server expects.</summary>
    public const string ProductSlug = "healthflow7";
    private const string LegacyProductSlug = "hl7-insight";

    /// <summary>HKCU key — undocumented, so the product-name string is exempt from rebrand.</summary>
    private const string RegistryKeyPath = @"Software\EvdaVio\HL7Insight";
    private const string RegistryTrialValue = "TrialInfo";

    /// <summary>Days of unvalidated running before a licence goes inert (Commercial Design §5.5).
    /// Per licence, not per trial — reinstalling the trial does not reset it.</summary>
    public const int OfflineGraceDays = 30;

    private const string PerUserScope = "DeviceAndUser";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private readonly AppSettingsService _settings;
    private readonly string _perUserStatePath = Path.Combine(FileSystem.AppDataDirectory, "license.json");
    private readonly string _sharedStatePath;
    private LicenseState _state;
    private TrialRecord? _trial;
    private bool _entitlementNeedsOwnCheck;

    public event Action? Changed;

    public LicenseService(AppSettingsService settings)
    {
        _settings = settings;
        MachineId = ReadMachineId();
        UserId = ReadUserId();
        _sharedStatePath = ResolveSharedStatePath();
        _state = LoadState();
        BackfillPaidActivation();
        _trial = ResolveTrialRecord();
    }

    /// <summary>An existing achieved paid activation is an entitlement fact, not first-run
    /// progress. Preserve it without seeing the activation key again; prefer the last validation
    /// timestamp so an old offline licence does not get a fresh grace window.</summary>
    private void BackfillPaidActivation()
    {
        if (_state.LicenseKey is null || _state.PaidActivatedUtc is not null)
            return;

        _state.PaidActivatedUtc = _state.LastValidatedUtc ?? DateTime.UtcNow;
        SaveState();
    }

    /// <summary>SHA-256-derived, so the raw registry value is not sent over the wire.</summary>
    public string MachineId { get; }

    /// <summary>The logged-in Windows account, hashed the same way — identifies the seat owner
    /// without sending the raw SID (Commercial Design §1.4).</summary>
    public string UserId { get; }

    /// <summary>The licence's seat scope at activation — null (= Device) or 'DeviceAndUser'.</summary>
    public string? SeatScope => _state.SeatScope;

    /// <summary>True when a once-validated licence has gone unvalidated past the offline grace
    /// window — entitlement is then inert until it next validates (a fresh activation, or an open
    /// with the server reachable). A never-validated state is never "expired".</summary>
    public bool OfflineGraceExpired =>
        _state is { LicenseKey: not null, LicenseValid: true }
        && LicenseGrace.HasLapsed(_state.LastValidatedUtc, DateTime.UtcNow, OfflineGraceDays);

    /// <summary>Whole calendar days left of a valid licence's offline grace window (0 on its last
    /// day), or null when there is no valid/once-validated licence. Drives the renewal banner's
    /// "activates automatically within N days" line (Commercial Design §5.5).</summary>
    public int? OfflineGraceDaysRemaining => _state is { LicenseKey: not null, LicenseValid: true }
        ? LicenseGrace.DaysRemaining(_state.LastValidatedUtc, DateTime.UtcNow, OfflineGraceDays)
        : null;

    /// <summary>The tier entitlements are evaluated against right now. An offline-lapsed valid
    /// licence yields Community here even while it remains the stored licence fact.</summary>
    public LicenseTier Tier
    {
        get
        {
            // A licence the seat owner isn't entitled to (Commercial Design §1.4) falls away
            // to trial/Community until they self-activate.
            if (_state is { LicenseKey: not null, LicenseValid: true } && !OfflineGraceExpired && !_entitlementNeedsOwnCheck)
                return LicenseTier.Paid;
            return _trial?.IsActive(DateTime.UtcNow) == true ? LicenseTier.Trial : LicenseTier.Free;
        }
    }

    public bool IsUnlocked(PaidFeature feature) => Tier != LicenseTier.Free;

    public bool FirstRunCompleted => _state.FirstRunCompleted;
    public bool TrialUsed => _trial is not null;
    public bool TrialAvailable => TrialEligibility.IsAvailable(_trial is not null, PaidLicenceUsed);
    public bool TrialExpired => _trial is { } t && !t.IsActive(DateTime.UtcNow);
    public int TrialDaysRemaining => _trial?.DaysRemaining(DateTime.UtcNow) ?? 0;

    public string? LicenseKey => _state.LicenseKey;
    public string? LicenseTierName => _state.LicenseTierName;
    public DateTime? LicenseExpiresUtc => _state.LicenseExpiresUtc;
    public DateTime? LastValidatedUtc => _state.LastValidatedUtc;

    public void CompleteFirstRun()
    {
        _state.FirstRunCompleted = true;
        SaveState();
    }

    public bool StartTrial()
    {
        if (!TrialAvailable) return false;

        _trial = new TrialRecord(DateTime.UtcNow, MachineId);
        var encoded = TrialRecordCodec.Encode(_trial);
        _state.TrialRecord = encoded;
        _state.FirstRunCompleted = true;
        SaveState();
        WriteRegistryTrial(encoded);
        Changed?.Invoke();
        return true;
    }

    public async Task<ActivationOutcome> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        licenseKey = licenseKey.Trim();
        try
        {
            using var http = CreateClient();
            var (body, status) = await PostActivateAsync(http, licenseKey, ProductSlug, ct);
            // A key issued before the rename carries 'hl7-insight'; on a product mismatch the
            // activation is retried once under the legacy product id.
            if (body is not null && !body.Success && IsProductMismatch(body.Reason))
                (body, status) = await PostActivateAsync(http, licenseKey, LegacyProductSlug, ct);
            if (body is null)
                return new ActivationOutcome(false, $"Unexpected response from license server ({status}).");
            if (!body.Success)
                return new ActivationOutcome(false, ReasonText(body.Reason));

            // Fetch the entitlement: the activation response carries no tier or seat scope.
            var status2 = await TryValidateAsync(http, licenseKey, ct);
            _state.LicenseKey = licenseKey;
            _state.LicenseValid = true;
            _state.LicenseTierName = status2?.Tier;
            _state.LicenseExpiresUtc = status2?.ExpiresAtUtc;
            _state.SeatScope = status2?.SeatScope;
            _state.LastValidatedUtc = DateTime.UtcNow;
            _state.FirstRunCompleted = true;
            _state.PaidActivatedUtc ??= DateTime.UtcNow;
            _state.ActivatedByUserId = UserId;
            SaveState();
            Changed?.Invoke();
            return new ActivationOutcome(true,
                body.AlreadyActivated ? "This device was already activated — license restored." : "License activated.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException)
        {
            return new ActivationOutcome(false, $"Could not reach the license server: {e.Message}");
        }
    }

    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        var key = _state.LicenseKey;
        if (key is not null)
        {
            try
            {
                using var http = CreateClient();
                await http.PostAsJsonAsync("api/v1/licenses/deactivate",
                    new { licenseKey = key, machineId = MachineId, userId = UserId }, ct);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException)
            {
                // Server unreachable — clear locally anyway. A dead activation just occupies a seat.
            }
        }

        _state.LicenseKey = null;
        _state.LicenseValid = false;
        _state.LicenseTierName = null;
        _state.LicenseExpiresUtc = null;
        _state.ActivatedByUserId = null;
        SaveState();
        Changed?.Invoke();
    }

    /// <summary>A transport/server failure leaves the last good state in force — an offline or
    /// flaky machine is never locked out, and revocation can come with a known delay.</summary>
    public async Task RevalidateAsync(CancellationToken ct = default)
    {
        var key = _state.LicenseKey;
        if (key is null) return;

        try
        {
            using var http = CreateClient();
            var status = await TryValidateAsync(http, key, ct);
            if (status is null)
                return;

            if (status.Valid)
            {
                _state.LicenseValid = true;
                _state.LicenseTierName = status.Tier;
                _state.LicenseExpiresUtc = status.ExpiresAtUtc;
                _state.SeatScope = status.SeatScope ?? _state.SeatScope;
                _state.LastValidatedUtc = DateTime.UtcNow;
                LastRevalidationReason = null;
                _entitlementNeedsOwnCheck = false;
            }
            else if (LicenseRevocation.IsDefinitive(status.Reason))
            {
                _state.LicenseValid = false;
                _state.LicenseTierName = status.Tier;
                _state.LicenseExpiresUtc = status.ExpiresAtUtc;
                _state.SeatScope = status.SeatScope ?? _state.SeatScope;
                _state.LastValidatedUtc = DateTime.UtcNow;
                LastRevalidationReason = status.Reason;
            }
            else
            {
                LastRevalidationReason = status.Reason;
            }

            SaveState();
            Changed?.Invoke();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException)
        {
            // Offline / server hiccup — never invalidate. The outage simply extends the usable
            // licence until the 30-day offline grace lapse downgrades it to Community.
            Changed?.Invoke();
        }
    }

    /// <summary>Why the last revalidation changed nothing — a server decline that wasn't a
    /// revocation (e.g. SeatNotEntitled for a non-seat-owner). Null when the last one succeeded or
    /// there is nothing to revalidate.</summary>
    public string? LastRevalidationReason { get; private set; }

    private HttpClient CreateClient() => new()
    {
        BaseAddress = new Uri(_settings.Current.LicenseServerUrl.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(15),
    };

    // ---- Server calls ---------------------------------------------------------------------

    private async Task<LicenseStatusResponse?> TryValidateAsync(
        HttpClient http, string key, CancellationToken ct)
    {
        var status = await PostValidateAsync(http, key, ProductSlug, ct);
        // A pre-rename key: on a product mismatch, validate once more under the legacy product id.
        if (status is { Valid: false } && IsProductMismatch(status.Reason))
            status = await PostValidateAsync(http, key, LegacyProductSlug, ct) ?? status;
        return status;
    }

    private async Task<(ActivateResponse? Body, int Status)> PostActivateAsync(
        HttpClient http, string licenseKey, string productSlug, CancellationToken ct)
    {
        var response = await http.PostAsJsonAsync("api/v1/licenses/activate", new
        {
            licenseKey,
            machineId = MachineId,
            userId = UserId,
            workstationName = Environment.MachineName,
            osUser = Environment.UserName,
            productSlug,
        }, ct);
        return (await response.Content.ReadFromJsonAsync<ActivateResponse>(ct), (int)response.StatusCode);
    }

    private async Task<LicenseStatusResponse?> PostValidateAsync(
        HttpClient http, string key, string productSlug, CancellationToken ct)
    {
        var response = await http.PostAsJsonAsync("api/v1/licenses/validate", new
        {
            licenseKey = key,
            productSlug,
            machineId = MachineId,
            userId = UserId,
        }, ct);
        // A non-2xx (e.g. rate limit) isn't evidence either way — don't treat it as invalid.
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<LicenseStatusResponse>(ct)
            : null;
    }

    private static bool IsProductMismatch(string? reason) =>
        string.Equals(reason, "ProductMismatch", StringComparison.OrdinalIgnoreCase)
        || string.Equals(reason, "WrongProduct", StringComparison.OrdinalIgnoreCase);

    private static string ReasonText(string? reason) => reason switch
    {
        "NotFound" => "License key not found — check for typos.",
        "ProductMismatch" or "WrongProduct" => "This license key is for a different product.",
        "Revoked" => "This license has been revoked.",
        "Suspended" => "This license is suspended.",
        "Expired" => "This license has expired.",
        "ActivationLimitReached" => "The activation limit for this license has been reached. Deactivate another device first.",
        null or "" => "Activation failed.",
        _ => $"Activation failed: {reason}.",
    };

    private sealed record ActivateResponse(
        bool Success, string? Reason, bool AlreadyActivated, int ActiveActivations, int MaxActivations, Guid? ActivationId);

    private sealed record LicenseStatusResponse(
        bool Valid, string? Status, string? Reason, string? ProductSlug, string? Tier,
        string? BillingModel, string? RecurringInterval, DateTime? ExpiresAtUtc,
        int MaxActivations, int ActiveActivations, string? SeatScope, bool SeatValid);

    public sealed record ActivationOutcome(bool Success, string Message);

    // ---- Identity & trial -----------------------------------------------------------------

    private TrialRecord? ResolveTrialRecord()
    {
        var stateTrial = TrialRecordCodec.Decode(_state.TrialRecord, MachineId);
        var regTrial = TrialRecordCodec.Decode(ReadRegistryTrial(), MachineId);

        // The earliest start among the surviving copies wins, so removing one copy does not
        // restart the trial; the winner is written back to both places.
        var candidates = new[] { stateTrial, regTrial }.Where(t => t is not null).Cast<TrialRecord>().ToList();
        var record = candidates.Count == 0
            ? (TrialRecord?)null
            : candidates.Aggregate((a, b) => a.StartUtc <= b.StartUtc ? a : b);

        if (record is null)
            return null;

        var encoded = TrialRecordCodec.Encode(record);
        if (_state.TrialRecord != encoded)
        {
            _state.TrialRecord = encoded;
            SaveState();
        }

        WriteRegistryTrial(encoded);
        return record;
    }

    private static string? ReadRegistryTrial()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
            return key?.GetValue(RegistryTrialValue) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void WriteRegistryTrial(string encoded)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            key.SetValue(RegistryTrialValue, encoded);
        }
        catch (Exception)
        {
            // Non-fatal — the state-file copy still carries the trial.
        }
    }

    /// <summary>A hash of the current Windows account's SID rather than the SID/account name itself.</summary>
    private static string ReadUserId()
    {
        string? sid = null;
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            sid = identity.User?.Value;
        }
        catch (Exception)
        {
            // Inherited launches can run without window-station/token context.
        }

        var raw = sid ?? $"{Environment.MachineName}|{Environment.UserName}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..32];
    }

    private static string ReadMachineId()
    {
        string? machineGuid = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception)
        {
            // Registry access can fail in odd hosting contexts; fall back to machine name.
        }

        var raw = machineGuid ?? $"{Environment.MachineName}|{Environment.UserName}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..32];
    }

    private string ResolveSharedStatePath()
    {
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "EvdaVio", "HealthFlow7");
            Directory.CreateDirectory(root);
            var shared = Path.Combine(root, "license.json");

            if (!File.Exists(shared) && File.Exists(_perUserStatePath))
                File.Copy(_perUserStatePath, shared);

            // Constructor-only writability probe — confirms ability now, then stays closed.
            using var _ = File.Open(shared, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            return shared;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return _perUserStatePath;
        }
    }

    /// <summary>True when a licence this user holds is a per-user one — it lives beside them.</summary>
    private bool IsPerUserLicence => string.Equals(_state.SeatScope, PerUserScope, StringComparison.OrdinalIgnoreCase);
    private bool HasSeparateSharedState => !string.Equals(_sharedStatePath, _perUserStatePath, StringComparison.OrdinalIgnoreCase);

    /// <summary>Raw read + decrypt of one candidate state file — null when absent or unusable.
    /// A plain-JSON file carries no protection, so its licence is kept but counts as unconfirmed
    /// until the server next validates it.</summary>
    private LicenseState? ReadState(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var raw = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var isPlain = raw.TrimStart().StartsWith('{');
            var json = isPlain ? raw : LicenseStateCodec.Unprotect(raw, MachineId);
            var state = json is null ? null : JsonSerializer.Deserialize<LicenseState>(json, JsonOptions);
            if (isPlain && state is not null)
                state.LicenseValid = false;
            return state;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The entitlement that governs this session. A per-user licence wins over the
    /// shared file. If the shared licence is another user's, it is NOT auto-adopted against
    /// someone else's seat — surfaced as a mismatch for the server to adjudicate.</summary>
    private LicenseState LoadState()
    {
        var shared = ReadState(_sharedStatePath) ?? new LicenseState();
        var perUser = ReadState(_perUserStatePath);

        if (perUser?.LicenseKey is not null &&
            string.Equals(perUser.SeatScope, PerUserScope, StringComparison.OrdinalIgnoreCase))
        {
            // A per-user file that has no trial of its own — written before device trial facts
            // were device-wide — inherits the device's trial, not a fresh one.
            perUser.TrialRecord ??= shared.TrialRecord;
            perUser.PaidActivatedUtc ??= shared.PaidActivatedUtc;
            if (HasSeparateSharedState && shared.LicenseKey is not null)
                SaveDeviceFacts();
            return perUser;
        }

        if (shared.LicenseKey is not null)
        {
            switch (LicenseSeatOwnership.Evaluate(shared.SeatScope, shared.ActivatedByUserId, UserId))
            {
                case SeatOwnership.Unverified:
                    // Drop the shared licence from this session's state; the device facts remain.
                    shared.LicenseKey = null;
                    shared.LicenseValid = false;
                    shared.LicenseTierName = null;
                    shared.LicenseExpiresUtc = null;
                    shared.LastValidatedUtc = null;
                    shared.ActivatedByUserId = null;
                    break;
                case SeatOwnership.NotOwned:
                    // Another user's seat: run trial/Community now, and refuse whatever the server
                    // says about it until this user self-activates (RevalidateAsync).
                    _entitlementNeedsOwnCheck = true;
                    break;
            }
        }
        return shared;
    }

    /// <summary>Writes the file this session's own licence lives in — the one it reads back.</summary>
    private void SaveState()
    {
        if (IsPerUserLicence)
        {
            // Own licence + device facts (trial). The shared file keeps its own licence, if any.
            WriteState(_perUserStatePath, _state);
            if (HasSeparateSharedState)
                SaveDeviceFacts();
            return;
        }
        // A shared (or prospective) licence: it and the device facts share this file.
        WriteStateWithFallback(_state);
    }

    /// <summary>Merges this session's device facts (trial, first-run) into the shared file
    /// WITHOUT writing the licence fields there — a per-user licence must never land in the shared
    /// file, and this session's (mismatched) shared licence must never overwrite someone else's.</summary>
    private void SaveDeviceFacts()
    {
        try
        {
            var shared = ReadState(_sharedStatePath) ?? new LicenseState();
            shared.TrialRecord = _state.TrialRecord ?? shared.TrialRecord;
            shared.PaidActivatedUtc = _state.PaidActivatedUtc ?? shared.PaidActivatedUtc;
            shared.SeatScope = _state.SeatScope;
            shared.FirstRunCompleted |= _state.FirstRunCompleted;
            shared.LicenseKey = null;
            shared.LicenseValid = false;
            shared.LicenseTierName = null;
            shared.LicenseExpiresUtc = null;
            shared.LastValidatedUtc = null;
            shared.ActivatedByUserId = null;
            WriteState(_sharedStatePath, shared);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Non-fatal; in-memory state still governs until the next successful save.
        }
    }

    private void WriteState(string path, LicenseState state) =>
        File.WriteAllText(path, LicenseStateCodec.Protect(JsonSerializer.Serialize(state, JsonOptions), MachineId));

    private void WriteStateWithFallback(LicenseState state)
    {
        try
        {
            // Shared first: a key must never land in a per-user file destined to be a different
            // user's state.
            WriteState(_sharedStatePath, state);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Non-fatal save failure: try the per-user file.
            // Current in-memory state still owns this session until next successful save.
            WriteState(_perUserStatePath, state);
        }
    }
}
