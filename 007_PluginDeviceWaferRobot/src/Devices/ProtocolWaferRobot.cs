/*
 * Drives a real wafer transfer robot by handing each motion to the JEL ASCII protocol object built
 * over the supplied line transport. It also keeps local state that the protocol does not report:
 * which arm holds a wafer, the current speed and a busy flag. Home, ClearError, Pick, Place, Map
 * and MoveToStation all go through RunExclusiveAsync, which refuses to run while the transport is
 * disconnected and lets only one action run at a time. Home, pick, place and move results pass
 * through EnsureSuccess, which logs success or raises ErrorOccurred with the protocol status.
 * Dispose also disposes the transport passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Device.WaferRobot.Cfg;
using Plugin.Device.WaferRobot.Protocols;
using Plugin.Device.WaferRobot.Protocols.Jel;
using SDM.Communication.Protocol;
using SDM.Core.Abstractions;
using SDM.EqpSemi.Devices;
using SDM.EqpSemi.Models;

namespace Plugin.Device.WaferRobot.Devices;

/// <summary>
/// 基于 JEL-2214 协议的真实 Wafer 搬送机械手设备。
/// </summary>
public sealed class ProtocolWaferRobot : IWaferRobot, IDisposable
{
    private readonly WaferRobotCfg _config;
    private readonly AsciiLineTransport _transport;
    private readonly JelAsciiWaferRobotProtocol _protocol;
    private readonly ILogService? _logger;
    /// <summary>
    /// Single-slot semaphore that serializes actions; StopAsync never takes it, so a stop can be
    /// sent while another action holds it.
    /// </summary>
    private readonly SemaphoreSlim _actionLock = new(1, 1);
    /// <summary>
    /// Wafer presence per arm, set to true only after a successful pick and to false only after a
    /// successful place; it is never read from the hardware, so every new instance starts with both
    /// arms empty; guarded by locking on the dictionary itself.
    /// </summary>
    private readonly Dictionary<RobotArm, bool> _armOccupied = new()
    {
        [RobotArm.Upper] = false,
        [RobotArm.Lower] = false
    };
    /// <summary>
    /// Volatile so that IsBusy readers on other threads see the value that RunExclusiveAsync sets
    /// and clears.
    /// </summary>
    private volatile bool _busy;
    /// <summary>
    /// Starts at DefaultSpeedPercent (20 by default) and changes only through SetSpeedAsync; of the
    /// calls here, only HomeAsync passes it to the protocol.
    /// </summary>
    private int _speedPercent;

    /// <summary>
    /// 初始化协议机械手设备。
    /// </summary>
    public ProtocolWaferRobot(WaferRobotCfg config, AsciiLineTransport transport, ILogService? logger = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        // The protocol shares this same transport instance, so connecting or disconnecting here
        // also affects what the protocol can send.
        _protocol = new JelAsciiWaferRobotProtocol(config, transport, logger);
        _logger = logger;
        _speedPercent = config.DefaultSpeedPercent;
    }

    /// <inheritdoc />
    public string DeviceId => _config.DeviceId;

    /// <inheritdoc />
    public string Name => _config.Name;

    /// <inheritdoc />
    public bool IsConnected => _transport.IsConnected;

    /// <inheritdoc />
    public bool IsBusy => _busy;

    /// <inheritdoc />
    public int ArmCount => _config.ArmCount;

    /// <inheritdoc />
    public int SpeedPercent => _speedPercent;

    /// <inheritdoc />
    public event EventHandler<SemiDeviceErrorEventArgs>? ErrorOccurred;

    /// <inheritdoc />
    public bool HasWafer(RobotArm arm)
    {
        lock (_armOccupied)
        {
            // RobotArm.None, or any arm without an entry, reports false rather than throwing.
            return _armOccupied.TryGetValue(arm, out var occupied) && occupied;
        }
    }

    /// <inheritdoc />
    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        // A failed connect is not thrown; the false result also raises ErrorOccurred so
        // subscribers are notified.
        var ok = await _transport.ConnectAsync(ct).ConfigureAwait(false);
        if (!ok)
        {
            RaiseError("通讯连接失败");
        }
        return ok;
    }

    /// <inheritdoc />
    public Task DisconnectAsync(CancellationToken ct = default) => _transport.DisconnectAsync(ct);

    /// <inheritdoc />
    public Task<bool> HomeAsync(CancellationToken ct = default)
    {
        return RunExclusiveAsync(async token =>
        {
            // Speed is read only after the lock is acquired, so a SetSpeedAsync issued while this
            // call was waiting still applies.
            var result = await _protocol.HomeAsync(_speedPercent, token).ConfigureAwait(false);
            return EnsureSuccess(result, "回零");
        }, ct);
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken ct = default)
    {
        // Runs outside RunExclusiveAsync: it skips the lock wait and the connection check and
        // leaves the busy flag alone, so it can reach the robot while another action is running.
        await _protocol.StopAsync(ct).ConfigureAwait(false);
        _logger?.Warn($"机械手 {DeviceId} 已下发停止指令");
    }

    /// <inheritdoc />
    public Task<bool> ClearErrorAsync(CancellationToken ct = default)
    {
        return RunExclusiveAsync(token => _protocol.ClearErrorAsync(token), ct);
    }

    /// <inheritdoc />
    public Task<bool> SetSpeedAsync(int speedPercent, CancellationToken ct = default)
    {
        // Only validates and stores the value; nothing is sent and no connection is needed. For
        // example, 0 or 101 throws and 100 is accepted.
        if (speedPercent is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(speedPercent), speedPercent, "速度百分比必须在 1-100 范围内。");
        }

        _speedPercent = speedPercent;
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public Task<bool> PickAsync(string stationId, int slotNumber, RobotArm arm, CancellationToken ct = default)
    {
        // Station lookup and arm validation run before the task is created, so an unknown station
        // or a bad arm throws from the call itself rather than from the returned task.
        var station = ResolveStation(stationId);
        ValidateArm(arm);
        return RunExclusiveAsync(async token =>
        {
            var result = await _protocol.PickAsync(station, slotNumber, arm, token).ConfigureAwait(false);
            if (!EnsureSuccess(result, $"从 {stationId}/Slot{slotNumber} 取片"))
            {
                return false;
            }
            // Occupancy changes only after the protocol reports success; a failure leaves the arm
            // state as it was. There is no check here for a wafer already on the arm.
            SetArmOccupied(arm, true);
            return true;
        }, ct);
    }

    /// <inheritdoc />
    public Task<bool> PlaceAsync(string stationId, int slotNumber, RobotArm arm, CancellationToken ct = default)
    {
        var station = ResolveStation(stationId);
        ValidateArm(arm);
        return RunExclusiveAsync(async token =>
        {
            var result = await _protocol.PlaceAsync(station, slotNumber, arm, token).ConfigureAwait(false);
            if (!EnsureSuccess(result, $"向 {stationId}/Slot{slotNumber} 放片"))
            {
                return false;
            }
            // After a successful place the arm is marked empty; a failed place leaves it marked
            // occupied.
            SetArmOccupied(arm, false);
            return true;
        }, ct);
    }

    /// <inheritdoc />
    public Task<SlotMap> MapAsync(string stationId, CancellationToken ct = default)
    {
        var station = ResolveStation(stationId);
        // The map result is returned as is, with no EnsureSuccess, so no success log or
        // ErrorOccurred comes from here.
        return RunExclusiveAsync(token => _protocol.MapAsync(station, token), ct);
    }

    /// <inheritdoc />
    public Task<bool> MoveToStationAsync(string stationId, CancellationToken ct = default)
    {
        var station = ResolveStation(stationId);
        return RunExclusiveAsync(async token =>
        {
            // The move always uses the Upper arm, whatever the arm count or occupancy.
            var result = await _protocol.MoveToStationAsync(station, RobotArm.Upper, token).ConfigureAwait(false);
            return EnsureSuccess(result, $"移动到 {stationId} 待命位");
        }, ct);
    }

    /// <inheritdoc />
    public Task<bool> MoveToSafeAsync(CancellationToken ct = default)
    {
        // The safe position is reached by homing, so this takes the lock and uses the current
        // speed.
        return HomeAsync(ct);
    }

    private async Task<T> RunExclusiveAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken ct)
    {
        // Checked before waiting on the lock. Not being connected throws, while a protocol failure
        // only returns false.
        if (!IsConnected)
        {
            throw new InvalidOperationException($"机械手 {DeviceId} 未连接，无法执行动作。");
        }

        // If cancelled while waiting, this throws before the busy flag is set, and the finally
        // block is never entered, so nothing is released.
        await _actionLock.WaitAsync(ct).ConfigureAwait(false);
        _busy = true;
        try
        {
            // The same token reaches the action, so cancellation also reaches the protocol call.
            return await action(ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the action throws, so a failed action cannot block the ones after it.
            _busy = false;
            _actionLock.Release();
        }
    }

    /// <summary>
    /// 统一处理机械手动作结果；执行失败时上报错误事件并返回 false。
    /// </summary>
    private bool EnsureSuccess(RobotProtocolResult result, string operation)
    {
        if (result.Success)
        {
            _logger?.Info($"机械手 {DeviceId} {operation}完成");
            return true;
        }

        // The status appears in the message and, as a string, as the event's error code.
        RaiseError($"{operation}失败：{result.Status}", result.Status.ToString());
        return false;
    }

    private Cfg.RobotStationCfg ResolveStation(string stationId)
    {
        // Matching ignores case, so "port1" matches a configured "PORT1". When IDs are duplicated,
        // the first entry wins; no match throws.
        return _config.Stations.FirstOrDefault(s =>
                   string.Equals(s.StationId, stationId, StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException(
                   $"机械手 {DeviceId} 未配置工位 {stationId}，请检查 Device:WaferRobot 配置。");
    }

    private void ValidateArm(RobotArm arm)
    {
        if (arm == RobotArm.None)
        {
            throw new ArgumentException("取放动作必须指定手臂。", nameof(arm));
        }
        // With ArmCount 1, Lower is rejected; Upper is always allowed, and ArmCount 2 allows both
        // arms.
        if (arm == RobotArm.Lower && _config.ArmCount < 2)
        {
            throw new ArgumentException($"机械手 {DeviceId} 为单臂机型，不存在下臂。", nameof(arm));
        }
    }

    private void SetArmOccupied(RobotArm arm, bool occupied)
    {
        lock (_armOccupied)
        {
            _armOccupied[arm] = occupied;
        }
    }

    private void RaiseError(string message, string errorCode = "")
    {
        _logger?.Error($"机械手 {DeviceId} {message}");
        // Handlers run synchronously on the calling thread; when raised from an action, this
        // happens while the action lock is still held.
        ErrorOccurred?.Invoke(this, new SemiDeviceErrorEventArgs(DeviceId, message, errorCode));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The transport given to the constructor is disposed here, so this robot owns it.
        _transport.Dispose();
        _actionLock.Dispose();
    }
}
