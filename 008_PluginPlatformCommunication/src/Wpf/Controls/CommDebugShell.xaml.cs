/*
 * Four slots (connection, operations, log and status) are declared as object-typed dependency
 * properties, each with a CLR wrapper that only calls GetValue and SetValue. Host views can
 * therefore set or bind any content, including null, into each slot. Registration gives no default
 * value and no change callback, so an unset slot reads as null and a change runs no code here. The
 * constructor's InitializeComponent call loads the generated markup half of this partial class.
 */
using System.Windows;
using System.Windows.Controls;

namespace Plugin.Platform.Communication.Wpf.Controls;

/// <summary>
/// 通讯调试布局壳体 — 连接 / 功能卡片 / 收发记录 / 状态栏四区布局。
/// 各通讯插件以 ContentPresenter 方式注入连接控件、功能卡片和日志面板。
/// </summary>
public partial class CommDebugShell : UserControl
{
    /// <summary>
    /// The name passed to Register must match the wrapper property's name, or bindings set through
    /// the wrapper's name will not find the dependency property.
    /// </summary>
    public static readonly DependencyProperty ConnectionContentProperty =
        DependencyProperty.Register(nameof(ConnectionContent), typeof(object), typeof(CommDebugShell));

    public static readonly DependencyProperty OperationsContentProperty =
        DependencyProperty.Register(nameof(OperationsContent), typeof(object), typeof(CommDebugShell));

    public static readonly DependencyProperty LogContentProperty =
        DependencyProperty.Register(nameof(LogContent), typeof(object), typeof(CommDebugShell));

    public static readonly DependencyProperty StatusContentProperty =
        DependencyProperty.Register(nameof(StatusContent), typeof(object), typeof(CommDebugShell));

    public CommDebugShell()
    {
        InitializeComponent();
    }

    public object? ConnectionContent
    {
        get => GetValue(ConnectionContentProperty);
        set => SetValue(ConnectionContentProperty, value);
    }

    public object? OperationsContent
    {
        get => GetValue(OperationsContentProperty);
        set => SetValue(OperationsContentProperty, value);
    }

    public object? LogContent
    {
        get => GetValue(LogContentProperty);
        set => SetValue(LogContentProperty, value);
    }

    public object? StatusContent
    {
        get => GetValue(StatusContentProperty);
        set => SetValue(StatusContentProperty, value);
    }
}
