/*
 * Decides which edition the app runs as: a paid edition unlocked by a signed license key, a
 * time-limited trial counted from the first run, or the free edition. Initialize must run first;
 * it loads the JSON state file, settles the install time from three separately stored signed
 * stamps, checks any stored key, and sets the static properties that the feature checks read.
 * Activate and ActivateOnlineAsync check a new key and save it. RefreshOnlineStatusAsync asks the
 * payment service again and drops the key if the server no longer reports it active. Every change
 * goes through ReadState and WriteState on the same state file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeRex.Services;

public static class LicenseService
{
    /// <summary>
    /// Folder and file names come from the localization table, so a changed entry moves the state
    /// file and the trial start is recomputed from the other stamps.
    /// </summary>
    private static readonly string StateDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LocalizationService.T("LicenseStateFolderName"));

    private static readonly string StatePath = Path.Combine(StateDirectory, LocalizationService.T("LicenseStateFileName"));
    /// <summary>
    /// The install marker lives under local (non-roaming) app data, apart from the roaming state
    /// file and the registry value, so the install time is kept in three independent places.
    /// </summary>
    private static readonly string InstallMarkerPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LocalizationService.T("TempFolderName"), LocalizationService.T("LicenseStateFolderName"), LocalizationService.T("InstallMarkerFileName"));

    private static Edition _edition = Edition.Free;
    public static Edition Edition
    {
        get => _edition;
        private set => _edition = value;
    }

    public static string LicensedTo { get; private set; }
    public static DateTime? TrialEndsUtc { get; private set; }
    public static DateTime? ActivatedUtc { get; private set; }
    public static DateTime? LastOnlineCheckUtc { get; private set; }
    public static DateTime? LicenseExpiresOn { get; private set; }
    public static bool IsLifetimeLicense { get; private set; }

    /// <summary>
    /// Read fresh on each access; the key check, the saved state and the online checks all compare
    /// against this value.
    /// </summary>
    public static string MachineId => MachineIdService.CurrentMachineId();
    /// <summary>
    /// Rounds partial days up, so 2.1 days left shows as 3, and clamps at 0 once the end has
    /// passed; with no trial end set it is 0.
    /// </summary>
    public static int TrialDaysLeft => TrialEndsUtc.HasValue
        ? Math.Max(0, (int)Math.Ceiling((TrialEndsUtc.Value - DateTime.UtcNow).TotalDays))
        : 0;

    /// <summary>
    /// Rechecks the clock on each read, because Edition is set only when Initialize or a refresh
    /// runs and a trial can end while the app is open.
    /// </summary>
    public static bool IsPro
    {
        get
        {
            return Edition == Edition.Pro ||
                   (Edition == Edition.Trial && TrialEndsUtc.HasValue && DateTime.UtcNow < TrialEndsUtc.Value);
        }
    }

    public static bool HasPaidAccess => IsPro;

    /// <summary>
    /// An active trial unlocks every feature except CommercialUse, which needs a verified Pro key.
    /// </summary>
    public static bool IsFeatureUnlocked(PaidFeature feature)
    {
        return feature switch
        {
            PaidFeature.CommercialUse => Edition == Edition.Pro,
            _ => HasPaidAccess
        };
    }

    public static bool TryConsumeDrawingBoardUse(out int remaining)
    {
        remaining = int.MaxValue;
        return true;
    }

    /// <summary>
    /// Every feature gets the same title; only the body text in PaidFeatureBody differs.
    /// </summary>
    public static string PaidFeatureTitle(PaidFeature feature) =>
        LocalizationService.T("LicensePaidFeatureTitle");

    public static string PaidFeatureBody(PaidFeature feature)
    {
        return feature switch
        {
            PaidFeature.CommercialUse => LocalizationService.T("PaidFeatureCommercialUse"),
            PaidFeature.UnlimitedHistory => LocalizationService.T("PaidFeatureUnlimitedHistory"),
            PaidFeature.BatchWatermark => LocalizationService.T("PaidFeatureBatchWatermark"),
            PaidFeature.AdvancedOcr => LocalizationService.T("PaidFeatureAdvancedOcr"),
            PaidFeature.WatermarkTemplates => LocalizationService.T("PaidFeatureWatermarkTemplates"),
            PaidFeature.CustomStickers => LocalizationService.T("PaidFeatureCustomStickers"),
            PaidFeature.UnlimitedDrawingBoard => LocalizationService.T("PaidFeatureUnlimitedDrawingBoard"),
            PaidFeature.CustomDateFormat => LocalizationService.T("PaidFeatureCustomDateFormat"),
            _ => LocalizationService.T("PaidFeatureGeneric"),
        };
    }
    public const int FreeHistoryLimit = 5;
    public const int FreeBatchImageLimit = 1;
    public const int FreeDrawingBoardUseLimit = 10;
    private const string StateCrypto = "BelbeRex.TrialState.v1.2026";
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEuSVG21Z1+k7udjTV/KSgbs/SoMiiBfRNCg444MCeqNWk9vtbaIve5cgk/JImmjxiBRhxiaOLygY7njWOWSzevA==";
    private const string KeyPrefix = "WMS1.";
    private const string RegistryPath = "Software\\Norrivan\\BelbeRex";
    private const string RegistryInstallName = "FirstRunUtc";
    /// <summary>
    /// Byte count of the signature at the end of a decoded key, matching the fixed-field IEEE P1363
    /// format VerifyKey asks for.
    /// </summary>
    private const int SignatureLength = 64;
    /// <summary>
    /// Days added to the settled install time to get TrialEndsUtc.
    /// </summary>
    private const int TrialDays = 7;

    /// <summary>
    /// The order matters: ReadState creates or loads the record, NormalizeInstallTime may move
    /// InstallUtc earlier, and MigrateMachineId stores the current ID before the key is checked.
    /// Any exception leaves the app on the free edition.
    /// </summary>
    public static void Initialize()
    {
        try
        {
            Directory.CreateDirectory(StateDirectory);
            var state = ReadState();
            NormalizeInstallTime(state);
            MigrateMachineId(state);
            ActivatedUtc = state.ActivatedUtc;
            LastOnlineCheckUtc = state.LastOnlineCheckUtc;

            // A stored key is checked again on each start, so a key that has expired or no longer
            // matches this machine falls through to the trial calculation.
            if (!string.IsNullOrWhiteSpace(state.LicenseKey) &&
                VerifyKey(state.LicenseKey, out var to, out var licenseInfo, out _))
            {
                Edition = Edition.Pro;
                LicensedTo = to;
                ApplyLicenseInfo(licenseInfo);
                // The Pro path returns before TrialEndsUtc is set, so TrialDaysLeft stays 0 for
                // licensed users.
                return;
            }

            // Example: InstallUtc 10 March 08:00 UTC gives a trial end of 17 March 08:00 UTC;
            // after that moment the edition is Free.
            var trialStart = state.InstallUtc;
            TrialEndsUtc = trialStart.AddDays(TrialDays);
            Edition = DateTime.UtcNow < TrialEndsUtc.Value ? Edition.Trial : Edition.Free;
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, LocalizationService.T("LicenseInitializeFailedLog"));
            Edition = Edition.Free;
        }
    }

    /// <summary>
    /// Offline activation: only the signature, expiry date and machine binding inside the key are
    /// checked, and the server is not contacted.
    /// </summary>
    public static (bool ok, string message) Activate(string key)
    {
        key = (key ?? LocalizationService.T("EmptyString")).Trim();
        if (key.Length == 0) return (false, LocalizationService.T("LicenseEmptyKeyError"));

        if (!VerifyKey(key, out var to, out var licenseInfo, out var error))
            return (false, error);

        try
        {
            var state = ReadState();
            state.LicenseKey = key;
            state.MachineId = MachineId;
            // Keeps the first activation time when a key is replaced, and stamps now only if none
            // was recorded.
            state.ActivatedUtc ??= DateTime.UtcNow;
            // Clears the online-check time because this activation was not confirmed by the
            // server.
            state.LastOnlineCheckUtc = null;
            WriteState(state);

            Edition = Edition.Pro;
            LicensedTo = to;
            ApplyLicenseInfo(licenseInfo);
            ActivatedUtc = state.ActivatedUtc;
            LastOnlineCheckUtc = state.LastOnlineCheckUtc;
            return (true, string.IsNullOrWhiteSpace(to)
                ? LocalizationService.T("ActivationSuccessPlain")
                : LocalizationService.T("ActivationSuccessPrefix") + to + LocalizationService.T("ActivationSuccessSuffix"));
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, LocalizationService.T("LicenseActivateFailedLog"));
            return (false, LocalizationService.T("ActivationFailed"));
        }
    }

    /// <summary>
    /// Runs the local check first, so malformed or expired keys fail without a network call. Then
    /// the payment service must report the key active for this machine before anything is saved.
    /// </summary>
    public static async Task<(bool ok, string message)> ActivateOnlineAsync(string key, CancellationToken cancellationToken = default)
    {
        key = (key ?? LocalizationService.T("EmptyString")).Trim();
        if (key.Length == 0) return (false, LocalizationService.T("LicenseEmptyKeyError"));
        if (!VerifyKey(key, out var licensedTo, out var licenseInfo, out var localError))
            return (false, localError);

        PaymentLicenseStatus status;
        try
        {
            status = await PaymentService.CheckLicenseAsync(key, MachineId, cancellationToken);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, LocalizationService.T("RemoteActivateFailedLog"));
            // A network or service exception leaves state and edition unchanged.
            return (false, LocalizationService.T("RemoteActivateFailed"));
        }

        // A non-active server answer is turned into a user-facing message, and the key is not
        // stored.
        if (!status.Active)
            return (false, LicenseStatusMessage(status));

        var active = status.Active;
        try
        {
            var state = ReadState();
            state.LicenseKey = key;
            state.MachineId = MachineId;
            state.ActivatedUtc ??= DateTime.UtcNow;
            // Only an active status reaches this point, so this records the current time as the
            // last successful online check.
            state.LastOnlineCheckUtc = active ? DateTime.UtcNow : null;
            WriteState(state);
            Edition = Edition.Pro;
            LicensedTo = licensedTo;
            ApplyLicenseInfo(licenseInfo);
            ActivatedUtc = state.ActivatedUtc;
            LastOnlineCheckUtc = state.LastOnlineCheckUtc;
            return (true, string.IsNullOrWhiteSpace(licensedTo)
                ? LocalizationService.T("ActivationSuccessPlain")
                : LocalizationService.T("ActivationSuccessPrefix") + licensedTo + LocalizationService.T("ActivationSuccessSuffix"));
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, LocalizationService.T("RemoteActivateSaveFailedLog"));
            return (false, LocalizationService.T("ActivationFailed"));
        }
    }

    /// <summary>
    /// Silently does nothing when no valid key is stored. Failures while reading or during the
    /// server call are logged and leave the current edition as it is.
    /// </summary>
    public static async Task RefreshOnlineStatusAsync(CancellationToken cancellationToken = default)
    {
        string key;
        try
        {
            key = ReadState().LicenseKey;
            // Uses the three-argument overload, so the full license details are not needed here.
            if (string.IsNullOrWhiteSpace(key) || !VerifyKey(key, out _, out _)) return;
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, LocalizationService.T("OnlineReadLocalKeyFailedLog"));
            return;
        }

        try
        {
            var status = await PaymentService.CheckLicenseAsync(key, MachineId, cancellationToken);
            // State is read again after the await so that the write below is based on the latest
            // file contents.
            var state = ReadState();
            if (status.Active)
            {
                state.LastOnlineCheckUtc = DateTime.UtcNow;
                LastOnlineCheckUtc = state.LastOnlineCheckUtc;
            }
            // Any non-active answer, whatever its Status string, removes the key and activation
            // time from disk and memory. The edition then goes back to trial or free, using the
            // same install time and seven-day window as Initialize.
            if (!status.Active)
            {
                state.LicenseKey = null;
                state.ActivatedUtc = null;
                WriteState(state);
                LicensedTo = null;
                ActivatedUtc = null;
                LicenseExpiresOn = null;
                IsLifetimeLicense = false;
                TrialEndsUtc = state.InstallUtc.AddDays(TrialDays);
                Edition = DateTime.UtcNow < TrialEndsUtc.Value ? Edition.Trial : Edition.Free;
                return;
            }

            // Saves the updated last-check time for an active key.
            WriteState(state);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, LocalizationService.T("OnlineRefreshLicenseFailedLog"));
        }
    }

    /// <summary>
    /// The Pro branch shows a perpetual license, a dated expiry, or a generic all-features line
    /// when neither applies. Any edition other than Trial or Pro shows the invalid or expired text.
    /// </summary>
    public static string StatusText() => Edition == Edition.Trial
        ? $"试用剩余 {TrialDaysLeft} 天"
        : Edition == Edition.Pro
            ? IsLifetimeLicense
                ? LocalizationService.T("LicensePerpetual")
                : LicenseExpiresOn.HasValue
                    ? $"授权到 {LicenseExpiresOn.Value:yyyy-MM-dd}"
                    : LocalizationService.T("ProAllFeatures")
            : LocalizationService.T("InvalidOrExpiredLicense");

    private static bool IsServerConfirmedInvalid(PaymentLicenseStatus status)
    {
        return !status.Active && string.Equals(status.Status, LocalizationService.T("LicenseServerInvalid"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps the server's Status codes to localized text, comparing without regard to case. A
    /// machine mismatch prefers the server's own message when one is given. Unknown statuses show
    /// the server message unless it is blank or fails the IsMojibake test.
    /// </summary>
    private static string LicenseStatusMessage(PaymentLicenseStatus status)
    {
        if (string.Equals(status.Status, "machine_mismatch", StringComparison.OrdinalIgnoreCase))
            return !string.IsNullOrWhiteSpace(status.Message) ? status.Message : LocalizationService.T("LicenseMachineMismatchDefault");
        if (string.Equals(status.Status, "payment_required", StringComparison.OrdinalIgnoreCase))
            return LocalizationService.T("LicensePaymentRequired");
        if (string.Equals(status.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
            return LocalizationService.T("LicenseCancelled");
        if (string.Equals(status.Status, LocalizationService.T("LicenseServerInvalid"), StringComparison.OrdinalIgnoreCase))
            return LocalizationService.T("LicenseInvalid");
        if (string.Equals(status.Status, "unavailable", StringComparison.OrdinalIgnoreCase))
            return LocalizationService.T("LicenseServiceUnavailable");
        if (IsMojibake(status.Message))
            return LocalizationService.T("LicenseOnlineActivateFailed");
        return string.IsNullOrWhiteSpace(status.Message) ? LocalizationService.T("LicenseOnlineActivateFailed") : status.Message;
    }

    /// <summary>
    /// Heuristic: text is flagged when it contains a character between 'A' and 'z' and no CJK
    /// ideograph in U+4E00 to U+9FFF. Blank text is never flagged.
    /// </summary>
    private static bool IsMojibake(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        return value.Any(ch => ch is >= 'A' and <= 'z') && !value.Any(ch => ch is >= '\u4e00' and <= '\u9fff');
    }

    private static bool VerifyKey(string key, out string licensedTo, out string error) =>
        VerifyKey(key, out licensedTo, out _, out error);

    /// <summary>
    /// Every failure returns false with a localized error; licensedTo and licenseInfo keep their
    /// initial values. Exceptions from decoding, key import or JSON parsing are logged and reported
    /// as a general verification failure.
    /// </summary>
    private static bool VerifyKey(string key, out string licensedTo, out LicenseInfo licenseInfo, out string error)
    {
        licensedTo = LocalizationService.T("EmptyString");
        licenseInfo = null;
        error = LocalizationService.T("EmptyString");
        try
        {
            if (!key.StartsWith(KeyPrefix, StringComparison.Ordinal))
            {
                error = LocalizationService.T("LicenseKeyFormatError");
                return false;
            }
            // Everything after the prefix is base64url. A key that is only the prefix decodes to
            // nothing and is rejected below as too short.
            var bytes = Base64UrlDecode(key[KeyPrefix.Length..]);
            // At least one payload byte must remain in front of the signature.
            if (bytes.Length <= SignatureLength)
            {
                error = LocalizationService.T("LicenseKeyTooShort");
                return false;
            }
            // Example: 100 decoded bytes give a payload of bytes 0 to 35 and a signature of bytes
            // 36 to 99.
            var signature = bytes[^SignatureLength..];
            var payloadBytes = bytes[..^SignatureLength];
            using var ecdsa = ECDsa.Create();
            // The signature is checked against the raw payload bytes before they are parsed, so
            // unsigned JSON is never read.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                error = LocalizationService.T("LicenseSignatureFailed");
                return false;
            }
            var payload = JsonSerializer.Deserialize<LicenseInfo>(Encoding.UTF8.GetString(payloadBytes));
            if (payload is null) { error = LocalizationService.T("LicensePayloadFormatError"); return false; }
            // Compares calendar dates only, so a key is still valid on the day it names and fails
            // from the next day. An exp value that cannot be parsed is not treated as expired.
            if (!string.IsNullOrWhiteSpace(payload.exp) &&
                DateTime.TryParse(payload.exp, out var expiresOn) &&
                DateTime.UtcNow.Date > expiresOn.Date)
            {
                error = LocalizationService.T("LicenseExpiredOn") + payload.exp + LocalizationService.T("LicenseExpiredSuffix");
                return false;
            }
            // A blank mid leaves the key usable on any machine. Otherwise the trimmed value must
            // equal the current machine ID, ignoring case.
            if (!string.IsNullOrWhiteSpace(payload.mid) && !string.Equals(payload.mid.Trim(), MachineId, StringComparison.OrdinalIgnoreCase))
            {
                error = LocalizationService.T("LicenseMachineMismatch");
                return false;
            }
            // The n field is what callers receive as the licensee name.
            licensedTo = payload.n ?? LocalizationService.T("EmptyString");
            licenseInfo = payload;
            return true;
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, LocalizationService.T("LicenseVerifyFailedLog"));
            error = LocalizationService.T("LicenseVerifyFailed");
            return false;
        }
    }

    /// <summary>
    /// Both properties are reset first so values from an earlier key do not stay. A key with no
    /// exp, or one that cannot be parsed, counts as lifetime.
    /// </summary>
    private static void ApplyLicenseInfo(LicenseInfo info)
    {
        LicenseExpiresOn = null;
        IsLifetimeLicense = false;
        if (info is null) return;
        if (!string.IsNullOrWhiteSpace(info.exp) && DateTime.TryParse(info.exp, out var expiresOn))
        {
            LicenseExpiresOn = expiresOn.Date;
        }
        else
        {
            IsLifetimeLicense = true;
        }
    }

    /// <summary>
    /// Takes the earliest of the stored InstallUtc and any file or registry stamp whose signature
    /// checks out, so the trial start can only move earlier. The result is then written back to all
    /// three places, which restores a marker that was deleted.
    /// </summary>
    private static State NormalizeInstallTime(State state)
    {
        var candidates = new List<DateTime>();
        if (state.InstallUtc != default) candidates.Add(state.InstallUtc.ToUniversalTime());
        AddSignedStamp(candidates, ReadFileStamp());
        AddSignedStamp(candidates, ReadRegistryStamp());
        // With no candidates at all the trial starts now.
        state.InstallUtc = candidates.Count > 0 ? candidates.Min() : DateTime.UtcNow;
        WriteState(state);
        var stamp = MakeSignedStamp(state.InstallUtc);
        WriteFileStamp(stamp);
        WriteRegistryStamp(stamp);
        return state;
    }

    private static void AddSignedStamp(List<DateTime> dates, string stamp)
    {
        if (TryReadSignedStamp(stamp, out var date)) dates.Add(date);
    }

    /// <summary>
    /// The stamp is the UTC tick count plus a separator and the hex HMAC-SHA256 of machine ID,
    /// constant and ticks. A stamp made under a different machine ID therefore does not verify
    /// here.
    /// </summary>
    private static string MakeSignedStamp(DateTime utc)
    {
        var ticks = utc.ToUniversalTime().Ticks.ToString();
        var payload = MachineId + StateCrypto + ticks;
        using var mac = new HMACSHA256(Encoding.UTF8.GetBytes(StateCrypto));
        return ticks + LocalizationService.T("SignedStampSeparator") + Convert.ToHexString(mac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Recomputes the MAC for the parsed ticks and compares it in constant time. Ticks outside the
    /// DateTime range, or text that is not hex, end in the catch and return false.
    /// </summary>
    private static bool TryReadSignedStamp(string stamp, out DateTime utc)
    {
        utc = default;
        if (string.IsNullOrWhiteSpace(stamp)) return false;
        // Splits at the first '.' only, into the tick part and the MAC part.
        var parts = stamp.Split('.', 2);
        if (parts.Length != 2 || !long.TryParse(parts[0], out var ticks)) return false;
        try
        {
            var candidate = new DateTime(ticks, DateTimeKind.Utc);
            var expected = MakeSignedStamp(candidate).Split('.', 2)[1];
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(parts[1]), Convert.FromHexString(expected))) return false;
            utc = candidate;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// A missing file or a read error both give null, which AddSignedStamp then ignores.
    /// </summary>
    private static string ReadFileStamp()
    {
        try { return File.Exists(InstallMarkerPath) ? File.ReadAllText(InstallMarkerPath) : null; }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, LocalizationService.T("ReadInstallMarkFileFailedLog"));
            return null;
        }
    }

    /// <summary>
    /// Errors are logged and ignored, so the other two stores still hold the install time.
    /// </summary>
    private static void WriteFileStamp(string stamp)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InstallMarkerPath));
            File.WriteAllText(InstallMarkerPath, stamp);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, LocalizationService.T("WriteInstallMarkFileFailedLog"));
        }
    }

    /// <summary>
    /// Reads from the current-user hive only. A missing subkey gives null through the
    /// null-conditional, and a value that is not a string also gives null.
    /// </summary>
    private static string ReadRegistryStamp()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath);
            return key?.GetValue(RegistryInstallName) as string;
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, LocalizationService.T("ReadInstallMarkRegistryFailedLog"));
            return null;
        }
    }

    /// <summary>
    /// CreateSubKey opens the subkey or creates it, so the value is rewritten on each start.
    /// </summary>
    private static void WriteRegistryStamp(string stamp)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath);
            key?.SetValue(RegistryInstallName, stamp, Microsoft.Win32.RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, LocalizationService.T("WriteInstallMarkRegistryFailedLog"));
        }
    }

    /// <summary>
    /// A missing, empty or unreadable file falls back to a new record dated now, which is written
    /// at once. A record without an install time also gets now.
    /// </summary>
    private static State ReadState()
    {
        try
        {
            if (File.Exists(StatePath))
            {
                var state = JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath));
                if (state is not null)
                {
                    if (state.InstallUtc == default)
                    {
                        state.InstallUtc = DateTime.UtcNow;
                        WriteState(state);
                    }
                    return state;
                }
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Log(ex, LocalizationService.T("ReadLicenseStateFailedLog"));
        }

        // This fallback write is outside the try, so a disk error here reaches the caller.
        var created = new State { InstallUtc = DateTime.UtcNow };
        WriteState(created);
        return created;
    }

    /// <summary>
    /// Throws on I/O failure; each caller wraps it in its own try and logs the error.
    /// </summary>
    private static void WriteState(State state)
    {
        Directory.CreateDirectory(StateDirectory);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Compares ordinally and writes only when the stored machine ID differs from the current one.
    /// </summary>
    private static void MigrateMachineId(State state)
    {
        var current = MachineId;
        if (string.Equals(state.MachineId, current, StringComparison.Ordinal)) return;
        state.MachineId = current;
        WriteState(state);
    }

    /// <summary>
    /// Converts base64url to standard base64 and pads lengths with a remainder of 2 or 3 from the
    /// localization table. A remainder of 1 is left as it is, so the decoder throws and VerifyKey
    /// reports the failure.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        value = value.Trim().Replace('-', '+').Replace('_', '/');
        switch (value.Length % 4)
        {
            case 2: value += LocalizationService.T("Base64PaddingTwo"); break;
            case 3: value += LocalizationService.T("Base64PaddingThree"); break;
        }
        return Convert.FromBase64String(value);
    }

    /// <summary>
    /// The JSON record saved in the state file; property names are the serialized keys, so renaming
    /// one makes existing files stop loading that value.
    /// </summary>
    private sealed class State
    {
        public DateTime InstallUtc { get; set; }
        public string LicenseKey { get; set; }
        public string MachineId { get; set; }
        public DateTime? ActivatedUtc { get; set; }
        public DateTime? LastOnlineCheckUtc { get; set; }
        public int DrawingBoardUseCount { get; set; }
    }

    /// <summary>
    /// The JSON payload signed into a key; VerifyKey reads n, exp and mid, and the property names
    /// must match the payload keys exactly.
    /// </summary>
    private sealed class LicenseInfo
    {
        public string n { get; set; }
        public string ed { get; set; }
        public string iat { get; set; }
        public string exp { get; set; }
        public string mid { get; set; }
    }
}
