/*
 * Three license tiers; Free comes first, so it is zero and the default value.
 */
namespace DraraTo.Core.Licensing;

public enum LicenseTier
{
    Free,
    Pro,
    Technician,
}
