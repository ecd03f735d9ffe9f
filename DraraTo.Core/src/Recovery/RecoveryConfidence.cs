/*
 * Three confidence grades for a recovered file; Good is zero, the default value.
 */
namespace DraraTo.Core.Recovery;

public enum RecoveryConfidence
{
    Good,
    Partial,
    Poor,
}
