/*
 * Code-behind for the single channel editor control; it only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

using SDM.UI.Controls;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Localization;
using Plugin.Platform.Communication.Wpf.ViewModels;

namespace Plugin.Platform.Communication.Wpf.Views;

public partial class CommChannelEditor : ThemedUserControl
{
    public CommChannelEditor()
    {
        InitializeComponent();
    }
}
