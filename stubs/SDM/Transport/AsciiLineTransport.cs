// Stands in for the SDM SDK's ASCII line transport (SDM.Communication.Protocol.AsciiLineTransport): sends
// text as given and gathers everything received into one text buffer (CR/LF kept) that callers wait on.
using System.Text;

namespace SDM.Communication.Protocol;

public sealed class AsciiLineTransport : IDisposable
{
    private readonly ITransportChannel _channel;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly object _sync = new();
    private readonly StringBuilder _buffer = new();
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveLoop;
    private volatile bool _connected;

    public AsciiLineTransport(ITransportChannel channel)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
    }

    public bool IsConnected => _connected && _channel.IsConnected;

    /// <summary>Connects and starts receiving; false when the device cannot be reached.</summary>
    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        if (IsConnected)
        {
            return true;
        }
        await DisconnectAsync(ct).ConfigureAwait(false);
        try
        {
            await _channel.ConnectAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
        ClearBuffer();
        _connected = true;
        _receiveCts = new CancellationTokenSource();
        _receiveLoop = ReceiveLoopAsync(_receiveCts.Token);
        return true;
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        _connected = false;
        _receiveCts?.Cancel();
        _channel.Disconnect();
        if (_receiveLoop is not null)
        {
            await _receiveLoop.ConfigureAwait(false);
        }
        _receiveCts?.Dispose();
        _receiveCts = null;
        _receiveLoop = null;
    }

    /// <summary>Sends the text as given (no terminator added); false when not connected or the write fails.</summary>
    public async Task<bool> SendAsync(string text, CancellationToken ct = default)
    {
        if (!IsConnected)
        {
            return false;
        }
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _channel.WriteAsync(Encoding.ASCII.GetBytes(text), ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            _connected = false;
            return false;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Drops everything received so far.</summary>
    public void ClearBuffer()
    {
        lock (_sync)
        {
            _buffer.Clear();
        }
    }

    /// <summary>Waits until the predicate holds on the received text and returns that text; null on timeout.</summary>
    public async Task<string?> WaitForAsync(Func<string, bool> predicate, TimeSpan timeout, CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            Task changed;
            lock (_sync)
            {
                var text = _buffer.ToString();
                if (predicate(text))
                {
                    return text;
                }
                changed = _changed.Task;
            }
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return null;
            }
            try
            {
                await changed.WaitAsync(remaining, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
            }
        }
    }

    /// <summary>Clears the buffer, sends the text and waits for the reply; null when the send fails or on timeout.</summary>
    public async Task<string?> RequestAsync(string text, Func<string, bool> predicate, TimeSpan timeout, CancellationToken ct = default)
    {
        ClearBuffer();
        if (!await SendAsync(text, ct).ConfigureAwait(false))
        {
            return null;
        }
        return await WaitForAsync(predicate, timeout, ct).ConfigureAwait(false);
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var chunk = new byte[4096];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var read = await _channel.ReadAsync(chunk, ct).ConfigureAwait(false);
                if (read <= 0)
                {
                    break;
                }
                lock (_sync)
                {
                    _buffer.Append(Encoding.ASCII.GetString(chunk, 0, read));
                    var changed = _changed;
                    _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    changed.TrySetResult();
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
        _connected = false;
    }

    public void Dispose()
    {
        _connected = false;
        _receiveCts?.Cancel();
        _channel.Dispose();
        _sendLock.Dispose();
    }
}
