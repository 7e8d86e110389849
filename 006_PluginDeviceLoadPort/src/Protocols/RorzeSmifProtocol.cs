/*
 * Speaks the Rorze SMIF line protocol to one LoadPort over an ASCII line transport. Each public
 * command builds a frame from the configured address and command name, sends it, and waits until
 * the accumulated receive buffer holds a matching reply. Motion commands finish on a matching INF,
 * which is then acknowledged, or on any NAK; queries finish on an ACK carrying the same command
 * name. Replies are found by splitting the buffer on ';' and parsing each piece with SmifMessage,
 * and payloads are decoded by ParseMapString and SmifStateSnapshot.
 */
using Plugin.Device.LoadPort.Cfg;
using SDM.Communication.Protocol;
using SDM.Core.Abstractions;
using SDM.EqpSemi.Models;

namespace Plugin.Device.LoadPort.Protocols;

/// <summary>
/// Rorze SMIF 协议实现。
///
/// 报文格式：s{地址}{类型}:{命令}[/{参数}];\r
///   指令（MOV）：设备回 INF 后主机回 ACK；任一 NAK 视为拒绝。
///   查询（GET）：设备回同命令名的 ACK 帧。
/// </summary>
public sealed class RorzeSmifProtocol
{
    private readonly LoadPortCfg _config;
    private readonly AsciiLineTransport _transport;
    private readonly RorzeSmifProtocolCfg _smif;
    private readonly ILogService? _logger;

    /// <summary>报文前缀：s + 设备地址。</summary>
    private string Prefix => @"s" + _smif.Address;

    public RorzeSmifProtocol(LoadPortCfg config, AsciiLineTransport transport, ILogService? logger = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _smif = config.Smif;
        _logger = logger;
    }

    // ---------------- 报文构建/解析 ----------------

    /// <summary>构建报文 {前缀}{类型}:{命令}[/{参数}];\r</summary>
    internal string BuildCommand(string type, string commandBase, string? parameter = null)
    {
        // With Address "F8", type "MOV" and command "LD" yield "sF8MOV:LD;\r"; adding parameter
        // "1" yields "sF8MOV:LD/1;\r".
        if (parameter is null) return $"{Prefix}{type}:{commandBase};\r";
        return $"{Prefix}{type}:{commandBase}/{parameter};\r";
    }

    /// <summary>判断累积缓冲里是否含指定类型（及命令名）的帧（忽略设备地址与参数）。</summary>
    internal static bool ContainsFrame(string buffer, string type, string? commandBase) =>
        FindFrame(buffer, type, commandBase) is not null;

    /// <summary>从累积缓冲中按 ';' 切出帧并返回第一个类型（+命令名，若指定）匹配的完整原始帧。</summary>
    internal static string? FindFrame(string buffer, string type, string? commandBase)
    {
        foreach (var frame in buffer.Split(';'))
        {
            // Trimming strips the "\r" left after each ';', so "sF8INF:LD;\r" gives "sF8INF:LD"
            // and an empty tail, which the length check skips.
            var trimmed = frame.Trim('\r', '\n', ' ');
            if (trimmed.Length < 4 || !trimmed.StartsWith("s", StringComparison.Ordinal)) continue;
            var msg = SmifMessage.Parse(trimmed);
            if (msg is null) continue;
            // Type and command name are compared case-sensitively; a null commandBase accepts the
            // first frame of the given type, whatever its command.
            if (!string.Equals(msg.Type, type, StringComparison.Ordinal)) continue;
            if (commandBase is null || string.Equals(msg.CommandBase, commandBase, StringComparison.Ordinal))
                return trimmed;
        }
        return null;
    }

    /// <summary>构造 INF 帧的 ACK 回执：把类型码 INF 替换为 ACK，地址与命令原样保留。
    /// 例：sF8INF:LD → sF8ACK:LD</summary>
    internal static string BuildAckReply(string infFrame)
    {
        // Relies on fixed positions: 's' plus a two-character address fill indexes 0 to 2, and the
        // three-character type at indexes 3 to 5 is replaced. The result has no ";\r" because
        // FindFrame trims it.
        return infFrame[..3] + @"ACK" + infFrame[6..];
    }

    /// <summary>将 Mapping 结果字符串（每个槽位一个字符）解析为 SlotMap。
    /// 槽位码 0/1/E/W 分别映射为 0/1/2/-1。</summary>
    internal static SlotMap ParseMapString(string mapString, int slotCount)
    {
        // Characters beyond slotCount are ignored, while a shorter string throws; for slotCount 4,
        // "01EW" yields codes 0, 1, 2, -1.
        if (mapString.Length < slotCount)
            throw new InvalidOperationException($"Mapping 结果位数不符：期望 {slotCount}，实际 {mapString.Length}（原文：{mapString}）。");

        var codes = new int[slotCount];
        for (var i = 0; i < slotCount; i++)
        {
            codes[i] = mapString[i] switch
            {
                '0' => 0,
                '1' => 1,
                'E' => 2,
                'W' => -1,
                _ => throw new InvalidOperationException($"Mapping 结果包含未知字符 '{mapString[i]}'（原文：{mapString}）。"),
            };
        }
        return SlotMap.FromRobotMapResult(codes);
    }

