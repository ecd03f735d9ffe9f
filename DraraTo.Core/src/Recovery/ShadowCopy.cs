namespace DraraTo.Core.Recovery;

/// <summary>One Volume Shadow Copy (a Windows restore point) of a volume.</summary>
/// <param name="DeviceRoot">Root folder of the snapshot, such as
/// <c>\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3\</c>, ending in a backslash.</param>
/// <param name="CreatedLocal">When the snapshot was taken, local time.</param>
public sealed record ShadowCopy(string DeviceRoot, DateTime CreatedLocal);
