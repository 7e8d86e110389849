// Stands in for the SDM platform SDK's communication channel abstraction (SDM.Communication.Abstractions):
// the channel contract CommunicationManager drives, its connection states and its event arguments.
namespace SDM.Communication.Abstractions;

/// <summary>Connection state a channel reports through ConnectionStateChanged.</summary>
public enum ConnectionState
{
    Disconnected,
    Connected
}

/// <summary>One communication channel: connect, send, and events for received data, state and errors.</summary>
public interface ICommunicationChannel : IDisposable
{
    bool IsConnected { get; }

    event EventHandler<DataReceivedEventArgs>? DataReceived;
    event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;
    event EventHandler<CommunicationErrorEventArgs>? ErrorOccurred;

    /// <summary>Opens the channel; false when it could not be opened (the cause goes to ErrorOccurred).</summary>
    Task<bool> ConnectAsync(CancellationToken ct = default);

    Task DisconnectAsync(CancellationToken ct = default);

    /// <summary>Sends the bytes as given; false when the channel is not open or the send failed.</summary>
    Task<bool> SendAsync(byte[] data, CancellationToken ct = default);
}

public sealed class DataReceivedEventArgs : EventArgs
{
    public DataReceivedEventArgs(byte[] data) => Data = data;

    public byte[] Data { get; }
}

public sealed class ConnectionStateChangedEventArgs : EventArgs
{
    public ConnectionStateChangedEventArgs(ConnectionState newState) => NewState = newState;

    public ConnectionState NewState { get; }
}

public sealed class CommunicationErrorEventArgs : EventArgs
{
    public CommunicationErrorEventArgs(string message, Exception? exception)
    {
        Message = message;
        Exception = exception;
    }

    public string Message { get; }

    public Exception? Exception { get; }
}
