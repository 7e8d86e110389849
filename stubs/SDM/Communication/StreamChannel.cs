// Shared part of the stand-ins for the SDM platform SDK's TCP and serial channels: an opened byte
// stream, a background receive loop raising DataReceived, state and error events, and sends.
using SDM.Communication.Abstractions;

namespace SDM.Communication;

public abstract class StreamChannel : ICommunicationChannel
{
    private Stream? _stream;
    private CancellationTokenSource? _loopCts;
    private Task? _loop;
    private int _connected;

    public bool IsConnected => Volatile.Read(ref _connected) == 1;

    public event EventHandler<DataReceivedEventArgs>? DataReceived;
    public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;
    public event EventHandler<CommunicationErrorEventArgs>? ErrorOccurred;

    /// <summary>Opens the transport and returns its stream.</summary>
    protected abstract Task<Stream> OpenAsync(CancellationToken ct);

    /// <summary>Closes the transport; also ends a pending read.</summary>
    protected abstract void Close();

    protected abstract int SendTimeoutMs { get; }

    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        if (IsConnected)
        {
            return true;
        }

        try
        {
            _stream = await OpenAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Close();
            throw;
        }
        catch (Exception ex)
        {
            Close();
            ErrorOccurred?.Invoke(this, new CommunicationErrorEventArgs($"连接失败: {ex.Message}", ex));
            return false;
        }

        _loopCts = new CancellationTokenSource();
        Volatile.Write(ref _connected, 1);
        _loop = Task.Run(() => ReceiveLoopAsync(_stream, _loopCts.Token));
        ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Connected));
        return true;
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        var loopCts = Interlocked.Exchange(ref _loopCts, null);
        if (loopCts == null)
        {
            return;
        }

        loopCts.Cancel();
        Close();
        if (_loop != null)
        {
            try { await _loop.ConfigureAwait(false); } catch (Exception) { }
        }

        loopCts.Dispose();
        MarkDisconnected();
    }

    public async Task<bool> SendAsync(byte[] data, CancellationToken ct = default)
    {
        var stream = _stream;
        if (!IsConnected || stream == null)
        {
            return false;
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(SendTimeoutMs);
        try
        {
            await stream.WriteAsync(data, timeout.Token).ConfigureAwait(false);
            await stream.FlushAsync(timeout.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            var message = ex is OperationCanceledException ? $"发送超时({SendTimeoutMs}ms)" : $"发送失败: {ex.Message}";
            ErrorOccurred?.Invoke(this, new CommunicationErrorEventArgs(message, ex));
            return false;
        }
    }

    private async Task ReceiveLoopAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new byte[4096];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                DataReceived?.Invoke(this, new DataReceivedEventArgs(buffer.AsSpan(0, read).ToArray()));
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            ErrorOccurred?.Invoke(this, new CommunicationErrorEventArgs($"接收失败: {ex.Message}", ex));
        }
        catch (Exception)
        {
        }

        // The far end closed or the read failed: the channel is down until connected again.
        if (!ct.IsCancellationRequested)
        {
            Interlocked.Exchange(ref _loopCts, null)?.Dispose();
            Close();
            MarkDisconnected();
        }
    }

    private void MarkDisconnected()
    {
        if (Interlocked.Exchange(ref _connected, 0) == 1)
        {
            ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(ConnectionState.Disconnected));
        }
    }

    public void Dispose()
    {
        DisconnectAsync().GetAwaiter().GetResult();
        GC.SuppressFinalize(this);
    }
}
