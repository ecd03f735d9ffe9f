/*
 * Immutable result record reporting a video repair's outcome, output file, frame counts, duration
 * and message.
 */
namespace DraraTo.Core.Repair;

public sealed record VideoRepairResult(
    bool Success, string? OutputPath, int Frames, int Keyframes, TimeSpan Duration, string Message);
