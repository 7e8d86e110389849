/*
 * Checks a driver key against one registry shared by every factory instance, then builds a
 * TcpPlcChannel from the given connection options.
 */
using SDM.Communication.Plc;
using SDM.Plugin.SDK.Registration;
using System;

namespace Plugin.Platform.Communication.Services
{
    /// <summary>
    /// PLC 客户端工厂：按驱动键创建 PLC 通道，只接受驱动注册表列出的驱动键。
    /// </summary>
    [Singleton]
    public sealed class PlcClientFactory
    {
        private static readonly PlcDriverRegistry DriverRegistry = new();

        public IPlcChannel CreateChannel(string driverKey, PlcConnectionOptions options)
        {
            // A key for which GetModel returns null is rejected before any channel is created.
            if (DriverRegistry.GetModel(driverKey) is null)
                throw new NotSupportedException($"不支持的 PLC 驱动: {driverKey}");

            return new TcpPlcChannel(options);
        }
    }
}
