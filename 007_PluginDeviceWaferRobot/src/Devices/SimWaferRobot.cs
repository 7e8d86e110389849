/*
 * Simulates a wafer transfer robot in memory: the connection is a flag, each motion is a timed
 * delay, and arm occupancy is a dictionary that pick and place flip. Motion calls go through
 * RunAsync, which throws when not connected, serializes actions with a semaphore, sets the busy
 * flag and waits SimActionDelayMs before running the action body. Pick and place check occupancy
 * before changing it; a pick onto a loaded arm or a place from an empty arm raises ErrorOccurred
 * and returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Device.WaferRobot.Cfg;
using SDM.Core.Abstractions;
using SDM.EqpSemi.Devices;
using SDM.EqpSemi.Models;

namespace Plugin.Device.WaferRobot.Devices;

/// <summary>
/// 仿真 Wafer 搬送机械手。仅维护状态，不依赖硬件。
/// 用于无机台场景下跑通取放片/扫片/回零全链路。
/// </summary>
public sealed class SimWaferRobot : IWaferRobot
{
    private readonly WaferRobotCfg _config;
    private readonly ILogService? _logger;
    private readonly SemaphoreSlim _actionLock = new(1, 1);
    private readonly Dictionary<RobotArm, bool> _armOccupied = new()
    {
        [RobotArm.Upper] = false,
        [RobotArm.Lower] = false
    };
    /// <summary>
    /// Set only by ConnectAsync and DisconnectAsync and read by RunAsync.
    /// </summary>
    private volatile bool _connected;
    private volatile bool _busy;
    private int _speedPercent;

    /// <summary>
    /// 初始化仿真机械手。
    /// </summary>
    public SimWaferRobot(WaferRobotCfg config, ILogService? logger = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger;
        _speedPercent = config.DefaultSpeedPercent;
    }

    /// <inheritdoc />
    public string DeviceId => _config.DeviceId;

    /// <inheritdoc />
    public string Name => _config.Name;

    /// <inheritdoc />
    public bool IsConnected => _connected;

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
            return _armOccupied.TryGetValue(arm, out var occupied) && occupied;
        }
    }

    /// <inheritdoc />
    public Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        // Always succeeds, with no delay. Arm occupancy is never reset, so wafers stay on the arms
        // across a disconnect and reconnect.
        _connected = true;
        _logger?.Info($"仿真机械手 {DeviceId} 已连接");
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public Task DisconnectAsync(CancellationToken ct = default)
    {
        _connected = false;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<bool> HomeAsync(CancellationToken ct = default)
    {
        // Homing only runs the standard delay and succeeds.
        return RunAsync("回零", _ => Task.FromResult(true), ct);
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken ct = default)
    {
        // Takes no lock and does no connection check; it does not interrupt an action in progress.
        _logger?.Info($"仿真机械手 {DeviceId} 停止");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task<bool> ClearErrorAsync(CancellationToken ct = default)
    {
        // Returns true at once, even when not connected, and leaves arm state untouched.
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public Task<bool> SetSpeedAsync(int speedPercent, CancellationToken ct = default)
    {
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
        // Throws from the call itself, before any task or connection check.
        ValidateArm(arm);
        return RunAsync($"从 {stationId}/Slot{slotNumber} 取片", _ =>
        {
            // The check runs inside the lock after the delay. With two queued picks on one arm,
            // the first succeeds and the second finds a wafer and fails.
            if (HasWafer(arm))
            {
                RaiseError($"取片失败：{arm} 臂上已有片");
                return Task.FromResult(false);
            }
            SetArmOccupied(arm, true);
            return Task.FromResult(true);
        }, ct);
    }

    /// <inheritdoc />
    public Task<bool> PlaceAsync(string stationId, int slotNumber, RobotArm arm, CancellationToken ct = default)
    {
        ValidateArm(arm);
        return RunAsync($"向 {stationId}/Slot{slotNumber} 放片", _ =>
        {
            // Right after connecting, a place on Upper fails until a pick on Upper has succeeded.
            if (!HasWafer(arm))
            {
                RaiseError($"放片失败：{arm} 臂上无片");
                return Task.FromResult(false);
            }
            SetArmOccupied(arm, false);
            return Task.FromResult(true);
        }, ct);
    }

    /// <inheritdoc />
    public Task<SlotMap> MapAsync(string stationId, CancellationToken ct = default)
    {
        var station = _config.Stations.FirstOrDefault(s =>
            string.Equals(s.StationId, stationId, StringComparison.OrdinalIgnoreCase));
        // An unknown station gives null, and null > 0 is false, so this falls back to 25; a
        // SlotCount of 0 also gives 25, while a SlotCount of 13 gives 13 codes.
        var slotCount = station?.SlotCount > 0 ? station.SlotCount : 25;
        return RunAsync($"扫片 {stationId}", _ =>
        {
            // Every slot gets code 1; SlotMap.FromRobotMapResult decides how that code is read.
            var codes = Enumerable.Repeat(1, slotCount).ToArray();
            return Task.FromResult(SlotMap.FromRobotMapResult(codes));
        }, ct);
    }

    /// <inheritdoc />
    public Task<bool> MoveToStationAsync(string stationId, CancellationToken ct = default)
    {
        // The station ID is not looked up, so any string succeeds.
        return RunAsync($"移动到 {stationId}", _ => Task.FromResult(true), ct);
    }

    /// <inheritdoc />
    public Task<bool> MoveToSafeAsync(CancellationToken ct = default)
    {
        // Here the safe move is only a delay, not a homing.
        return RunAsync("退回安全位", _ => Task.FromResult(true), ct);
    }

    private async Task<T> RunAsync<T>(
        string operation,
        Func<CancellationToken, Task<T>> action,
        CancellationToken ct)
    {
        if (!_connected)
        {
            throw new InvalidOperationException($"仿真机械手 {DeviceId} 未连接，无法执行动作。");
        }

        await _actionLock.WaitAsync(ct).ConfigureAwait(false);
        _busy = true;
        try
        {
            // The delay runs inside the lock, so three queued actions take about 3 × 200 ms = 600
            // ms. Cancelling during the delay throws, and the finally block still releases the
            // lock.
            await Task.Delay(_config.SimActionDelayMs, ct).ConfigureAwait(false);

            var result = await action(ct).ConfigureAwait(false);
            // Logged even when the action returned false.
            _logger?.Debug($"仿真机械手 {DeviceId} {operation}完成");
            return result;
        }
        finally
        {
            _busy = false;
            _actionLock.Release();
        }
    }

    private void ValidateArm(RobotArm arm)
    {
        if (arm == RobotArm.None)
        {
            throw new ArgumentException("取放动作必须指定手臂。", nameof(arm));
        }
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

    private void RaiseError(string message)
    {
        _logger?.Error($"仿真机械手 {DeviceId} {message}");
        // The error code is always empty in simulation.
        ErrorOccurred?.Invoke(this, new SemiDeviceErrorEventArgs(DeviceId, message, ""));
    }
}
