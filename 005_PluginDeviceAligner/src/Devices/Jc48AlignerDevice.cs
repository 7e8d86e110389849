/*
 * Drives a JC48 aligner over a line-based transport by turning each IAligner call into one or more
 * calls on Jc48AlignerProtocol. Each setting or motion call except StopAsync goes through
 * RunExclusiveAsync, which checks the connection and holds a one-slot semaphore, so only one of
 * them runs at a time. Each protocol result passes through EnsureSuccess, which logs success, or
 * raises ErrorOccurred and returns false. The wafer flag is tracked locally from vacuum results,
 * and the transport must be connected before any action, or it throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Device.Aligner.Cfg;
using Plugin.Device.Aligner.Protocols;
using SDM.Communication.Protocol;
using SDM.Core.Abstractions;
using SDM.EqpSemi.Devices;
using SDM.EqpSemi.Models;

namespace Plugin.Device.Aligner.Devices;

public sealed class Jc48AlignerDevice : IAligner, IDisposable
{
    private readonly AlignerCfg _config;
    private readonly AsciiLineTransport _transport;
    private readonly Jc48AlignerProtocol _protocol;
    private readonly ILogService? _logger;
    /// <summary>
    /// One-slot lock shared by every exclusive action; StopAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _actionLock = new(1, 1);
    /// <summary>
    /// Volatile so that reads of IsBusy from another thread see the latest value; it is true only
    /// while the action lock is held.
    /// </summary>
    private volatile bool _busy;
    /// <summary>
    /// Set only from vacuum results in GripAsync and ReleaseAsync, not read back from the device.
    /// </summary>
    private volatile bool _hasWafer;

    public Jc48AlignerDevice(AlignerCfg config, AsciiLineTransport transport, ILogService? logger = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _protocol = new Jc48AlignerProtocol(config, _transport, logger);
        _logger = logger;
    }

    public string DeviceId => _config.DeviceId;

    public string Name => _config.Name;

    public bool IsConnected => _transport.IsConnected;

    public bool IsBusy => _busy;

    public bool HasWafer => _hasWafer;

    public event EventHandler<SemiDeviceErrorEventArgs>? ErrorOccurred;

    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        var ok = await _transport.ConnectAsync(ct).ConfigureAwait(false);
        if (!ok)
        {
            // A failed connect raises ErrorOccurred with an empty error code and returns false
            // rather than throwing.
            RaiseError("通讯连接失败");
        }
        return ok;
    }

    public Task DisconnectAsync(CancellationToken ct = default) => _transport.DisconnectAsync(ct);

    public Task<bool> HomeAsync(CancellationToken ct = default) =>
        RunExclusiveAsync(async token =>
        {
            var result = await _protocol.HomeAsync(token).ConfigureAwait(false);
            return EnsureSuccess(result, "回零");
        }, ct);

    /// <summary>
    /// Not routed through RunExclusiveAsync: it neither checks the connection nor waits for the
    /// action lock, so it can be sent while another action holds the lock.
    /// </summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        await _protocol.StopAsync(ct).ConfigureAwait(false);
        _logger?.Warn($"对中台 {DeviceId} 已下发停止指令");
    }

    public Task<bool> ClearErrorAsync(CancellationToken ct = default) =>
        RunExclusiveAsync(async token => EnsureSuccess(await _protocol.ClearErrorAsync(token).ConfigureAwait(false), "清错"), ct);

    public Task<bool> SetWaferSizeAsync(WaferSize size, CancellationToken ct = default)
    {
        // The size is mapped to inches before the lock or connection check, so an unsupported size
        // throws ArgumentOutOfRangeException even when disconnected; for example Inch200 becomes
        // 8.
        var sizeInch = size switch
        {
            _ when size == WaferSize.Inch200 => 8,
            _ when size == WaferSize.Inch300 => 12,
            _ when size == WaferSize.Inch150 => 6,
            _ => throw new ArgumentOutOfRangeException(nameof(size), size, "JC48 对中台仅支持 6/8/12 英寸晶圆。")
        };
        return RunExclusiveAsync(async token =>
        {
            var result = await _protocol.SetWaferSizeAsync(sizeInch, token).ConfigureAwait(false);
            return EnsureSuccess(result, $"设置晶圆尺寸 {sizeInch} 英寸");
        }, ct);
    }

    public Task<bool> AlignAsync(double targetAngleDeg, CancellationToken ct = default)
    {
        // The steps run in order inside one lock hold, and the first failed step returns false
        // without sending the later ones; with PrepareSpindleBeforeAlign false, only the angle and
        // align commands are sent.
        return RunExclusiveAsync(async token =>
        {
            var angleResult = await _protocol.SetAlignAngleAsync(targetAngleDeg, token).ConfigureAwait(false);
            if (!EnsureSuccess(angleResult, $"设置对中角 {targetAngleDeg} 度"))
            {
                return false;
            }

            if (_config.Jc48.PrepareSpindleBeforeAlign)
            {
                var spindleResult = await _protocol.MoveSpindleToAlignReadyAsync(token).ConfigureAwait(false);
                if (!EnsureSuccess(spindleResult, "芯轴移至待校准位"))
                {
                    return false;
                }
            }

            var alignResult = await _protocol.AlignAsync(token).ConfigureAwait(false);
            return EnsureSuccess(alignResult, "对中");
        }, ct);
    }

    public Task<bool> GripAsync(CancellationToken ct = default)
    {
        return RunExclusiveAsync(async token =>
        {
            var result = await _protocol.VacOnAsync(token).ConfigureAwait(false);
            if (!EnsureSuccess(result, "真空吸附"))
            {
                return false;
            }
            // Only a successful vacuum-on sets the flag, and the current flag is not checked
            // first.
            _hasWafer = true;
            return true;
        }, ct);
    }

    public Task<bool> ReleaseAsync(CancellationToken ct = default)
    {
        return RunExclusiveAsync(async token =>
        {
            var result = await _protocol.VacOffAsync(token).ConfigureAwait(false);
            if (!EnsureSuccess(result, "释放吸附"))
            {
                return false;
            }
            _hasWafer = false;
            return true;
        }, ct);
    }

    public Task<bool> MoveToWaitPositionAsync(CancellationToken ct = default) =>
        RunExclusiveAsync(async token =>
        {
            var result = await _protocol.MoveToWaitPositionAsync(token).ConfigureAwait(false);
            return EnsureSuccess(result, "移动到待料位");
        }, ct);

    public Task<bool> MoveToAlignPositionAsync(CancellationToken ct = default) =>
        RunExclusiveAsync(async token =>
        {
            var result = await _protocol.MoveToAlignPositionAsync(token).ConfigureAwait(false);
            return EnsureSuccess(result, "移动到校准位");
        }, ct);

    /// <summary>
    /// The connection is checked before waiting, so a disconnected device throws at once instead of
    /// queueing. If WaitAsync is cancelled, the lock was never taken and busy is untouched;
    /// otherwise finally clears busy and releases the lock even when the action throws.
    /// </summary>
    private async Task<T> RunExclusiveAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken ct)
    {
        if (!IsConnected)
        {
            throw new InvalidOperationException($"对中台 {DeviceId} 未连接，无法执行动作。");
        }

        await _actionLock.WaitAsync(ct).ConfigureAwait(false);
        _busy = true;
        try
        {
            return await action(ct).ConfigureAwait(false);
        }
        finally
        {
            _busy = false;
            _actionLock.Release();
        }
    }

    /// <summary>
    /// On failure the message joins the operation name with the result detail, and the status enum
    /// name becomes the error code; for example, Timeout gives the code "Timeout".
    /// </summary>
    private bool EnsureSuccess(AlignerProtocolResult result, string operation)
    {
        if (result.Success)
        {
            _logger?.Info($"对中台 {DeviceId} {operation}完成");
            return true;
        }

        RaiseError($"{operation}失败：{result.Detail}", result.Status.ToString());
        return false;
    }

    private void RaiseError(string message, string errorCode = "")
    {
        _logger?.Error($"对中台 {DeviceId} {message}");
        ErrorOccurred?.Invoke(this, new SemiDeviceErrorEventArgs(DeviceId, message, errorCode));
    }

    /// <summary>
    /// The transport passed to the constructor is disposed here as well, so this device owns it.
    /// </summary>
    public void Dispose()
    {
        _transport.Dispose();
        _actionLock.Dispose();
    }
}
