/*
 * Holds one entry of the communication debug panel: its direction, time, raw bytes, texts and
 * frames, all set by the caller. Read-only properties derived from these give the labels, tags and
 * length shown for the entry. Timestamp defaults to the local time when the entry is created.
 */
using Plugin.Platform.Communication.Services;

using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Communication.Wpf.ViewModels;

/// <summary>
/// 通信调试面板中的单条数据。
/// </summary>
public sealed class CommDebugEntryViewModel
{
    public CommDebugDirection Direction { get; set; } = CommDebugDirection.System;

    public DateTime Timestamp { get; set; } = DateTime.Now;

    public byte[] RawBytes { get; set; } = [];

    public string DisplayText { get; set; } = string.Empty;

    public string Level { get; set; } = "Info";

    public string Message { get; set; } = string.Empty;

    public int FunctionCode { get; set; }

    public string RequestFrame { get; set; } = string.Empty;

    public string ResponseFrame { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public CommDebugFormat Format { get; set; } = CommDebugFormat.Text;

    /// <summary>
    /// Recomputed from RawBytes on each read, so replacing RawBytes changes it.
    /// </summary>
    public int ByteCount => RawBytes.Length;

    public string DirectionText => Direction switch
    {
        CommDebugDirection.Send => L("Send", "发送"),
        CommDebugDirection.Receive => L("Receive", "接收"),
        _ => L("SystemLabel", "系统"),
    };

    /// <summary>
    /// Any direction other than Send or Receive shows "SYS", matching the default of DirectionText.
    /// </summary>
    public string DirectionTag => Direction switch
    {
        CommDebugDirection.Send => "TX",
        CommDebugDirection.Receive => "RX",
        _ => "SYS",
    };

    /// <summary>
    /// Every format other than Hex is labelled UTF-8.
    /// </summary>
    public string FormatTag => Format == CommDebugFormat.Hex ? "HEX" : "UTF-8";

    public string LengthText => $"{ByteCount} B";

    /// <summary>
    /// System entries and entries with no bytes are not data frames.
    /// </summary>
    public bool IsDataFrame => Direction != CommDebugDirection.System && RawBytes.Length > 0;

    private static string L(string key, string fallback) => Loc.T($"{KeyPrefix}.{key}", fallback);

    private const string KeyPrefix = "Comm";
}
