/*
 * One PLC channel as PlcChannelResolver builds it: its keys and name, the registered model for its
 * driver, and the PlcConnectionOptions for opening a session.
 */
using Plugin.Platform.Communication.Models;
using SDM.Communication.Plc;

namespace Plugin.Platform.Communication.Services
{
    /// <summary>
    /// 已配置的 PLC 通道：通道键、名称、品牌 / 型号 / 驱动，以及建立会话所用的连接参数。
    /// </summary>
    public sealed class PlcChannelDef
    {
        public string ChannelKey { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// True when the channel marks itself default or its key matches the configuration's
        /// default channel.
        /// </summary>
        public bool IsDefault { get; set; }

        public string BrandKey { get; set; } = string.Empty;

        public string ModelKey { get; set; } = string.Empty;

        public string DriverKey { get; set; } = string.Empty;

        /// <summary>驱动键对应的型号；驱动键未注册时为 null。</summary>
        public PlcModelDef? Model { get; set; }

        public PlcConnectionOptions Options { get; set; } = new();

        /// <summary>
        /// The resolver fills Name with the channel key when the configured name is blank.
        /// </summary>
        public override string ToString() => Name;
    }
}
