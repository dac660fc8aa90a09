/*
 * Stand-in for the game, holding only what the plug-in calls.
 * The game's network layer over the engine's: it finds every [NetworkMessageHandler] static
 * method in the assemblies marked [assembly: HG.Reflection.SearchableAttribute.OptIn] and
 * registers it for its message id, server handlers with the engine's server when the
 * application starts and client handlers on each client as it starts.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Networking
{
    /// <summary>Marks a static method taking a NetworkMessage as the handler of a message id.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class NetworkMessageHandlerAttribute : Attribute
    {
        public short msgType;
        public bool server;
        public bool client;

        /// <summary>Registers every server-side handler with the engine's server.</summary>
        internal static void RegisterServerHandlers()
        {
            foreach ((NetworkMessageHandlerAttribute attribute, NetworkMessageDelegate handler) in FindHandlers())
            {
                if (attribute.server)
                {
                    NetworkServer.RegisterHandler(attribute.msgType, handler);
                }
            }
        }

        /// <summary>Registers every client-side handler on the given client.</summary>
        internal static void RegisterClientHandlers(NetworkClient client)
        {
            foreach ((NetworkMessageHandlerAttribute attribute, NetworkMessageDelegate handler) in FindHandlers())
            {
                if (attribute.client)
                {
                    client.RegisterHandler(attribute.msgType, handler);
                }
            }
        }

        private static System.Collections.Generic.IEnumerable<(NetworkMessageHandlerAttribute, NetworkMessageDelegate)> FindHandlers()
        {
            foreach (MethodInfo method in Console.SearchableMethods())
            {
                NetworkMessageHandlerAttribute attribute = method.GetCustomAttribute<NetworkMessageHandlerAttribute>();
                if (attribute == null)
                {
                    continue;
                }
                Delegate handler = Delegate.CreateDelegate(typeof(NetworkMessageDelegate), method, false);
                if (handler == null)
                {
                    Debug.LogError("Network message handler " + method.DeclaringType + "." + method.Name + " does not take a NetworkMessage.");
                    continue;
                }
                yield return (attribute, (NetworkMessageDelegate)handler);
            }
        }
    }

    /// <summary>The game's network manager.</summary>
    public class NetworkManagerSystem : NetworkManager
    {
        public static event Action<NetworkClient> onStartClientGlobal;

        /// <summary>
        /// Announces a client that has just started: registers the client message handlers on it
        /// and raises <see cref="onStartClientGlobal"/> (the starter's part to call).
        /// </summary>
        public static void StartClient(NetworkClient client)
        {
            NetworkMessageHandlerAttribute.RegisterClientHandlers(client);
            onStartClientGlobal?.Invoke(client);
        }
    }
}
