// Stand-in for R2API.Networking: messages go through a NetworkWriter to bytes and back, then are received in this process once.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static partial class NetworkingAPI
    {
        internal static readonly HashSet<Type> messageTypes = new HashSet<Type>();

        public static void RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => messageTypes.Add(typeof(TMessage));
    }
}

namespace R2API.Networking.Interfaces
{
    public partial interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public partial interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static partial class NetMessageExtensions
    {
        /// <summary>
        /// The destination is ignored here and the message is received once in this process, while
        /// R2API sends it over the network.
        /// </summary>
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            Type type = message.GetType();
            if (!NetworkingAPI.messageTypes.Contains(type)) throw new InvalidOperationException("Message type not registered: " + type);
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var received = (INetMessage)Activator.CreateInstance(type);
            received.Deserialize(new NetworkReader(writer.ToArray()));
            received.OnReceived();
        }
    }
}
