// Stands in for the SDM semiconductor equipment device contracts (SDM.EqpSemi.Devices): the device
// interfaces the plug-ins implement, their event args, and the registry base they build on.
using SDM.EqpSemi.Models;

namespace SDM.EqpSemi.Devices;

/// <summary>What every equipment device offers.</summary>
public interface ISemiDevice
{
    string DeviceId { get; }

    string Name { get; }

    bool IsConnected { get; }

    bool IsBusy { get; }

    event EventHandler<SemiDeviceErrorEventArgs>? ErrorOccurred;

    Task<bool> ConnectAsync(CancellationToken ct = default);

    Task DisconnectAsync(CancellationToken ct = default);

    Task<bool> HomeAsync(CancellationToken ct = default);

    Task StopAsync(CancellationToken ct = default);

    Task<bool> ClearErrorAsync(CancellationToken ct = default);
}

/// <summary>A wafer aligner (pre-aligner).</summary>
public interface IAligner : ISemiDevice
{
    bool HasWafer { get; }

    Task<bool> SetWaferSizeAsync(WaferSize size, CancellationToken ct = default);

    Task<bool> AlignAsync(double targetAngleDeg, CancellationToken ct = default);

    Task<bool> GripAsync(CancellationToken ct = default);

    Task<bool> ReleaseAsync(CancellationToken ct = default);
}

/// <summary>A carrier load port.</summary>
public interface ILoadPort : ISemiDevice
{
    int SlotCount { get; }

    bool IsCarrierPresent { get; }

    bool IsOpened { get; }

    event EventHandler<CarrierPresenceChangedEventArgs>? CarrierPresenceChanged;

    Task<bool> OpenAsync(CancellationToken ct = default);

    Task<bool> CloseAsync(CancellationToken ct = default);

    Task<SlotMap> MapAsync(CancellationToken ct = default);

    Task<string?> ReadCarrierIdAsync(CancellationToken ct = default);
}

/// <summary>A wafer transfer robot.</summary>
public interface IWaferRobot : ISemiDevice
{
    int ArmCount { get; }

    int SpeedPercent { get; }

    bool HasWafer(RobotArm arm);

    Task<bool> SetSpeedAsync(int speedPercent, CancellationToken ct = default);

    Task<bool> PickAsync(string stationId, int slotNumber, RobotArm arm, CancellationToken ct = default);

    Task<bool> PlaceAsync(string stationId, int slotNumber, RobotArm arm, CancellationToken ct = default);

    Task<SlotMap> MapAsync(string stationId, CancellationToken ct = default);

    Task<bool> MoveToStationAsync(string stationId, CancellationToken ct = default);

    Task<bool> MoveToSafeAsync(CancellationToken ct = default);
}

public class SemiDeviceErrorEventArgs : EventArgs
{
    public SemiDeviceErrorEventArgs(string deviceId, string message, string errorCode = "")
    {
        DeviceId = deviceId;
        Message = message;
        ErrorCode = errorCode;
    }

    public string DeviceId { get; }

    public string Message { get; }

    public string ErrorCode { get; }
}

public class CarrierPresenceChangedEventArgs : EventArgs
{
    public CarrierPresenceChangedEventArgs(string deviceId, bool isPresent)
    {
        DeviceId = deviceId;
        IsPresent = isPresent;
    }

    public string DeviceId { get; }

    public bool IsPresent { get; }
}
