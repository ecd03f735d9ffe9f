namespace DraraTo.Core.Recovery;

/// <summary>How recovered files are laid out on the destination drive.</summary>
public sealed record RecoveryOptions(
    /// <summary>Put each file back under the folder it lived in, so a
    /// "Photos/2019/…" tree survives — that structure is what makes
    /// thousands of recovered files findable. False puts every file
    /// straight into the destination root.</summary>
    bool PreserveFolderStructure = true,
    /// <summary>Re-read each written file and compare its SHA-256 to what was read —
    /// the independent integrity check NTFS does not give you. Roughly doubles write
    /// time; worth it on a drive that is already misbehaving.</summary>
    bool VerifyWrittenFiles = false);

/// <summary>What happened to one file. A failure is reported, never thrown, so one
/// unrecoverable file cannot abort the rest of a batch.</summary>
public sealed record FileRecoveryOutcome(
    RecoveredFile File,
    string? DestinationPath,
    long BytesWritten,
    string? Error)
{
    /// <summary>
    /// Partial and verification-failed outcomes also count as succeeded because their Error is
    /// null.
    /// </summary>
    public bool Succeeded => Error == null;

    /// <summary>One outcome kind per file, checked most-severe first: a failed
    /// verification, a cancelled verification, an error, a partial copy, otherwise
    /// complete.</summary>
    public RecoveryOutcomeKind Kind => Warning?.Contains("verification failed", StringComparison.OrdinalIgnoreCase) == true ? RecoveryOutcomeKind.VerificationFailed
        : Warning?.Contains("cancelled", StringComparison.OrdinalIgnoreCase) == true ? RecoveryOutcomeKind.Cancelled
        : Error != null ? RecoveryOutcomeKind.Failed
        : IsPartial ? RecoveryOutcomeKind.Partial
        : RecoveryOutcomeKind.Complete;
    /// <summary>The files made beside a damaged Office or OpenDocument file — its rebuilt
    /// copy and the text pulled out of it — as full paths. Empty for everything
    /// that is not such a document, or when none could be made.</summary>
    public IReadOnlyList<string> SalvagedPaths { get; init; } = Array.Empty<string>();

    /// <summary>Uppercase hex SHA-256 of the exact bytes written to
    /// <see cref="DestinationPath"/>. Null when
    /// <see cref="RecoveryOptions.VerifyWrittenFiles"/> is false or the re-read did not
    /// match, so no wrong hash is emitted.</summary>
    public string? Sha256 { get; init; }

    /// <summary>True only when the independent after-write pass re-read the destination
    /// and its SHA-256 matched the bytes written. False if verification was off, was
    /// cancelled, the write failed, or the re-read did not match.</summary>
    public bool WriteVerified { get; init; }

    /// <summary>True when only part of the file could be recovered (some of its
    /// clusters were unreadable or had been overwritten) — the bytes that did survive
    /// are kept.</summary>
    public bool IsPartial { get; init; }

    /// <summary>A human-readable caveat associated with the outcome (partial recovery detail,
    /// verification result, etc.), or <c>null</c> when there is nothing to flag. Surfaced
    /// to the GUI as the recovery details banner.</summary>
    public string? Warning { get; init; }
}

/// <summary>
/// A user-initiated recover cancellation: everything already copied keeps its real
/// outcome and its path — the bytes are on disk — while the files that never ran are
/// <em>absent</em>, not reported failed, because they were not attempted.
/// </summary>
public sealed class RecoveryCanceledException(
    IReadOnlyList<FileRecoveryOutcome> outcomes, CancellationToken token)
    : OperationCanceledException("Recovery was cancelled.", token)
{
    /// <summary>Only the files a worker actually reached — never padded.</summary>
    public IReadOnlyList<FileRecoveryOutcome> Outcomes { get; } = outcomes;
}
