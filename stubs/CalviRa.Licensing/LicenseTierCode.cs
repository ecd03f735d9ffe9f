// STAND-IN for the maker's tier codes (CalviRa.Licensing); see LicenseCodec.cs.
namespace CalviRa.Licensing;

/// <summary>Tiers a licence key can carry, lowest first.</summary>
public enum LicenseTierCode
{
    Pro,
    Technician,
    Site,
}
