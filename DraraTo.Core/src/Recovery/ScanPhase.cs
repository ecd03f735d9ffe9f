/*
 * Scan stages declared from Starting, which is zero, through Completed, which is last.
 */
namespace DraraTo.Core.Recovery;

public enum ScanPhase
{
    Starting,
    FileSystem,
    DeepScan,
    ResolvingPaths,
    Completed,
}
