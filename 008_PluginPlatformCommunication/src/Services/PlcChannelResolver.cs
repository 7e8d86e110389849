using SDM.Communication.Plc;
using SDM.Core.Cfg.Options;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Registration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.Platform.Communication.Services
{
    /// <summary>
    /// PLC 通道解析器：从设备定义的通讯配置中取出 PLC 通道（连接串 plc://主机:端口?driver=驱动键，
    /// 其余参数在元数据中，与通讯配置编辑器保存的格式一致）。
    /// </summary>
    [Singleton]
    public sealed class PlcChannelResolver : IPlcChannelResolver
    {
        private readonly IActiveMachineDefinition _definition;
        private readonly PlcDriverRegistry _driverRegistry;

        public PlcChannelResolver(IActiveMachineDefinition definition, PlcDriverRegistry driverRegistry)
        {
            _definition = definition;
            _driverRegistry = driverRegistry;
        }

        /// <summary>每次都读取当前设备定义，所以保存后的通道在这里立即可见。</summary>
        public IReadOnlyList<PlcChannelDef> GetChannels()
        {
            // No result is cached, so each GetChannels and GetChannel call captures the definition
            // again.
            var comm = _definition.Capture().Communication;
            // A null channel list gives an empty result.
            return (comm.Channels ?? new List<CommChannelDef>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Key)
                    && x.ConnectionString.StartsWith("plc://", StringComparison.OrdinalIgnoreCase))
                .Select(x => CreateChannelDef(x, comm.DefaultChannel))
                .ToList();
        }

        /// <summary>按通道键（不区分大小写）查找；不存在时返回 null。</summary>
        public PlcChannelDef GetChannel(string channelKey)
            => GetChannels().FirstOrDefault(x => string.Equals(x.ChannelKey, channelKey, StringComparison.OrdinalIgnoreCase))!;

        /// <summary>
        /// defaultChannel may be null, and then only a channel's own IsDefault flag can make it
        /// default.
        /// </summary>
        private PlcChannelDef CreateChannelDef(CommChannelDef definition, string? defaultChannel)
        {
            var metadata = definition.Metadata ?? new Dictionary<string, string>();
            var uri = new Uri(definition.ConnectionString);
            var driverKey = uri.Query.TrimStart('?').Split('&')
                .Where(x => x.StartsWith("driver=", StringComparison.OrdinalIgnoreCase))
                .Select(x => Uri.UnescapeDataString(x["driver=".Length..]))
                .FirstOrDefault() ?? GetValue(metadata, "DriverKey", string.Empty);

            return new PlcChannelDef
            {
                ChannelKey = definition.Key,
                Name = string.IsNullOrWhiteSpace(definition.Name) ? definition.Key : definition.Name,
                IsDefault = definition.IsDefault || string.Equals(definition.Key, defaultChannel, StringComparison.OrdinalIgnoreCase),
                BrandKey = GetValue(metadata, "BrandKey", string.Empty),
                ModelKey = GetValue(metadata, "ModelKey", string.Empty),
                DriverKey = driverKey,
                Model = _driverRegistry.GetModel(driverKey),
                Options = new PlcConnectionOptions
                {
                    DriverKey = driverKey,
                    Host = uri.Host,
                    Port = uri.Port,
                    ConnectTimeoutMs = GetValue(metadata, "ConnectTimeoutMs", 3000),
                    ReceiveTimeoutMs = GetValue(metadata, "ReceiveTimeoutMs", 3000),
                    Station = GetValue(metadata, "Station", 1),
                    Rack = GetValue(metadata, "Rack", 0),
                    Slot = GetValue(metadata, "Slot", 1),
                    CpuType = GetValue(metadata, "CpuType", string.Empty),
                }
            };
        }

        /// <summary>缺失、空白或无法转换的值取默认值（与通讯配置编辑器读取元数据的规则相同）。</summary>
        private static T GetValue<T>(IReadOnlyDictionary<string, string> metadata, string key, T defaultValue)
        {
            // A missing, empty or whitespace-only entry gives the default without trying a
            // conversion.
            if (!metadata.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
                return defaultValue;

            try
            {
                // For string T the value comes back unchanged. For int, a value like "abc" throws
                // during conversion and the catch returns the default.
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
