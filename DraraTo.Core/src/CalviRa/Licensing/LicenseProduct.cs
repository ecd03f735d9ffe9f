namespace CalviRa.Licensing;

/// <summary>
/// Identifies which CalviRa product a license key activates. Stored as a
/// single byte.
/// </summary>
public enum LicenseProduct : byte
{
    /// <summary>
    /// Values start at 1, so a zero byte matches no product.
    /// </summary>
    PcOptimizer = 1,
    DataRecovery = 2,
}
