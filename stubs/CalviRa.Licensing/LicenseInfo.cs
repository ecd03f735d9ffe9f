// STAND-IN for the maker's licence details type (CalviRa.Licensing); see LicenseCodec.cs.
namespace CalviRa.Licensing;

/// <summary>What a valid licence key grants.</summary>
public sealed record LicenseInfo(LicenseTierCode Tier);