    // ---------------- 传输层 ----------------

    /// <summary>发送一条 MOV 指令并等待设备回 INF 或 NAK（LD/UD/HOM/RST 共用）；收到 INF 后回 ACK。</summary>
    private async Task<SmifProtocolResult> ExecuteMoveAsync(string commandBase, TimeSpan timeout, CancellationToken ct)
    {
        // Clearing the buffer before sending stops frames left over from an earlier exchange from
        // satisfying the wait below.
        _transport.ClearBuffer();
        if (!await _transport.SendAsync(BuildCommand("MOV", commandBase), ct).ConfigureAwait(false))
            return new SmifProtocolResult(SmifProtocolStatus.CommunicationError, $"指令 {commandBase} 发送失败");

        // The wait ends as soon as the buffer holds an INF for this command or a NAK with any
        // command name; the code treats a null return as a timeout.
        var raw = await _transport.WaitForAsync(
                s => ContainsFrame(s, "INF", commandBase) || ContainsFrame(s, "NAK", null),
                timeout, ct)
            .ConfigureAwait(false);
        if (raw is null)
        {
            _logger?.Warn($"LoadPort {_config.DeviceId} 指令 {commandBase} 超时（{timeout.TotalMilliseconds}ms）");
            return new SmifProtocolResult(SmifProtocolStatus.Timeout, $"指令 {commandBase} 超时");
        }
        // NAK 帧不按命令名匹配。
        if (ContainsFrame(raw, "NAK", null))
        {
            _logger?.Warn($"LoadPort {_config.DeviceId} 指令 {commandBase} 被拒绝（NAK）：{raw}");
            return new SmifProtocolResult(SmifProtocolStatus.Rejected, raw);
        }

        var infFrame = FindFrame(raw, "INF", commandBase);
        // The ACK is sent with ";\r" appended, and its send result does not change the Ok returned
        // below, which carries the whole raw buffer as its detail.
        if (infFrame is not null)
        {
            // 回 ACK 确认收到 INF；地址取自原帧。
            await _transport.SendAsync(BuildAckReply(infFrame) + ";\r", ct).ConfigureAwait(false);
        }

        return SmifProtocolResult.Ok(raw);
    }

    /// <summary>发送一条查询并等待 ACK 回执（GET 命令）。</summary>
    private async Task<SmifMessage?> QueryAsync(string commandBase, string? parameter, CancellationToken ct)
    {
        // Follows the same clear, send and wait sequence as ExecuteMoveAsync. A failed send, a
        // timeout or an unparsable ACK all return null, and because a NAK does not end the wait, a
        // refused query runs until QueryTimeoutMs.
        _transport.ClearBuffer();
        if (!await _transport.SendAsync(BuildCommand("GET", commandBase, parameter), ct).ConfigureAwait(false))
            return null;
        var raw = await _transport.WaitForAsync(
                s => ContainsFrame(s, "ACK", commandBase),
                TimeSpan.FromMilliseconds(_smif.QueryTimeoutMs), ct)
            .ConfigureAwait(false);
        if (raw is null)
        {
            _logger?.Warn($"LoadPort {_config.DeviceId} 查询 {commandBase} 超时");
            return null;
        }
        var frame = FindFrame(raw, "ACK", commandBase);
        return frame is null ? null : SmifMessage.Parse(frame);
    }

    // ---------------- 指令 API ----------------

    /// <summary>执行 Load 指令（MOV + LoadCommand）。</summary>
    public Task<SmifProtocolResult> LoadAsync(CancellationToken ct) =>
        ExecuteMoveAsync(_smif.LoadCommand, TimeSpan.FromMilliseconds(_config.CommandTimeoutMs), ct);

    /// <summary>执行 Unload 指令（MOV + UnloadCommand）。</summary>
    public Task<SmifProtocolResult> UnloadAsync(CancellationToken ct) =>
        ExecuteMoveAsync(_smif.UnloadCommand, TimeSpan.FromMilliseconds(_config.CommandTimeoutMs), ct);

    /// <summary>执行 Home 指令（MOV + HomeCommand）。</summary>
    public Task<SmifProtocolResult> HomeAsync(CancellationToken ct) =>
        ExecuteMoveAsync(_smif.HomeCommand, TimeSpan.FromMilliseconds(_config.CommandTimeoutMs), ct);

