/*
 * Drives a wafer robot over an ASCII line transport by composing motion programs with
 * JelProgramComposer and loading them before each action. Every motion and the slot scan follow
 * the same sequence: clear the receive buffer, optionally switch band, send the preset command and
 * then the program text with the configured settle delays, send the execute command, and wait up
 * to CommandTimeoutMs for a matching reply. Motions return RobotProtocolResult values, while send
 * failures during setup and any scan failure throw. Stop and clear-error send a single command
 * without loading a program.
 */
using System.Globalization;
using Plugin.Device.WaferRobot.Cfg;
using SDM.Communication.Protocol;
using SDM.Core.Abstractions;
using SDM.EqpSemi.Models;

namespace Plugin.Device.WaferRobot.Protocols.Jel;

public sealed class JelAsciiWaferRobotProtocol
{
    private readonly WaferRobotCfg _config;
    private readonly AsciiLineTransport _transport;
    private readonly JelProtocolCfg _jel;
    private readonly ILogService? _logger;

    public JelAsciiWaferRobotProtocol(WaferRobotCfg config, AsciiLineTransport transport, ILogService? logger = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _jel = config.Jel;
        _logger = logger;
    }

    /// <summary>
    /// Both commands address the unit and program line from the Jel configuration. With UnitId 1
    /// and ProgramLine 5, the preset is "$1I5\r" and the execute is "$1G5\r". The preset is sent
    /// before the program text and the execute after it.
    /// </summary>
    private string PresetCommand => $"${_jel.UnitId}I{_jel.ProgramLine}\r";
    private string ExecuteCommand => $"${_jel.UnitId}G{_jel.ProgramLine}\r";
    private TimeSpan CommandTimeout => TimeSpan.FromMilliseconds(_config.CommandTimeoutMs);

    public async Task<RobotProtocolResult> HomeAsync(int speedPercent, CancellationToken ct)
    {
        var program = JelProgramComposer.ComposeHome(_jel, speedPercent);
        // Band -1 is outside the accepted 0–14 range, so homing never sends a band-switch command.
        return await ExecuteProgramAsync(program, -1, ct).ConfigureAwait(false);
    }

    public async Task<RobotProtocolResult> PickAsync(RobotStationCfg station, int slotNumber, RobotArm arm, CancellationToken ct)
    {
        var program = JelProgramComposer.ComposePick(_jel, station, slotNumber, arm);
        return await ExecuteProgramAsync(program, station.Band, ct).ConfigureAwait(false);
    }

    public async Task<RobotProtocolResult> PlaceAsync(RobotStationCfg station, int slotNumber, RobotArm arm, CancellationToken ct)
    {
        var program = JelProgramComposer.ComposePlace(_jel, station, slotNumber, arm);
        return await ExecuteProgramAsync(program, station.Band, ct).ConfigureAwait(false);
    }

    public async Task<SlotMap> MapAsync(RobotStationCfg station, CancellationToken ct)
    {
        var program = JelProgramComposer.ComposeMap(station);

        // Clearing first keeps stale lines from an earlier exchange from satisfying the
        // digit-count wait below.
        _transport.ClearBuffer();
        await SwitchBandAsync(station.Band, ct).ConfigureAwait(false);
        await LoadProgramAsync(program, ct).ConfigureAwait(false);

        if (!await _transport.SendAsync(ExecuteCommand, ct).ConfigureAwait(false))
            throw new InvalidOperationException($"机械手 {_config.DeviceId} 扫片执行指令发送失败。");

        var slotCount = station.SlotCount;
        var unitId = _jel.UnitId;
        // Completes once the cleaned reply has at least SlotCount characters. A null result means
        // the timeout elapsed.
        var raw = await _transport.WaitForAsync(
            s => CleanMappingResponse(s, unitId).Length >= slotCount,
            CommandTimeout, ct).ConfigureAwait(false);
        if (raw == null)
            throw new TimeoutException($"机械手 {_config.DeviceId} 对工位 {station.StationId} 扫片超时（{_config.CommandTimeoutMs}ms）。");

        var digits = CleanMappingResponse(raw, unitId);
        // Characters beyond SlotCount are ignored; only the first SlotCount are decoded.
        if (digits.Length < slotCount)
            throw new InvalidOperationException($"机械手 {_config.DeviceId} 扫片应答位数不符：期望 {slotCount}，实际 {digits.Length}（原文：{raw}）。");

        var rawResult = new int[slotCount];
        for (int i = 0; i < slotCount; i++)
        {
            // Maps '1' to 1, '0' to 0 and 'E' to -1. int.MinValue marks any other character so
            // that the scan fails rather than returning a guessed value. Example: a cleaned "10E"
            // for three slots gives [1, 0, -1].
            rawResult[i] = digits[i] switch
            {
                '1' => 1,
                '0' => 0,
                'E' => -1,
                _ => int.MinValue
            };
            if (rawResult[i] == int.MinValue)
                throw new InvalidOperationException($"机械手 {_config.DeviceId} 扫片应答包含未知字符 '{digits[i]}'（原文：{raw}）。");
        }

        _logger?.Info($"机械手 {_config.DeviceId} 扫片 {station.StationId} 完成：{digits[..slotCount]}");
        return SlotMap.FromRobotMapResult(rawResult);
    }

