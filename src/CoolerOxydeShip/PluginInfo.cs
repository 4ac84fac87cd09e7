/*
 * Holds the plugin's identifier, name and version as constants.
 */
namespace CoolerOxydeShip;

internal class PluginInfo
{
    public const string modGUID = "VelneVex.CoolerOxydeShip";
    public const string modName = "CoolerOxydeShip";
    public const string modVersion = "0.0.2";
}
