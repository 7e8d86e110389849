/*
 * Drives an aligner over an ASCII line transport. Each public action becomes a command string
 * prefixed with "$" and the unit id. ExecuteAsync sends that command, then keeps sending the bare
 * status query until the first status character reports completion or an error, or until the
 * command deadline passes. After an error, ReadErrorAsync asks the device for a hex error code and
 * maps it through ErrorDescriptions. Outcomes of sent commands come back as AlignerProtocolResult
 * values; the angle range check, cancellation and a failed stop send throw instead.
 */
using System.Globalization;
using Plugin.Device.Aligner.Cfg;
using SDM.Communication.Protocol;
using SDM.Core.Abstractions;

namespace Plugin.Device.Aligner.Protocols;

/// <summary>
/// JC-48 / [MarkupTop-RO] 指令方向：把 API 方法翻译成 ASCII 命令文本、发送，并用
/// 状态查询 <c>$unit\r</c> 轮询执行状态直至完成。
/// </summary>
/// <remarks>
/// 命令是扁平的 ASCII 短串（<c>$1W0</c> = 回零、<c>$1WA</c> = 对中）。
/// 回应去掉 <c>&gt;$1</c> 头后，第一个字符是状态码：<c>1</c>=执行中（继续轮询）、
/// <c>9</c>=等待中（继续轮询）、<c>0</c>=执行完成；其它 = 执行出错（再发
/// <c>$1ER\r</c> 取错误代码，见 <see cref="ErrorDescriptions"/>）。
/// </remarks>
public sealed class Jc48AlignerProtocol
{
    private readonly AlignerCfg _config;
    private readonly AsciiLineTransport _transport;
    private readonly Jc48ProtocolCfg _jc48;
    private readonly ILogService? _logger;

    public Jc48AlignerProtocol(AlignerCfg config, AsciiLineTransport transport, ILogService? logger = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _jc48 = config.Jc48;
        _logger = logger;
    }

    /// <summary>命令前缀（<c>$</c> + 站号）。</summary>
    private string Prefix => $"${_jc48.UnitId}";

    // ---------------- 公共动作 ----------------

    /// <summary>回零。</summary>
    public Task<AlignerProtocolResult> HomeAsync(CancellationToken ct) => ExecuteAsync("W0", ct);

    /// <summary>设置晶圆尺寸（英寸）。</summary>
    public Task<AlignerProtocolResult> SetWaferSizeAsync(int sizeInch, CancellationToken ct)
        => ExecuteAsync("WAS" + sizeInch.ToString(CultureInfo.InvariantCulture), ct);

    /// <summary>
    /// 设置对中后要停靠的角度：把 0-360° 线性换算成原厂缩放分度数，
    /// 以 <c>WOP{n}</c> 下发。换算见 <see cref="Jc48ProtocolCfg.AngleFullScale"/>。
    /// </summary>
    public Task<AlignerProtocolResult> SetAlignAngleAsync(double angleDeg, CancellationToken ct)
    {
        // The bounds are inclusive, so 0 and 360 both pass, and 360 scales to exactly
        // AngleFullScale.
        if (angleDeg is < 0 or > 360)
        {
            throw new ArgumentOutOfRangeException(nameof(angleDeg), angleDeg, "对中角度必须在 0-360 度范围内。");
        }

        // The ratio is computed in double before rounding. For example, 90° with an AngleFullScale
        // of 36000 gives 90 × 100 = 9000 and sends WOP9000. Math.Round uses banker's rounding, so
        // an exact .5 goes to the even neighbour.
        var scaled = (int)Math.Round(angleDeg * (_jc48.AngleFullScale / 360d));
        return ExecuteAsync("WOP" + scaled.ToString(CultureInfo.InvariantCulture), ct);
    }

    /// <summary>主轴移到对中准备位置（WMC）。</summary>
    public Task<AlignerProtocolResult> MoveSpindleToAlignReadyAsync(CancellationToken ct) => ExecuteAsync("WMC", ct);

    /// <summary>执行对中（寻 notch/flat 并停靠到上面设置的角度）。</summary>
    public Task<AlignerProtocolResult> AlignAsync(CancellationToken ct) => ExecuteAsync("WA", ct);

