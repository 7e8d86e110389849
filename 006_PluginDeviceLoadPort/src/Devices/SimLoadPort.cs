/*
 * Simulates a LoadPort in memory. Connect sets a flag and marks a carrier present, and each action
 * waits SimActionDelayMs inside RunAsync under a one-permit lock before changing the door and
 * presence flags. Callers move carriers in and out with SetCarrierPresent, which closes the door
 * on removal and raises CarrierPresenceChanged. The slot map and carrier ID come from LoadPortCfg
 * values.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Device.LoadPort.Cfg;
using Plugin.Device.LoadPort.Protocols;
using SDM.Core.Abstractions;
using SDM.EqpSemi.Devices;
using SDM.EqpSemi.Models;

namespace Plugin.Device.LoadPort.Devices;

/// <summary>
/// 仿真 LoadPort 设备：状态机推进动作，无真实通讯；支持载具在位、扫片、载具 ID 的设定。
/// </summary>
public sealed class SimLoadPort : ILoadPort
{
    private readonly LoadPortCfg _config;
    private readonly ILogService? _logger;
    private readonly SemaphoreSlim _actionLock = new(1, 1);
    private volatile bool _connected;
    private volatile bool _busy;
    private volatile bool _carrierPresent;
    private volatile bool _opened;

    public SimLoadPort(LoadPortCfg config, ILogService? logger = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger;
    }

    public string DeviceId => _config.DeviceId;
    public string Name => _config.Name;
    public bool IsConnected => _connected;
    public bool IsBusy => _busy;
    public int SlotCount => _config.SlotCount;
    public bool IsCarrierPresent => _carrierPresent;
    public bool IsOpened => _opened;

    public event EventHandler<SemiDeviceErrorEventArgs>? ErrorOccurred;

    public event EventHandler<CarrierPresenceChangedEventArgs>? CarrierPresenceChanged;

    public Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        _connected = true;
        // Connecting always reports a carrier on the port; the event fires only if one was not
        // already present.
        SetCarrierPresent(true);
        _logger?.Info($"仿真 LoadPort {DeviceId} 已连接");
        return Task.FromResult(true);
    }

    public Task DisconnectAsync(CancellationToken ct = default)
    {
        _connected = false;
        return Task.CompletedTask;
    }

    public Task<bool> HomeAsync(CancellationToken ct = default)
    {
        return RunAsync("回原点", _ => true, ct);
    }

    public Task StopAsync(CancellationToken ct = default)
    {
        _logger?.Info($"仿真 LoadPort {DeviceId} 停止");
        return Task.CompletedTask;
    }

    public Task<bool> ClearErrorAsync(CancellationToken ct = default)
    {
        // Returns true at once, without the connection check or the lock that RunAsync applies.
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(CancellationToken ct = default)
    {
        return RunAsync("装载开盒", _ =>
        {
            // Opening with no carrier raises ErrorOccurred and returns false instead of throwing.
            if (!_carrierPresent)
            {
                RaiseError("开盒失败：载具不在位");
                return false;
            }
            _opened = true;
            return true;
        }, ct);
    }

    public Task<bool> CloseAsync(CancellationToken ct = default)
    {
        return RunAsync("关盒卸载", _ =>
        {
            _opened = false;
            return true;
        }, ct);
    }

    public Task<SlotMap> MapAsync(CancellationToken ct = default)
    {
        return RunAsync("扫片", _ =>
        {
            // Mapping a closed port throws, which LoadPortMapNode turns into a failure result.
            if (!_opened)
            {
                throw new InvalidOperationException($"仿真 LoadPort {DeviceId} 未开盒，无法扫片。");
            }
            // An empty pattern means every slot holds a wafer: with SlotCount 25 it becomes a
            // string of 25 '1' characters, passed with SlotCount to the shared parser.
            var pattern = string.IsNullOrEmpty(_config.SimMapPattern)
                ? new string('1', _config.SlotCount)
                : _config.SimMapPattern;
            return RorzeSmifProtocol.ParseMapString(pattern, _config.SlotCount);
        }, ct);
    }

    public Task<string?> ReadCarrierIdAsync(CancellationToken ct = default)
    {
        // Returns null when no carrier is present, which the read-ID node reports as a failure.
        return RunAsync("读载具ID", _ => _carrierPresent ? _config.SimCarrierId : null, ct);
    }

    /// <summary>
    /// 仿真设定：模拟载具进出 LoadPort。
    /// </summary>
    public void SetCarrierPresent(bool present)
    {
        if (_carrierPresent == present)
        {
            return;
        }
        _carrierPresent = present;
        // Removing the carrier also closes the door, so an empty port does not report itself as
        // open.
        if (!present)
        {
            _opened = false;
        }
        CarrierPresenceChanged?.Invoke(this, new CarrierPresenceChangedEventArgs(DeviceId, present));
    }

    private async Task<T> RunAsync<T>(string operation, Func<CancellationToken, T> action, CancellationToken ct)
    {
        if (!_connected)
        {
            throw new InvalidOperationException($"仿真 LoadPort {DeviceId} 未连接，无法执行动作。");
        }
        // Acquired before the try block, so a cancelled wait does not release a permit it never
        // took.
        await _actionLock.WaitAsync(ct).ConfigureAwait(false);
        _busy = true;
        try
        {
            // The delay keeps IsBusy true for the simulated action time (200 ms by default);
            // cancelling during it skips the action, and finally still frees the lock.
            await Task.Delay(_config.SimActionDelayMs, ct).ConfigureAwait(false);
            var result = action(ct);
            _logger?.Debug($"仿真 LoadPort {DeviceId} {operation}完成");
            return result;
        }
        finally
        {
            _busy = false;
            _actionLock.Release();
        }
    }

    private void RaiseError(string message)
    {
        _logger?.Error($"仿真 LoadPort {DeviceId} {message}");
        ErrorOccurred?.Invoke(this, new SemiDeviceErrorEventArgs(DeviceId, message));
    }
}
