/*
 * Drives a LoadPort over the Rorze SMIF protocol. Home, reset, open, close, map and carrier-ID
 * reads go through RunExclusiveAsync, which requires a connected transport, holds a one-permit
 * semaphore for the whole call and sets IsBusy meanwhile. EnsureSuccess turns motion results into
 * bool and raises ErrorOccurred on failure. After connect, open and close, RefreshStateAsync reads
 * the device state, copies the door flag and fires CarrierPresenceChanged only when presence
 * flips.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Device.LoadPort.Cfg;
using Plugin.Device.LoadPort.Protocols;
using SDM.Communication.Protocol;
using SDM.Core.Abstractions;
using SDM.EqpSemi.Devices;
using SDM.EqpSemi.Models;

namespace Plugin.Device.LoadPort.Devices;

/// <summary>
/// Rorze SMIF 协议 LoadPort 设备；同一时刻只执行一个 SMIF 动作。
/// </summary>
public sealed class RorzeSmifLoadPort : ILoadPort, IDisposable
{
    private readonly LoadPortCfg _config;
    private readonly AsciiLineTransport _transport;
    private readonly RorzeSmifProtocol _protocol;
    private readonly ILogService? _logger;
    /// <summary>
    /// Single-permit semaphore that serialises the actions run by RunExclusiveAsync; StopAsync and
    /// RefreshStateAsync do not take it.
    /// </summary>
    private readonly SemaphoreSlim _actionLock = new(1, 1);
    /// <summary>
    /// These flags are volatile so IsBusy, IsCarrierPresent and IsOpened can be polled from other
    /// threads while an action runs.
    /// </summary>
    private volatile bool _busy;
    private volatile bool _carrierPresent;
    private volatile bool _opened;

    public RorzeSmifLoadPort(LoadPortCfg config, AsciiLineTransport transport, ILogService? logger = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        // The protocol object receives the same transport instance, so connecting, disconnecting
        // or disposing the transport here affects it too.
        _protocol = new RorzeSmifProtocol(config, _transport, logger);
        _logger = logger;
    }

    public string DeviceId => _config.DeviceId;
    public string Name => _config.Name;
    public bool IsConnected => _transport.IsConnected;
    public bool IsBusy => _busy;
    public int SlotCount => _config.SlotCount;
    public bool IsCarrierPresent => _carrierPresent;
    public bool IsOpened => _opened;

    public event EventHandler<SemiDeviceErrorEventArgs>? ErrorOccurred;

    public event EventHandler<CarrierPresenceChangedEventArgs>? CarrierPresenceChanged;

    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        var ok = await _transport.ConnectAsync(ct).ConfigureAwait(false);
        // A failed connect is reported through ErrorOccurred with an empty error code and returned
        // as false rather than thrown.
        if (!ok)
        {
            RaiseError("通讯连接失败");
            return false;
        }
        // Initial state read: because _carrierPresent starts false, a pod already on the port
        // fires CarrierPresenceChanged here if the read succeeds.
        await RefreshStateAsync(ct).ConfigureAwait(false);
        return true;
    }

    public Task DisconnectAsync(CancellationToken ct = default)
    {
        return _transport.DisconnectAsync(ct);
    }

    public Task<bool> HomeAsync(CancellationToken ct = default)
    {
        return RunExclusiveAsync(async token =>
        {
            var result = await _protocol.HomeAsync(token).ConfigureAwait(false);
            return EnsureSuccess(result, "回原点");
        }, ct);
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        // Stop 不取动作锁，避免被正在进行的动作阻塞
        await _protocol.StopAsync(ct).ConfigureAwait(false);
        _logger?.Warn($"LoadPort {DeviceId} 已下发停止指令");
    }

    public Task<bool> ClearErrorAsync(CancellationToken ct = default)
    {
        return RunExclusiveAsync(async token =>
        {
            var result = await _protocol.ResetAsync(token).ConfigureAwait(false);
            return EnsureSuccess(result, "复位");
        }, ct);
    }

    public Task<bool> OpenAsync(CancellationToken ct = default)
    {
        return RunExclusiveAsync(async token =>
        {
            var result = await _protocol.LoadAsync(token).ConfigureAwait(false);
            if (!EnsureSuccess(result, "装载开盒"))
            {
                return false;
            }
            // Set before the refresh so the flag stays true if the state read returns null; a
            // non-null state then overwrites it with DoorOpen.
            _opened = true;
            await RefreshStateAsync(token).ConfigureAwait(false);
            return true;
        }, ct);
    }

    public Task<bool> CloseAsync(CancellationToken ct = default)
    {
        return RunExclusiveAsync(async token =>
        {
            var result = await _protocol.UnloadAsync(token).ConfigureAwait(false);
            if (!EnsureSuccess(result, "关盒卸载"))
            {
                return false;
            }
            _opened = false;
            await RefreshStateAsync(token).ConfigureAwait(false);
            return true;
        }, ct);
    }

    public Task<SlotMap> MapAsync(CancellationToken ct = default)
    {
        return RunExclusiveAsync(token => _protocol.ReadMapAsync(token), ct);
    }

    public Task<string?> ReadCarrierIdAsync(CancellationToken ct = default)
    {
        return RunExclusiveAsync(token => _protocol.ReadCarrierIdAsync(token), ct);
    }

    public async Task RefreshStateAsync(CancellationToken ct = default)
    {
        var state = await _protocol.ReadStateAsync(ct).ConfigureAwait(false);
        if (state is null)
        {
            return;
        }
        // The door flag is copied on every successful read, while presence is compared first so
        // the event fires only on a real change.
        _opened = state.DoorOpen;
        if (_carrierPresent != state.PodPresent)
        {
            _carrierPresent = state.PodPresent;
            CarrierPresenceChanged?.Invoke(
                this,
                new CarrierPresenceChangedEventArgs(DeviceId, state.PodPresent));
        }
    }

    private async Task<T> RunExclusiveAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken ct)
    {
        // The connection check throws instead of returning false, so callers such as the map node
        // see an InvalidOperationException.
        if (!IsConnected)
        {
            throw new InvalidOperationException($"LoadPort {DeviceId} 未连接，无法执行动作。");
        }
        // Waited before the try block, so a wait cancelled through ct exits without releasing a
        // permit it never took.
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

    private bool EnsureSuccess(SmifProtocolResult result, string operation)
    {
        if (result.Success)
        {
            _logger?.Info($"LoadPort {DeviceId} {operation}完成");
            return true;
        }
        // The status name becomes the error code; a Timeout result on home gives the message
        // 回原点失败：Timeout and the code Timeout.
        RaiseError($"{operation}失败：{result.Status}", result.Status.ToString());
        return false;
    }

    private void RaiseError(string message, string errorCode = "")
    {
        _logger?.Error($"LoadPort {DeviceId} {message}");
        ErrorOccurred?.Invoke(this, new SemiDeviceErrorEventArgs(DeviceId, message, errorCode));
    }

    public void Dispose()
    {
        // The transport given to the constructor is disposed here together with the lock.
        _transport.Dispose();
        _actionLock.Dispose();
    }
}