    /// <summary>置真空吸附开。</summary>
    public Task<AlignerProtocolResult> VacOnAsync(CancellationToken ct) => ExecuteAsync("WI11", ct);

    /// <summary>置真空吸附关。</summary>
    public Task<AlignerProtocolResult> VacOffAsync(CancellationToken ct) => ExecuteAsync("WI10", ct);

    /// <summary>主轴移到等待位置。</summary>
    public Task<AlignerProtocolResult> MoveToWaitPositionAsync(CancellationToken ct) => ExecuteAsync("G12", ct);

    /// <summary>主轴移到对中作业位置。</summary>
    public Task<AlignerProtocolResult> MoveToAlignPositionAsync(CancellationToken ct) => ExecuteAsync("G13", ct);

    /// <summary>清除报警（<c>$1RD\r</c>）。</summary>
    public Task<AlignerProtocolResult> ClearErrorAsync(CancellationToken ct) => ExecuteAsync("RD", ct);
    /// <summary>停止（<c>$1S\r</c>），只发送、不轮询状态。</summary>
    public async Task StopAsync(CancellationToken ct)
    {
        // Unlike ExecuteAsync, a failed send throws here instead of returning a CommunicationError
        // result, and no completion is awaited.
        if (!await _transport.SendAsync(Prefix + "S\r", ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException($"对中台 {_config.DeviceId} 停止指令发送失败。");
        }
    }

    // ---------------- 执行 & 轮询 ----------------

    /// <summary>查询最近的错误代码（<c>$1ER\r</c>）；回 null＝未回应或回应无法解析。</summary>
    public async Task<(int Code, string Description)?> ReadErrorAsync(CancellationToken ct)
    {
        // A reply counts as complete once it contains a carriage return, and the wait is bounded
        // by StatusReplyTimeoutMs rather than by the command timeout.
        var raw = await _transport.RequestAsync(
            Prefix + "ER\r", s => s.Contains('\r'),
            TimeSpan.FromMilliseconds(_jc48.StatusReplyTimeoutMs), ct).ConfigureAwait(false);
        if (raw is null)
        {
            return null;
        }
        // Removes the reply header, including the trailing E, and the line terminators; anything
        // left that is not a hex number yields null.
        var codeStr = raw.Replace(">" + Prefix + "E", string.Empty).Replace(">", string.Empty)
            .Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();
        // The code is parsed as hex. For unit 1, a reply of ">$1E72\r" strips to "72" and becomes
        // 0x72, which is looked up in ErrorDescriptions. Codes outside the table get a generic
        // unknown-error text showing the code as two hex digits.
        if (!int.TryParse(codeStr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
        {
            return null;
        }
        return (code, ErrorDescriptions.TryGetValue(code, out var desc) ? desc : $"未知错误 (0x{code:X2})");
    }

    /// <summary>发一条命令字串并轮询状态直至执行完成 / 出错 / 超时。</summary>
    private async Task<AlignerProtocolResult> ExecuteAsync(string command, CancellationToken ct)
    {
        var fullCommand = Prefix + command + "\r";

        // 发送前清旧缓冲区，防陈旧的残留回应被当作本次命令的进度
        _transport.ClearBuffer();

        // A send failure returns at once without polling, so the device state is not queried after
        // a failed send.
        if (!await _transport.SendAsync(fullCommand, ct).ConfigureAwait(false))
        {
            return new AlignerProtocolResult(AlignerProtocolStatus.CommunicationError, $"指令 {command} 发送失败");
        }

        // The deadline covers the whole poll loop but is checked only at the top of each pass. A
        // pass that starts just before the deadline can still run for one poll interval plus one
        // status reply timeout.
        var deadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(_config.CommandTimeoutMs);

        while (DateTime.UtcNow < deadline)
        {
            // Cancellation surfaces as OperationCanceledException, from here or from Task.Delay,
            // rather than as a result value.
            ct.ThrowIfCancellationRequested();

            // 轮询间隔——更慢的仪器加大之，让回应先到
            await Task.Delay(_jc48.StatusPollIntervalMs, ct).ConfigureAwait(false);

            // 发一次状态查询 $1\r 并轮询回应
            var raw = await _transport.RequestAsync(
                Prefix + "\r",
                s => s.Contains('\r'),
                TimeSpan.FromMilliseconds(_jc48.StatusReplyTimeoutMs), ct).ConfigureAwait(false);

            if (raw is null)
            {
                // 该设备未回应状态查询——继续轮询直至超时
                continue;
            }

            // 剥去回应 framing 取状态码：非数值回应绝不会让轮询循环崩溃
            var code = CleanStatusResponse(raw, _jc48.UnitId);
            // An empty code after stripping, such as a reply that held only the header and
            // terminator, is treated like no reply, and polling continues.
            if (code.Length == 0)
            {
                continue;
            }

            switch (code[0])
            {
                case '1':
                case '9':
                    continue; // 执行中 / 等待中 → 继续轮询（CommandTimeoutMs 兜底）

                case '0':
                    // The result detail is the raw status reply, not the stripped code.
                    return AlignerProtocolResult.Ok(raw);

                default:
                    // 执行出错：记下状态码与错误代码供诊断
                    var error = await ReadErrorAsync(ct).ConfigureAwait(false);
                    var message = error is { } e
                        ? $"指令 {command} 执行失败：{e.Description}（0x{e.Code:X2}）"
                        : $"指令 {command} 执行失败（状态 {code[0]}）";
                    _logger?.Warn($"对中台 {_config.DeviceId} {message}");
                    return new AlignerProtocolResult(AlignerProtocolStatus.DeviceError, message);
            }
        }

        _logger?.Warn($"对中台 {_config.DeviceId} 指令 {command} 超时（{_config.CommandTimeoutMs}ms）");
        // Reached only when every poll before the deadline produced no reply, an empty code, or a
        // busy or waiting status.
        return new AlignerProtocolResult(AlignerProtocolStatus.Timeout, $"指令 {command} 超时");
    }

    /// <summary>剥去状态回应的 <c>&gt;$1</c> 头与终止符，只留状态码。</summary>
    internal static string CleanStatusResponse(string raw, int unitId)
    {
        // The header is removed in both forms, with and without '>', before stray '>' and CR/LF
        // are removed; for unit 1, ">$10\r" becomes "0". Because plain Replace is used, the
        // "$"+unit text is removed wherever it appears, not only at the start.
        return raw.Replace($">${unitId}", string.Empty).Replace($"${unitId}", string.Empty)
            .Replace(">", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty)
            .Trim();
    }

    /// <summary>
    /// JC-48 错误代码与描述；表外代码显示为"未知错误"。
    /// </summary>
    internal static readonly IReadOnlyDictionary<int, string> ErrorDescriptions = new Dictionary<int, string>
    {
        [0x4] = "通讯连接异常",
        [0x8] = "指令异常",
        [0x11] = "X轴状态异常",
        [0x21] = "Y轴状态异常",
        [0x31] = "C轴状态异常",
        [0x72] = "真空吸附异常",
        [0x76] = "晶圆偏心超过5mm",
        [0x78] = "未找到平边/缺口",
    };
}

/// <summary>
/// Jc48AlignerProtocol 返回的轻量结果（protocol 层不依赖 EqpSemi 契约；
/// <see cref="Devices.Jc48AlignerDevice"/> 再映射成 <c>AlignResult</c>）。
/// </summary>
public sealed record AlignerProtocolResult(AlignerProtocolStatus Status, string Detail = "")
{
    /// <summary>
    /// True only for Ok; every other status reads as failure.
    /// </summary>
    public bool Success => Status == AlignerProtocolStatus.Ok;

    public static AlignerProtocolResult Ok(string detail = "") => new(AlignerProtocolStatus.Ok, detail);

    /// <summary>设备执行错误。</summary>
    public static AlignerProtocolResult DeviceError(string detail) => new(AlignerProtocolStatus.DeviceError, detail);

    /// <summary>超时未完成。</summary>
    public static AlignerProtocolResult Timeout(string detail) => new(AlignerProtocolStatus.Timeout, detail);

    /// <summary>通信异常。</summary>
    public static AlignerProtocolResult CommunicationError(string detail) => new(AlignerProtocolStatus.CommunicationError, detail);
}
