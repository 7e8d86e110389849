using System.Windows;
using System.Windows.Controls;

using BRAVANIA.UI.Controls;
using BRAVANIA.UI.Foundation;
using BRAVANIA.UI.Foundation.Localization;
using Plugin.Platform.Communication.Wpf.ViewModels;

namespace Plugin.Platform.Communication.Wpf.Views;

public partial class CommChannelEditor : ThemedUserControl
{
    /// <summary>
    /// Parameterless constructor; the data context is expected to come from the host.
    /// </summary>
    public CommChannelEditor()
    {
        InitializeComponent();
    }
}
