/*
 * Keeps at most one open IPlcChannel per channel name, looked up case-insensitively, and reuses it
 * while it reports healthy. Connecting resolves the channel definition, drops any stale session,
 * creates a client through the factory and runs its blocking Connect on the thread pool. Only a
 * successful connect is stored; disconnecting removes the entry first and then closes and disposes
 * the client.
 */
using SDM.Communication.Plc;
using SDM.Plugin.SDK.Registration;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Plugin.Platform.Communication.Services
{
    [Singleton]
    public sealed class PlcSessionManager
    {
        private readonly PlcChannelResolver _resolver;
        private readonly PlcClientFactory _clientFactory;
        private readonly ConcurrentDictionary<string, IPlcChannel> _channels = new(StringComparer.OrdinalIgnoreCase);

        public PlcSessionManager(PlcChannelResolver resolver, PlcClientFactory clientFactory)
        {
            _resolver = resolver;
            _clientFactory = clientFactory;
        }

        public async Task ConnectAsync(string channelName)
        {
            if (_channels.TryGetValue(channelName, out IPlcChannel? existingChannel) && existingChannel.IsHealthy)
                return;

            // The definition is resolved before the old session is touched, so an unknown name
            // throws and leaves any existing entry in place.
            PlcChannelDef definition = _resolver.GetChannel(channelName)
                ?? throw new InvalidOperationException($"PLC channel does not exist: {channelName}");

            // The stale or unhealthy entry must be removed before the TryAdd below. Otherwise the
            // new client would lose to it and be released.
            await DisconnectAsync(channelName).ConfigureAwait(false);

            IPlcChannel channel = _clientFactory.CreateChannel(definition.DriverKey, definition.Options);
            OperateResult result = await Task.Run(channel.Connect).ConfigureAwait(false);
            if (!result.IsSuccess)
            {
                // A failed client is disposed and nothing is stored, so IsConnected reports false
                // for this name afterwards.
                channel.Dispose();
                throw new InvalidOperationException(result.Message);
            }

            // A concurrent caller may have stored its session meanwhile; that one is kept and this
            // client is released, so no connected client is left undisposed.
            if (!_channels.TryAdd(channelName, channel))
            {
                channel.Disconnect();
                channel.Dispose();
            }
        }

        public async Task DisconnectAsync(string channelName)
        {
            // Removing the entry first hides the session from other callers before the slow
            // disconnect runs. An unknown name is a no-op.
            if (!_channels.TryRemove(channelName, out IPlcChannel? channel))
                return;

            await Task.Run(() =>
            {
                channel.Disconnect();
                channel.Dispose();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Blank names return false before the lookup, which would throw for a null key.
        /// </summary>
        public bool IsConnected(string channelName)
            => !string.IsNullOrWhiteSpace(channelName)
               && _channels.TryGetValue(channelName, out IPlcChannel? channel)
               && channel.IsHealthy;

        public IPlcChannel GetRequiredChannel(string channelName)
        {
            if (_channels.TryGetValue(channelName, out IPlcChannel? channel) && channel.IsHealthy)
                return channel;

            throw new InvalidOperationException($"PLC channel is not connected: {channelName}");
        }
    }
}
