// Stands in for the SDM UI foundation's MVVM helpers (SDM.UI.Foundation.Mvvm): the observable base
// class, the relay command, the fire-and-forget helper and the debug console view model base.
// None of them touches a WPF type.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;

namespace SDM.UI.Foundation.Mvvm;

/// <summary>Observable base of the platform's view models (the toolkit's, so its generators work).</summary>
public abstract class ObservableObject : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
}

/// <summary>A command from delegates; CanExecuteChanged is raised by RaiseCanExecuteChanged.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Starts a task nobody awaits; its failure is traced under the given name instead of lost.</summary>
public static class AsyncUi
{
    public static async void FireAndForget(Func<Task> action, string name)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Trace.TraceError($"{name}: {ex.Message}");
        }
    }
}

/// <summary>
/// Base of the communication debug consoles: the entry list (trimmed to MaxEntries), the status
/// text and the connection flags.
/// </summary>
public abstract class DebugConsoleViewModelBase<TEntry> : ObservableObject
{
    private string _statusText = string.Empty;
    private bool _isConnected;
    private bool _isConnecting;

    public ObservableCollection<TEntry> DebugEntries { get; } = new();

    public virtual int MaxEntries { get; set; } = 500;

    public virtual string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            if (SetProperty(ref _isConnected, value)) ConnectionStateChangedCore();
        }
    }

    public bool IsConnecting
    {
        get => _isConnecting;
        set
        {
            if (SetProperty(ref _isConnecting, value)) ConnectionStateChangedCore();
        }
    }

    /// <summary>Called after IsConnected or IsConnecting changed.</summary>
    protected virtual void OnConnectionStateChanged()
    {
    }

    protected void AddEntry(TEntry entry)
    {
        DebugEntries.Add(entry);
        while (DebugEntries.Count > MaxEntries) DebugEntries.RemoveAt(0);
    }

    protected void ClearEntries() => DebugEntries.Clear();

    private void ConnectionStateChangedCore()
    {
        OnPropertyChanged(nameof(StatusText));
        OnConnectionStateChanged();
    }
}
