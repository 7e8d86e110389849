/*
 * Holds one batch-result row as bindable text fields, and derives success from whether the Status
 * text begins with the localized success word.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Communication.Wpf.ViewModels;

public sealed partial class PlcBatchResultItem : SDM.UI.Foundation.Mvvm.ObservableObject
{
    private static string L(string key, string fallback) => Loc.T("Comm." + key, fallback);

    [ObservableProperty]
    private string _operation = string.Empty;

    [ObservableProperty]
    private string _address = string.Empty;

    [ObservableProperty]
    private string _value = string.Empty;

    [ObservableProperty]
    private string _status = string.Empty;

    /// <summary>
    /// The check is a culture-aware, case-insensitive prefix match, so a Status that starts with
    /// the "Success" entry's text, such as that text followed by a count, counts as success.
    /// </summary>
    public bool IsSuccess => Status.StartsWith(L("Success", "成功"),
        System.StringComparison.CurrentCultureIgnoreCase);
}