    public async Task<RobotProtocolResult> MoveToStationAsync(RobotStationCfg station, RobotArm arm, CancellationToken ct)
    {
        var program = JelProgramComposer.ComposeMoveToStation(_jel, station, arm);
        return await ExecuteProgramAsync(program, station.Band, ct).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken ct)
    {
        if (!await _transport.SendAsync($"${_jel.UnitId}SS\r", ct).ConfigureAwait(false))
            throw new InvalidOperationException($"机械手 {_config.DeviceId} 停止指令发送失败。");
    }

    /// <summary>
    /// Returns false only when the command cannot be sent. Otherwise it waits ClearErrorDelayMs and
    /// reports true without reading any reply.
    /// </summary>
    public async Task<bool> ClearErrorAsync(CancellationToken ct)
    {
        if (!await _transport.SendAsync($"${_jel.UnitId}RD\r", ct).ConfigureAwait(false))
            return false;
        await Task.Delay(_jel.ClearErrorDelayMs, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Unlike MapAsync, a failure to send the execute command becomes a CommunicationError result,
    /// but send failures during the band switch or program load still throw. The wait ends on the
    /// first reply containing "OK" or "VAC", the texts used in the "!M OK" and "!M VAC" steps of
    /// composed programs.
    /// </summary>
    private async Task<RobotProtocolResult> ExecuteProgramAsync(string program, int band, CancellationToken ct)
    {
        _transport.ClearBuffer();
        await SwitchBandAsync(band, ct).ConfigureAwait(false);
        await LoadProgramAsync(program, ct).ConfigureAwait(false);

        if (!await _transport.SendAsync(ExecuteCommand, ct).ConfigureAwait(false))
            return new RobotProtocolResult(RobotProtocolStatus.CommunicationError, "执行指令发送失败");

        var response = await _transport.WaitForAsync(
            s => s.Contains("OK", StringComparison.Ordinal) || s.Contains("VAC", StringComparison.Ordinal),
            CommandTimeout, ct).ConfigureAwait(false);

        if (response == null)
        {
            _logger?.Warn($"机械手 {_config.DeviceId} 程序执行超时：{program}");
            return new RobotProtocolResult(RobotProtocolStatus.Timeout);
        }
        // When a reply contains both texts, VAC takes precedence over OK.
        if (response.Contains("VAC", StringComparison.Ordinal))
        {
            _logger?.Warn($"机械手 {_config.DeviceId} 真空异常：{program}");
            return new RobotProtocolResult(RobotProtocolStatus.VacError, response);
        }
        return RobotProtocolResult.Ok(response);
    }

    private async Task SwitchBandAsync(int band, CancellationToken ct)
    {
        // Bands 0–14 are switched; anything else, such as the -1 used for homing, skips the
        // switch. Bands 10–14 are sent as one hex digit, so band 12 with UnitId 1 becomes
        // "$1BCC\r".
        if (band is < 0 or >= 15)
            return;

        var bandToken = band <= 9 ? band.ToString(CultureInfo.InvariantCulture) : band.ToString("X", CultureInfo.InvariantCulture);
        if (!await _transport.SendAsync($"${_jel.UnitId}BC{bandToken}\r", ct).ConfigureAwait(false))
            throw new InvalidOperationException($"机械手 {_config.DeviceId} Band 切换指令发送失败。");
        await Task.Delay(_jel.BandSwitchDelayMs, ct).ConfigureAwait(false);
    }

    private async Task LoadProgramAsync(string program, CancellationToken ct)
    {
        if (!await _transport.SendAsync(PresetCommand, ct).ConfigureAwait(false))
            throw new InvalidOperationException($"机械手 {_config.DeviceId} 预置指令发送失败。");
        await Task.Delay(_jel.PresetDelayMs, ct).ConfigureAwait(false);

        // A carriage return is appended only when missing, so a program already ending in "\r" is
        // not terminated twice.
        if (!program.EndsWith('\r'))
            program += "\r";
        if (!await _transport.SendAsync(program, ct).ConfigureAwait(false))
            throw new InvalidOperationException($"机械手 {_config.DeviceId} 程序装载发送失败。");
        await Task.Delay(_jel.ProgramSettleDelayMs, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Strips carriage returns, line feeds, commas, the "&gt;$unitId" and "$unitId" echoes, and any
    /// remaining "&gt;", leaving only the slot characters. With unitId 1, "&gt;$1,1,0,E\r\n"
    /// becomes "10E".
    /// </summary>
    internal static string CleanMappingResponse(string raw, int unitId)
    {
        return raw.Replace("\r", string.Empty)
            .Replace("\n", string.Empty)
            .Replace(",", string.Empty)
            .Replace($">${unitId}", string.Empty)
            .Replace($"${unitId}", string.Empty)
            .Replace(">", string.Empty);
    }
}