    /// <summary>执行 Reset 指令（MOV + ResetCommand）。</summary>
    public Task<SmifProtocolResult> ResetAsync(CancellationToken ct) =>
        ExecuteMoveAsync(_smif.ResetCommand, TimeSpan.FromMilliseconds(_config.CommandTimeoutMs), ct);

    /// <summary>发送停止指令（MOV + StopCommand），仅确认发送成功。</summary>
    public async Task StopAsync(CancellationToken ct)
    {
        // Unlike the other motion commands, this one neither clears the buffer nor waits for a
        // reply; only a failed send is reported, by throwing.
        if (!await _transport.SendAsync(BuildCommand("MOV", _smif.StopCommand), ct).ConfigureAwait(false))
            throw new InvalidOperationException($"LoadPort {_config.DeviceId} 停止指令发送失败。");
    }

    /// <summary>查询 Mapping 结果（GET + MapReadCommand），失败时抛出异常。</summary>
    public async Task<SlotMap> ReadMapAsync(CancellationToken ct)
    {
        var msg = await QueryAsync(_smif.MapReadCommand, null, ct).ConfigureAwait(false);
        // A missing reply, no parameters or an empty first parameter throw here; bad map
        // characters or a short map throw inside ParseMapString.
        if (msg is null || msg.Parameters.Length == 0 || string.IsNullOrEmpty(msg.Parameters[0]))
            throw new InvalidOperationException($"LoadPort {_config.DeviceId} 读取 Mapping 结果失败。");
        return ParseMapString(msg.Parameters[0], _config.SlotCount);
    }

    /// <summary>读取状态（GET + StateCommand），失败返回 null。</summary>
    public async Task<SmifStateSnapshot?> ReadStateAsync(CancellationToken ct)
    {
        var msg = await QueryAsync(_smif.StateCommand, null, ct).ConfigureAwait(false);
        if (msg is null || msg.Parameters.Length == 0 || string.IsNullOrEmpty(msg.Parameters[0])) return null;
        return SmifStateSnapshot.Parse(msg.Parameters[0]);
    }

    /// <summary>读取载具 ID（GET + CarrierIdCommand，参数 P1），失败返回 null。</summary>
    public async Task<string?> ReadCarrierIdAsync(CancellationToken ct)
    {
        var msg = await QueryAsync(_smif.CarrierIdCommand, "P1", ct).ConfigureAwait(false);
        // The carrier ID is the second parameter field, so a reply with fewer than two fields
        // yields null.
        return msg is not null && msg.Parameters.Length >= 2 ? msg.Parameters[1] : null;
    }
}

/// <summary>解析后的 SMIF 报文。
/// 例如 "sF8INF:LD/1"      → Type=INF, CommandBase=LD, Parameters=["1"]
///      "sF8ACK:STS|00200" → Type=ACK, CommandBase=STS, Parameters=["00200"]</summary>
public sealed record SmifMessage(string Type, string CommandBase, string[] Parameters)
{
    /// <summary>解析一帧原始报文（调用方应先剥离首尾的 \r ;）；格式不符返回 null。</summary>
    public static SmifMessage? Parse(string frame)
    {
        // Splitting on ':', '|' and '/' alike turns "sF8ACK:STS|00200" into "sF8ACK", "STS" and
        // "00200"; a parameter containing any of these characters is split into several.
        var parts = frame.Split(':', '|', '/');
        // The head must be at least 's', two address characters and one type character; the type
        // is everything from index 3 onward, so its length is not fixed here.
        if (parts.Length < 2 || !parts[0].StartsWith(@"s", StringComparison.Ordinal) || parts[0].Length < 4) return null;
        var type = parts[0][3..];                     // 跳过 s 与两位地址，取类型码
        var commandBase = parts[1];
        var parameters = parts.Length > 2 ? parts[2..] : [];
        return new SmifMessage(type, commandBase, parameters);
    }
}

/// <summary>状态快照：状态查询回执的原始字符串，按字符位解析各状态。</summary>
public sealed record SmifStateSnapshot(string RawStatus)
{
    private const int PodPresentIndex = 6;
    private const int ClampIndex = 7;
    private const int DoorIndex = 8;

    /// <summary>
    /// Each flag is true only when the character at its index is '1', and a status too short to
    /// reach that index reads as false. For "000000110", PodPresent and Clamped are true and
    /// DoorOpen is false.
    /// </summary>
    public bool PodPresent => RawStatus.Length > PodPresentIndex && RawStatus[PodPresentIndex] == '1';
    public bool Clamped => RawStatus.Length > ClampIndex && RawStatus[ClampIndex] == '1';
    public bool DoorOpen => RawStatus.Length > DoorIndex && RawStatus[DoorIndex] == '1';

    public static SmifStateSnapshot Parse(string rawStatus) => new(rawStatus);
}
