// Stands in for the SDM UI foundation's localization lookup (SDM.UI.Foundation.Localization.Loc):
// no translation tables ship here, so every key gives its fallback text.
namespace SDM.UI.Foundation.Localization;

public static class Loc
{
    public static string T(string key, string fallback) => fallback;
}
