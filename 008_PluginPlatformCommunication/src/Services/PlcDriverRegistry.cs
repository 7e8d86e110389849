/*
 * Holds the fixed catalogue of PLC brands and models that the rest of the plugin looks up. The
 * constructor builds both lists once from hard-coded initialisers and wraps them read-only, so the
 * catalogue does not change after construction. GetModels filters models by brand and orders them
 * for display, while GetModel finds a model by its driver key. Both compare keys
 * case-insensitively and treat a blank key as no match. BrandKey links the two lists: each model's
 * BrandKey repeats the key of one brand.
 */
using Plugin.Platform.Communication.Models;
using SDM.Plugin.SDK.Registration;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Plugin.Platform.Communication.Services
{
    /// <summary>
    /// PLC 驱动注册表。
    /// 使用 C# 硬编码方式维护支持的品牌、型号列表与驱动映射。
    /// </summary>
    [Singleton]
    public sealed class PlcDriverRegistry
    {
        /// <summary>
        /// Brand catalogue of eleven entries, kept in the order BuildBrands lists them and exposed
        /// unchanged as Brands.
        /// </summary>
        private readonly ReadOnlyCollection<PlcBrandDef> _brands;
        /// <summary>
        /// Model catalogue of twenty-five entries, grouped by brand in BuildModels order; every
        /// query in this class reads from it.
        /// </summary>
        private readonly ReadOnlyCollection<PlcModelDef> _models;

        public PlcDriverRegistry()
        {
            // Both lists are fresh List instances that no other code keeps, so these read-only
            // wrappers are the only access and the data stays fixed for the lifetime of the
            // instance.
            _brands = BuildBrands().AsReadOnly();
            _models = BuildModels().AsReadOnly();
        }

        /// <summary>获取全部 PLC 品牌列表</summary>
        public IReadOnlyList<PlcBrandDef> Brands => _brands;

        /// <summary>获取全部 PLC 型号列表</summary>
        public IReadOnlyList<PlcModelDef> Models => _models;

        /// <summary>获取指定品牌下的型号列表</summary>
        public IReadOnlyList<PlcModelDef> GetModels(string brandKey)
        {
            // A null, empty or whitespace brand key returns an empty list instead of matching
            // models whose BrandKey is empty. An unknown brand also ends in an empty array,
            // through the filter below.
            if (string.IsNullOrWhiteSpace(brandKey))
                return Array.Empty<PlcModelDef>();

            // A new array is built on each call. Models are sorted by the first run of digits in
            // DisplayName, then non-Smart before Smart, and OrderBy is stable, so ties keep
            // registry order. For Siemens every name starts with "S7", so every key is 7 and the
            // result is S7-200, S7-300, S7-400, S7-1200, S7-1500, then S7-200 Smart.
            return _models
                .Where(m => string.Equals(m.BrandKey, brandKey, StringComparison.OrdinalIgnoreCase))
                .OrderBy(m =>
                {
                    // Skips to the first digit and takes the digits that follow it. For example,
                    // "MC QnA 3E Binary" gives "3", "A Compatible 1E ASCII" gives "1" and "FINS
                    // TCP" gives an empty string.
                    string digits = new string(m.DisplayName.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
                    // A name with no digits, or with a digit run too long for int, gets key 0. So
                    // "AM Series" (0) sorts ahead of "H3U Series" (3), and the Mitsubishi 1E
                    // entries (1) come before the 3E and A3C ones (3).
                    return int.TryParse(digits, out int result) ? result : 0;
                })
                .ThenBy(m => m.DisplayName.ToUpper().Contains("SMART") ? 1 : 0)
                .ToArray();
        }

        /// <summary>按驱动键获取型号信息</summary>
        public PlcModelDef? GetModel(string driverKey)
        {
            // A blank driver key returns null at once instead of searching the list.
            if (string.IsNullOrWhiteSpace(driverKey))
                return null;

            // Driver keys are unique in BuildModels, so the first match is the only one. ModelKey
            // could not serve here, because "mc-net" appears under both keyence and panasonic.
            // Returns null when nothing matches, so callers must handle a missing model.
            return _models.FirstOrDefault(m =>
                string.Equals(m.DriverKey, driverKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Brand keys here must equal the BrandKey values used in BuildModels, because GetModels
        /// filters on them; a brand with no models would get an empty model list.
        /// </summary>
        private static List<PlcBrandDef> BuildBrands()
        {
            // The order of this initialiser is the order Brands returns.
            return new List<PlcBrandDef>
            {
                new() { BrandKey = "siemens",     DisplayName = "Siemens" },
                new() { BrandKey = "mitsubishi",  DisplayName = "Mitsubishi" },
                new() { BrandKey = "omron",       DisplayName = "Omron" },
                new() { BrandKey = "keyence",     DisplayName = "Keyence" },
                new() { BrandKey = "panasonic",   DisplayName = "Panasonic" },
                new() { BrandKey = "delta",       DisplayName = "Delta" },
                new() { BrandKey = "xinje",       DisplayName = "XinJE" },
                new() { BrandKey = "inovance",    DisplayName = "Inovance" },
                new() { BrandKey = "ls",          DisplayName = "LS Electric" },
                new() { BrandKey = "yokogawa",    DisplayName = "Yokogawa" },
                new() { BrandKey = "fuji",        DisplayName = "Fuji" },
            };
        }

        /// <summary>
        /// Every model here uses TCP transport and leaves the Supports* flags at their default of
        /// true. RequiresRackSlot is set only for S7-300/400/1200/1500. RequiresStation is set for
        /// the MC 3E variants, A3C, Delta, XinJE, Inovance and SPB Over TCP. Where CpuType is not
        /// set it stays an empty string.
        /// </summary>
        private static List<PlcModelDef> BuildModels()
        {
            // DriverKey is what GetModel searches, so it must stay unique. DefaultPort and
            // DefaultAddress are suggested starting values shown with AddressHint, and several
            // unrelated models share a port such as 502 or 6000.
            return new List<PlcModelDef>
            {
                // ── Siemens ──
                new() { BrandKey = "siemens", ModelKey = "s7-200", DisplayName = "S7-200",
                    DriverKey = "siemens-s7-200", TransportType = PlcTransportType.Tcp, DefaultPort = 102,
                    DefaultAddress = "V100", AddressHint = "示例：V100、SM0.0、I0.0、Q0.0",
                    CpuType = "S200" },
                new() { BrandKey = "siemens", ModelKey = "s7-200-smart", DisplayName = "S7-200 Smart",
                    DriverKey = "siemens-s7-200-smart", TransportType = PlcTransportType.Tcp, DefaultPort = 102,
                    DefaultAddress = "V100", AddressHint = "示例：V100、VB100、M0.0、Q0.0",
                    CpuType = "S200Smart" },
                new() { BrandKey = "siemens", ModelKey = "s7-300", DisplayName = "S7-300",
                    DriverKey = "siemens-s7-300", TransportType = PlcTransportType.Tcp, DefaultPort = 102,
                    DefaultAddress = "DB1.0", AddressHint = "示例：DB1.0、M100、I0.0",
                    RequiresRackSlot = true, CpuType = "S300" },
                new() { BrandKey = "siemens", ModelKey = "s7-400", DisplayName = "S7-400",
                    DriverKey = "siemens-s7-400", TransportType = PlcTransportType.Tcp, DefaultPort = 102,
                    DefaultAddress = "DB1.0", AddressHint = "示例：DB1.0、M100、Q0.0",
                    RequiresRackSlot = true, CpuType = "S400" },
                new() { BrandKey = "siemens", ModelKey = "s7-1200", DisplayName = "S7-1200",
                    DriverKey = "siemens-s7-1200", TransportType = PlcTransportType.Tcp, DefaultPort = 102,
                    DefaultAddress = "DB1.0", AddressHint = "示例：DB1.0、M100、Q0.0",
                    RequiresRackSlot = true, CpuType = "S1200" },
                new() { BrandKey = "siemens", ModelKey = "s7-1500", DisplayName = "S7-1500",
                    DriverKey = "siemens-s7-1500", TransportType = PlcTransportType.Tcp, DefaultPort = 102,
                    DefaultAddress = "DB1.0", AddressHint = "示例：DB1.0、M100、I0.0",
                    RequiresRackSlot = true, CpuType = "S1500" },

                // ── Mitsubishi ──
                new() { BrandKey = "mitsubishi", ModelKey = "mc-qna-3e", DisplayName = "MC QnA 3E",
                    DriverKey = "mitsubishi-mc-net", TransportType = PlcTransportType.Tcp, DefaultPort = 6000,
                    DefaultAddress = "D100", AddressHint = "示例：D100、M100、X0、Y0",
                    RequiresStation = true },
                new() { BrandKey = "mitsubishi", ModelKey = "mc-qna-3e-binary", DisplayName = "MC QnA 3E Binary",
                    DriverKey = "mitsubishi-mc-qna-3e-binary", TransportType = PlcTransportType.Tcp, DefaultPort = 6000,
                    DefaultAddress = "D100", AddressHint = "示例：D100、M100、X0、Y0",
                    RequiresStation = true },
                new() { BrandKey = "mitsubishi", ModelKey = "mc-qna-3e-ascii", DisplayName = "MC QnA 3E ASCII",
                    DriverKey = "mitsubishi-mc-qna-3e-ascii", TransportType = PlcTransportType.Tcp, DefaultPort = 6000,
                    DefaultAddress = "D100", AddressHint = "示例：D100、M100、X0、Y0",
                    RequiresStation = true },
                new() { BrandKey = "mitsubishi", ModelKey = "a-compatible-1e-binary", DisplayName = "A Compatible 1E Binary",
                    DriverKey = "mitsubishi-a1e-binary", TransportType = PlcTransportType.Tcp, DefaultPort = 5001,
                    DefaultAddress = "D100", AddressHint = "示例：D100、M100、X0、Y0" },
                new() { BrandKey = "mitsubishi", ModelKey = "a-compatible-1e-ascii", DisplayName = "A Compatible 1E ASCII",
                    DriverKey = "mitsubishi-a1e-ascii", TransportType = PlcTransportType.Tcp, DefaultPort = 5001,
                    DefaultAddress = "D100", AddressHint = "示例：D100、M100、X0、Y0" },
                new() { BrandKey = "mitsubishi", ModelKey = "a3c-over-tcp", DisplayName = "A3C Over TCP",
                    DriverKey = "mitsubishi-a3c-over-tcp", TransportType = PlcTransportType.Tcp, DefaultPort = 5000,
                    DefaultAddress = "D100", AddressHint = "示例：D100、M100、X0、Y0",
                    RequiresStation = true },

                // ── Omron ──
                new() { BrandKey = "omron", ModelKey = "fins-tcp", DisplayName = "FINS TCP",
                    DriverKey = "omron-fins-tcp", TransportType = PlcTransportType.Tcp, DefaultPort = 9600,
                    DefaultAddress = "D100", AddressHint = "示例：D100、CIO100、W100",
                    CpuType = "CSCJ" },
                new() { BrandKey = "omron", ModelKey = "cip", DisplayName = "CIP EtherNet/IP",
                    DriverKey = "omron-cip", TransportType = PlcTransportType.Tcp, DefaultPort = 44818,
                    DefaultAddress = "D100", AddressHint = "示例：D100、CIO100、W100" },

                // ── Others ──
                new() { BrandKey = "keyence", ModelKey = "mc-net", DisplayName = "MC Protocol",
                    DriverKey = "keyence-mc-net", TransportType = PlcTransportType.Tcp, DefaultPort = 6000,
                    DefaultAddress = "DM100", AddressHint = "示例：DM100、MR100、LR100" },

                new() { BrandKey = "panasonic", ModelKey = "mc-net", DisplayName = "MC Protocol",
                    DriverKey = "panasonic-mc-net", TransportType = PlcTransportType.Tcp, DefaultPort = 9094,
                    DefaultAddress = "D100", AddressHint = "示例：D100、X0、Y0、R100" },

                new() { BrandKey = "delta", ModelKey = "tcp-modbus", DisplayName = "TCP Modbus",
                    DriverKey = "delta-tcp-net", TransportType = PlcTransportType.Tcp, DefaultPort = 502,
                    DefaultAddress = "D100", AddressHint = "示例：D100、M100、X0、Y0",
                    RequiresStation = true },

                new() { BrandKey = "xinje", ModelKey = "xc-series", DisplayName = "XC Series",
                    DriverKey = "xinje-xc-tcp", TransportType = PlcTransportType.Tcp, DefaultPort = 502,
                    DefaultAddress = "D100", AddressHint = "示例：D100、M100、X0、Y0",
                    RequiresStation = true, CpuType = "XC" },
                new() { BrandKey = "xinje", ModelKey = "xd-xl-series", DisplayName = "XD / XL Series",
                    DriverKey = "xinje-xd-xl-tcp", TransportType = PlcTransportType.Tcp, DefaultPort = 502,
                    DefaultAddress = "D100", AddressHint = "示例：D100、SD0、TD0、HSCD0",
                    RequiresStation = true, CpuType = "XD" },

                new() { BrandKey = "inovance", ModelKey = "am-series", DisplayName = "AM Series",
                    DriverKey = "inovance-am-tcp", TransportType = PlcTransportType.Tcp, DefaultPort = 502,
                    DefaultAddress = "D100", AddressHint = "示例：D100、M100、Q0、I0",
                    RequiresStation = true, CpuType = "AM" },
                new() { BrandKey = "inovance", ModelKey = "h3u-series", DisplayName = "H3U Series",
                    DriverKey = "inovance-h3u-tcp", TransportType = PlcTransportType.Tcp, DefaultPort = 502,
                    DefaultAddress = "D100", AddressHint = "示例：D100、M100、X0、Y0",
                    RequiresStation = true, CpuType = "H3U" },

                new() { BrandKey = "ls", ModelKey = "xgb-fast-enet", DisplayName = "XGB FastEnet",
                    DriverKey = "ls-fast-enet", TransportType = PlcTransportType.Tcp, DefaultPort = 2004,
                    DefaultAddress = "D100", AddressHint = "示例：D100、M100、P100、K100",
                    CpuType = "XGK" },

                new() { BrandKey = "yokogawa", ModelKey = "link-tcp", DisplayName = "Link TCP",
                    DriverKey = "yokogawa-link-tcp", TransportType = PlcTransportType.Tcp, DefaultPort = 12289,
                    DefaultAddress = "D100", AddressHint = "示例：D100、X100、Y100" },

                new() { BrandKey = "fuji", ModelKey = "sph-net", DisplayName = "SPH Net",
                    DriverKey = "fuji-sph-net", TransportType = PlcTransportType.Tcp, DefaultPort = 18245,
                    DefaultAddress = "D100", AddressHint = "示例：D100、M100、X0、Y0" },
                new() { BrandKey = "fuji", ModelKey = "spb-over-tcp", DisplayName = "SPB Over TCP",
                    DriverKey = "fuji-spb-over-tcp", TransportType = PlcTransportType.Tcp, DefaultPort = 3000,
                    DefaultAddress = "D100", AddressHint = "示例：D100、M100、X0、Y0",
                    RequiresStation = true },
            };
        }
    }
}
