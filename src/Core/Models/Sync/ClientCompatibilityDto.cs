/*
 * Compatibility data from the hub: minimum Desktop and Mobile versions as plain strings, plus the
 * outdated terminals, each with a name and version.
 */
namespace Brilalin.LordaZo.Core.Models.Sync;

public class ClientCompatibilityDto
{
    public string MinVariantsDesktopVersion { get; set; } = string.Empty;
    public string MinVariantsMobileVersion { get; set; } = string.Empty;
    public List<OutdatedTerminalDto> OutdatedTerminals { get; set; } = [];
}

public class OutdatedTerminalDto
{
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}
