namespace Plugin.Platform.Communication.Models
{
    /// <summary>
    /// 最小 PLC 数据类型集合。
    /// </summary>
    public enum PlcDataType
    {
        /// <summary>
        /// Only Bool and String are referenced by name in the node service; the other data types
        /// use different literals there.
        /// </summary>
        Bool,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Float,
        Double,
        String,
        ByteArray
    }

    /// <summary>
    /// PLC 传输类型。
    /// </summary>
    public enum PlcTransportType
    {
        Tcp,
        Udp,
        Serial
    }

    /// <summary>
    /// PLC 品牌定义。
    /// </summary>
    public sealed class PlcBrandDef
    {
        /// <summary>品牌唯一标识（如 "siemens"）</summary>
        public string BrandKey { get; set; } = string.Empty;

        /// <summary>品牌显示名称（如 "Siemens"）</summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// The display name is what list controls show when they bind to this object directly.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// PLC 型号定义。
    /// </summary>
    public sealed class PlcModelDef
    {
        /// <summary>所属品牌标识</summary>
        public string BrandKey { get; set; } = string.Empty;

        /// <summary>型号唯一标识（如 "s7-1200"）</summary>
        public string ModelKey { get; set; } = string.Empty;

        /// <summary>型号显示名称（如 "S7-1200"）</summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>用于创建 PLC 客户端的驱动键</summary>
        public string DriverKey { get; set; } = string.Empty;

        /// <summary>连接传输类型</summary>
        public PlcTransportType TransportType { get; set; } = PlcTransportType.Tcp;

        /// <summary>建议的端口号（如 102、5001）</summary>
        public int DefaultPort { get; set; }

        /// <summary>PLC 地址格式提示（如 "V100"、"D100"、"DM0"）</summary>
        public string DefaultAddress { get; set; } = "D100";

        /// <summary>地址格式说明文本</summary>
        public string AddressHint { get; set; } = string.Empty;

        /// <summary>是否支持 Bool 类型读写</summary>
        public bool SupportsBool { get; set; } = true;

        /// <summary>是否支持数值类型读写（Int16/Int32/Float）</summary>
        public bool SupportsNumeric { get; set; } = true;

        /// <summary>是否支持字符串类型读写</summary>
        public bool SupportsString { get; set; } = true;

        /// <summary>是否支持字节数组类型读写</summary>
        public bool SupportsByteArray { get; set; } = true;

        /// <summary>是否支持写入操作</summary>
        public bool SupportsWrite { get; set; } = true;

        /// <summary>是否需要背板号 / 槽号（如西门子 S7 系列）</summary>
        public bool RequiresRackSlot { get; set; }

        /// <summary>是否需要站号（如TCP/UDP模式下的站号）</summary>
        public bool RequiresStation { get; set; }

        /// <summary>CPU 类型标识（部分型号如西门子 S7 系列需要）</summary>
        public string CpuType { get; set; } = string.Empty;

        public override string ToString() => DisplayName;
    }
}
