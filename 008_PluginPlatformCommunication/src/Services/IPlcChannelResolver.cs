/*
 * Declares lookup of PLC channel definitions, either the whole read-only list or one definition by
 * string key.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Plugin.Platform.Communication.Services
{
    public interface IPlcChannelResolver
    {
        IReadOnlyList<PlcChannelDef> GetChannels();
        PlcChannelDef GetChannel(string channelKey);
    }
}
