/*
 * Host-side request handling: runs the installed Handler at most once per connection and request
 * id, stores the reply, and resends the stored reply when a client repeats a request.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Networking;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Networking
{
    /// <summary>
    /// The host's answers to client requests; <see cref="Handled"/> answers a repeated request
    /// with the reply it got the first time.
    /// </summary>
    internal static class UcaServerRequests
    {
        public static Func<NetworkConnection, ClientRequestMessage, RequestReplyMessage> Handler { get; set; }

        private static readonly Dictionary<(int connection, long request), RequestReplyMessage> Handled =
            new Dictionary<(int connection, long request), RequestReplyMessage>();

        internal static void OnRequest(NetworkConnection conn, ClientRequestMessage request)
        {
            // Every client numbers its requests from 1, so the connection id has to be part of the
            // key.
            var key = (conn.connectionId, request.RequestId);
            if (!Handled.TryGetValue(key, out RequestReplyMessage reply))
            {
                // A missing Handler, or one that returns null, yields a refusal, which is stored
                // like any other reply.
                reply = Handler?.Invoke(conn, request) ?? new RequestReplyMessage
                {
                    RequestId = request.RequestId,
                    Accepted = false,
                    Info = "No match is running."
                };
                // Overwrites whatever id the handler set, so the reply always names the request it
                // answers.
                reply.RequestId = request.RequestId;
                Handled[key] = reply;
            }
            conn.Send(UcaMsg.RequestReply, reply);
        }

        public static void Reset() => Handled.Clear();
    }
}
