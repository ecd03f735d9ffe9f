// STAND-IN for the maker's licence-key validator (CalviRa.Licensing), which cannot be had here.
// It knows no key format and refuses every key, so the free tier stays in force.
namespace CalviRa.Licensing;

/// <summary>Offline licence-key validation (stand-in: refuses every key).</summary>
public static class LicenseCodec
{
    /// <summary>Checks <paramref name="key"/> for <paramref name="product"/>; this stand-in always refuses.</summary>
    public static bool TryValidate(string? key, LicenseProduct product, out LicenseInfo info, out string reason)
    {
        info = new LicenseInfo(default);
        reason = string.IsNullOrWhiteSpace(key)
            ? "Enter a licence key."
            : "This licence key is not valid for CalviRa Data Recovery.";
        return false;
    }
}
