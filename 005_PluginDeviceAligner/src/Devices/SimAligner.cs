/*
 * Simulates an aligner in memory, with the connection, busy and wafer states held as plain fields.
 * Each motion waits SimActionDelayMs under a one-slot lock before reporting success. Grip and
 * release check the wafer flag first and raise ErrorOccurred instead of acting when the wafer is
 * already in the requested state. The other lock-guarded actions succeed once connected, unless
 * cancelled, and ClearErrorAsync and StopAsync need no connection.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Device.Aligner.Cfg;
using SDM.Core.Abstractions;
using SDM.EqpSemi.Devices;
using SDM.EqpSemi.Models;

namespace Plugin.Device.Aligner.Devices;

public sealed class SimAligner : IAligner
{
    private readonly AlignerCfg _config;
    private readonly ILogService? _logger;
    private readonly SemaphoreSlim _actionLock = new(1, 1);
    private volatile bool _connected;
    private volatile bool _busy;
    private volatile bool _hasWafer;

    public SimAligner(AlignerCfg config, ILogService? logger = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger;
    }

    public string DeviceId => _config.DeviceId;

    public string Name => _config.Name;

    public bool IsConnected => _connected;

    public bool IsBusy => _busy;

    public bool HasWafer => _hasWafer;

    public event EventHandler<SemiDeviceErrorEventArgs>? ErrorOccurred;

    public Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        _connected = true;
        _logger?.Info($"仿真对中台 {DeviceId} 已连接");
        return Task.FromResult(true);
    }

    public Task DisconnectAsync(CancellationToken ct = default)
    {
        _connected = false;
        return Task.CompletedTask;
    }

    public Task<bool> HomeAsync(CancellationToken ct = default) => RunAsync("回零", true, ct);

    public Task StopAsync(CancellationToken ct = default)
    {
        _logger?.Info($"仿真对中台 {DeviceId} 停止");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns true without a connection check, lock or delay.
    /// </summary>
    public Task<bool> ClearErrorAsync(CancellationToken ct = default) => Task.FromResult(true);

    public Task<bool> SetWaferSizeAsync(WaferSize size, CancellationToken ct = default) => RunAsync($"设置晶圆尺寸 {size}", true, ct);

    public Task<bool> AlignAsync(double targetAngleDeg, CancellationToken ct = default)
    {
        // Both ends are allowed, and this check runs before the connection check: 360 passes,
        // while 360.5 or -1 throws.
        if (targetAngleDeg < 0 || targetAngleDeg > 360)
        {
            throw new ArgumentOutOfRangeException(nameof(targetAngleDeg), targetAngleDeg, "对中角度必须在 0-360 度范围内。");
        }
        return RunAsync($"对中至 {targetAngleDeg} 度", true, ct);
    }

    public async Task<bool> GripAsync(CancellationToken ct = default)
    {
        // Already holding a wafer is reported as an error and returns false without taking the
        // lock or waiting the delay.
        if (_hasWafer)
        {
            RaiseError("吸附失败：台面上已有片");
            return false;
        }
        return await RunAsync("真空吸附", true, ct, () => _hasWafer = true).ConfigureAwait(false);
    }

    public async Task<bool> ReleaseAsync(CancellationToken ct = default)
    {
        if (!_hasWafer)
        {
            RaiseError("释放失败：台面上无片");
            return false;
        }
        return await RunAsync("释放吸附", true, ct, () => _hasWafer = false).ConfigureAwait(false);
    }

    private void RaiseError(string message)
    {
        _logger?.Error($"仿真对中台 {DeviceId} {message}");
        ErrorOccurred?.Invoke(this, new SemiDeviceErrorEventArgs(DeviceId, message, ""));
    }

    /// <summary>
    /// The result flag decides the return value and whether onSuccess runs, and every caller here
    /// passes true. Cancelling during the delay throws OperationCanceledException and skips
    /// onSuccess, and finally still clears busy and releases the lock.
    /// </summary>
    private async Task<bool> RunAsync(string operation, bool result, CancellationToken ct, Action? onSuccess = null)
    {
        if (!_connected)
        {
            throw new InvalidOperationException($"仿真对中台 {DeviceId} 未连接，无法执行动作。");
        }

        await _actionLock.WaitAsync(ct).ConfigureAwait(false);
        _busy = true;
        try
        {
            await Task.Delay(_config.SimActionDelayMs, ct).ConfigureAwait(false);
            if (result)
            {
                onSuccess?.Invoke();
            }
            _logger?.Debug($"仿真对中台 {DeviceId} {operation}完成");
            return result;
        }
        finally
        {
            _busy = false;
            _actionLock.Release();
        }
    }
}
