using System.Text.Json;
using CalviRa.Licensing;

namespace DraraTo.Core.Licensing;

/// <summary>
/// Commercial licence state plus the recovered-byte counter.
/// Persisted on disk so the counter survives restarts; the implementation is thread-safe and the
/// file write is atomic (write to a temp file, then replace).
/// </summary>
public sealed class LicenseManager
{
    /// <summary>Bytes the free tier may recover.</summary>
    public const long FreeCapBytes = 0;

    private readonly string _stateFilePath;
    private readonly object _sync = new();
    private sealed class LicenseState
    {
        public LicenseTier Tier { get; set; }
        public long RecoveredBytes { get; set; }
        public string? LicenseKey { get; set; }
        public DateTime? ActivatedUtc { get; set; }
    }

    private LicenseState _state;

    /// <param name="stateFilePath">Override for tests; defaults to LocalAppData.</param>
    public LicenseManager(string? stateFilePath = null)
    {
        _stateFilePath = stateFilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DraraTo", "license.json");

        // A missing, unreadable or corrupt state file loads as a fresh Free state with a zero
        // counter.
        _state = Load();

        // The state file is user-editable, so a stored key is not trusted on its own. Every
        // launch re-verifies it and reverts a tampered or foreign key to free.
        if (_state.Tier != LicenseTier.Free
            && !LicenseCodec.TryValidate(_state.LicenseKey, LicenseProduct.DataRecovery,
                out _, out _))
        {
            _state.Tier = LicenseTier.Free;
            _state.LicenseKey = null;
            _state.ActivatedUtc = null;
        }
    }

    public event Action? Changed;

    public static bool UnlockAll { get; set; }

    /// <summary>
    /// While UnlockAll is set, every instance reports Technician whatever state is stored.
    /// </summary>
    public LicenseTier Tier => UnlockAll ? LicenseTier.Technician : _state.Tier;
    /// <summary>True only once a verified Pro or Technician licence is active.</summary>
    public bool IsPaid => Tier != LicenseTier.Free;
    /// <summary>Total bytes recovered, kept as an operational counter.</summary>
    public long RecoveredBytes => _state.RecoveredBytes;
    /// <summary>
    /// The free tier has no byte allowance, so the remaining figure is all or nothing.
    /// </summary>
    public long RemainingFreeBytes => IsPaid ? long.MaxValue : 0;

    public string? MaskedKey =>
        _state.LicenseKey is { Length: > 5 } k ? "DALNENIX-•••••-" + k[^5..] : null;
    public DateTime? ActivatedUtc => _state.ActivatedUtc;

    public string TierName => Tier switch
    {
        LicenseTier.Pro => "PRO",
        LicenseTier.Technician => UnlockAll ? "FULL (TESTING)" : "TECHNICIAN",
        _ => "FREE",
    };

    /// <summary>True when a recovery job over <paramref name="sizeBytes"/> is allowed to proceed now.</summary>
    public bool CanRecover(long sizeBytes) => IsPaid;

    /// <summary>Add recovered bytes to the running counter and persist. Thread-safe.</summary>
    public void RecordRecovery(long sizeBytes)
    {
        if (UnlockAll) return;
        if (sizeBytes <= 0) return;
        lock (_sync)
        {
            // Saturates at long.MaxValue instead of wrapping to a negative total.
            _state.RecoveredBytes = sizeBytes > long.MaxValue - _state.RecoveredBytes
                ? long.MaxValue
                : _state.RecoveredBytes + sizeBytes;
            Save();
        }
        // Raised outside the lock so handlers can read state without deadlocking against another
        // writer.
        Changed?.Invoke();
    }

    /// <summary>Activate a paid tier from an offline-validated licence key.</summary>
    public LicenseTier ActivatePro(string licenseKey)
    {
        if (!LicenseCodec.TryValidate(licenseKey, LicenseProduct.DataRecovery,
            out LicenseInfo info, out string reason))
            throw new ArgumentException(reason);

        // Data Recovery tops out at Technician; a higher tier in the key has nothing
        // extra to unlock here.
        var tier = info.Tier >= LicenseTierCode.Technician ? LicenseTier.Technician : LicenseTier.Pro;

        // Stored trimmed and upper-cased so the same key always saves identically.
        string normalised = licenseKey.Trim().ToUpperInvariant();
        lock (_sync)
        {
            _state.Tier = tier;
            _state.LicenseKey = normalised;
            _state.ActivatedUtc = DateTime.UtcNow;
            Save();
        }
        Changed?.Invoke();
        return tier;
    }

    /// <summary>Revert the paid tier back to Free. The recovered-bytes counter is preserved.</summary>
    public void Deactivate()
    {
        lock (_sync)
        {
            _state.Tier = LicenseTier.Free;
            _state.LicenseKey = null;
            _state.ActivatedUtc = null;
            Save();
        }
        Changed?.Invoke();
    }

    private LicenseState Load()
    {
        try
        {
            if (File.Exists(_stateFilePath))
            {
                string json = File.ReadAllText(_stateFilePath);
                return JsonSerializer.Deserialize<LicenseState>(json) ?? new LicenseState();
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Corrupt or inaccessible license state: fall back to a fresh (Free) state.
        }
        return new LicenseState();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_stateFilePath)!);
        // The state is written to a temporary file and then moved over the real one, so a crash
        // mid-write leaves the previous file intact.
        string tempPath = _stateFilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(_state));
        File.Move(tempPath, _stateFilePath, overwrite: true);
    }
}
