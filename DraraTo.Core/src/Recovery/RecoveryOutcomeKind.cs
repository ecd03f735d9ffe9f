/*
 * Possible results of a recovery; Complete is zero, so an unset outcome reads as Complete.
 */
namespace DraraTo.Core.Recovery;

public enum RecoveryOutcomeKind
{
    Complete,
    Partial,
    Failed,
    Cancelled,
    VerificationFailed,
}
