using System.Collections.Generic;
using SDM.EqpSemi.Devices;

namespace Plugin.Device.Aligner.Services;

/// <summary>
/// 已启动并注册的全部预对准器对象快照。
/// </summary>
public interface IAlignerRegistry
{
    /// <summary>已注册对象。</summary>
    IReadOnlyList<IAligner> Aligners { get; }

    /// <summary>按 ID 查找。</summary>
    IAligner? Find(string deviceId);

    /// <summary>按 ID 获取。</summary>
    IAligner Get(string deviceId);
}
