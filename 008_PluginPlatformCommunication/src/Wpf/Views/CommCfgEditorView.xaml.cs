/*
 * Code-behind for the channel configuration editor that forwards add and edit gestures to a
 * DataContext implementing IResourceManager, passing the hosting window as owner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using SDM.UI.Controls;
using SDM.UI.Controls.ResourceEditing;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Localization;
using Plugin.Platform.Communication.Wpf.ViewModels;

namespace Plugin.Platform.Communication.Wpf.Views;

public partial class CommCfgEditorView : ThemedUserControl
{
    public CommCfgEditorView()
    {
        InitializeComponent();
    }

    public CommCfgEditorView(CommCfgEditorViewModel viewModel)
    {
        // DataContext is set before InitializeComponent so bindings find the view model while the
        // XAML loads.
        DataContext = viewModel;
        InitializeComponent();
    }

    private void OnAddChannel(object sender, RoutedEventArgs e)
    {
        if (DataContext is IResourceManager manager)
        {
            manager.AddAndEdit(Window.GetWindow(this));
        }
    }

    private void OnChannelListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;

        // Ignores double-clicks on empty list space or other areas outside an item.
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) == null)
            return;

        if (DataContext is not IResourceManager manager || !manager.HasSelection)
            return;

        manager.EditSelected(Window.GetWindow(this));
        e.Handled = true;
    }

    /// <summary>
    /// Walks up the visual tree from the start element, itself included, returning the first T
    /// found, or null when the root is passed or the start is null.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T typed)
                return typed;

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
