/*
 * Stand-in for the engine's UNet (UnityEngine.Networking), holding only what the plug-in calls.
 * There are no sockets: a host runs the server and its own local client in this process.
 * NetworkWriter and NetworkReader really write and read back the values the messages use;
 * NetworkServer, NetworkClient and NetworkConnection serialise a message when it is sent and hand
 * it to the handler registered for its id on the other side at the start of the next frame step,
 * as a network would. NetworkIdentity keeps its asset id in the private field m_AssetId, which
 * callers set by reflection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>Handler of a received message.</summary>
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    /// <summary>Base of network messages, which write and read their own fields.</summary>
    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer)
        {
        }

        public virtual void Deserialize(NetworkReader reader)
        {
        }
    }

    /// <summary>A received message: its id, the connection it came from and its bytes.</summary>
    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn = null!;
        public NetworkReader reader = null!;

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var msg = new TMsg();
            msg.Deserialize(reader);
            return msg;
        }
    }

    /// <summary>Writes values into a growing byte buffer, little-endian; strings as a packed length and UTF-8.</summary>
    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public NetworkWriter()
        {
            writer = new BinaryWriter(stream, new UTF8Encoding(false));
        }

        public byte[] ToArray() => stream.ToArray();

        public void Write(byte value) => writer.Write(value);

        public void Write(bool value) => writer.Write(value);

        public void Write(int value) => writer.Write(value);

        public void Write(uint value) => writer.Write(value);

        public void Write(long value) => writer.Write(value);

        public void Write(float value) => writer.Write(value);

        /// <summary>Writes a string as its packed UTF-8 byte count and the bytes; null is written as empty.</summary>
        public void Write(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            WritePackedUInt32((uint)bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>Writes 7 bits per byte, low bits first, the top bit marking that more follow.</summary>
        public void WritePackedUInt32(uint value)
        {
            do
            {
                var b = (byte)(value & 0x7F);
                value >>= 7;
                writer.Write(value != 0 ? (byte)(b | 0x80) : b);
            }
            while (value != 0);
        }
    }

    /// <summary>Reads back what a NetworkWriter wrote, in the same order.</summary>
    public class NetworkReader
    {
        private readonly MemoryStream stream;
        private readonly BinaryReader reader;

        public NetworkReader(byte[] buffer)
        {
            stream = new MemoryStream(buffer ?? new byte[0], false);
            reader = new BinaryReader(stream, new UTF8Encoding(false));
        }

        public uint Position => (uint)stream.Position;

        public int Length => (int)stream.Length;

        public byte ReadByte() => reader.ReadByte();

        public bool ReadBoolean() => reader.ReadBoolean();

        public int ReadInt32() => reader.ReadInt32();

        public uint ReadUInt32() => reader.ReadUInt32();

        public long ReadInt64() => reader.ReadInt64();

        public float ReadSingle() => reader.ReadSingle();

        public string ReadString()
        {
            var count = (int)ReadPackedUInt32();
            return Encoding.UTF8.GetString(ReadBytes(count));
        }

        private byte[] ReadBytes(int count)
        {
            var bytes = reader.ReadBytes(count);
            if (bytes.Length < count)
            {
                throw new EndOfStreamException("ReadBytes out of range: " + count + " bytes at " + Position);
            }
            return bytes;
        }

        public uint ReadPackedUInt32()
        {
            uint value = 0;
            for (var shift = 0; shift < 35; shift += 7)
            {
                var b = ReadByte();
                value |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return value;
                }
            }
            throw new InvalidDataException("Packed integer is too long.");
        }
    }

    /// <summary>The id of a spawned networked object.</summary>
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        private readonly uint value;

        public NetworkInstanceId(uint value)
        {
            this.value = value;
        }

        public uint Value => value;

        internal bool IsEmpty() => value == 0;

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.value == b.value;

        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.value != b.value;

        public bool Equals(NetworkInstanceId other) => value == other.value;

        public override bool Equals(object? obj) => obj is NetworkInstanceId other && Equals(other);

        public override int GetHashCode() => (int)value;

        public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A 128-bit asset id, written as 32 hex digits.</summary>
    public struct NetworkHash128 : IEquatable<NetworkHash128>
    {
        internal ulong high;
        internal ulong low;

        /// <summary>Reads 32 hex digits (fewer are padded with zeros on the right).</summary>
        public static NetworkHash128 Parse(string text)
        {
            var hex = (text ?? "").Trim().PadRight(32, '0');
            if (hex.Length > 32)
            {
                hex = hex.Substring(0, 32);
            }
            return new NetworkHash128
            {
                high = ulong.Parse(hex.Substring(0, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                low = ulong.Parse(hex.Substring(16, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            };
        }

        public static bool operator ==(NetworkHash128 a, NetworkHash128 b) => a.Equals(b);

        public static bool operator !=(NetworkHash128 a, NetworkHash128 b) => !a.Equals(b);

        public bool Equals(NetworkHash128 other) => high == other.high && low == other.low;

        public override bool Equals(object? obj) => obj is NetworkHash128 other && Equals(other);

        public override int GetHashCode() => (high ^ low).GetHashCode();

        public override string ToString() => high.ToString("x16") + low.ToString("x16");
    }

    /// <summary>
    /// One end of a link between the server and a client. Sending serialises the message and queues
    /// it for the other end, whose handler for the id receives it at the start of the next frame step.
    /// </summary>
    public class NetworkConnection : IDisposable
    {
        private static readonly Queue<Action> pending = new Queue<Action>();

        public int connectionId;
        public bool isReady;

        internal NetworkConnection? peer;
        internal Func<short, NetworkMessageDelegate?>? peerHandlers;

        /// <summary>Queues the message for the handler registered under msgType on the other end.</summary>
        public virtual bool Send(short msgType, MessageBase msg)
        {
            if (peer == null || peerHandlers == null)
            {
                Debug.LogError("Send: the connection " + connectionId + " is not connected.");
                return false;
            }
            var writer = new NetworkWriter();
            msg.Serialize(writer);
            var bytes = writer.ToArray();
            var from = peer;
            var handlers = peerHandlers;
            pending.Enqueue(() => Deliver(handlers(msgType), msgType, from, bytes));
            return true;
        }

        /// <summary>Drops the link in both directions.</summary>
        public void Dispose()
        {
            if (peer != null)
            {
                peer.peer = null;
                peer = null;
            }
        }

        public override string ToString() => "connection(" + connectionId + ")";

        private static void Deliver(NetworkMessageDelegate? handler, short msgType, NetworkConnection from, byte[] bytes)
        {
            if (handler == null)
            {
                Debug.LogWarning("Unknown message ID " + msgType + " on " + from);
                return;
            }
            try
            {
                handler(new NetworkMessage { msgType = msgType, conn = from, reader = new NetworkReader(bytes) });
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>Delivers the messages queued before this call; ones sent meanwhile wait for the next.</summary>
        internal static void DeliverQueued()
        {
            for (var n = pending.Count; n > 0 && pending.Count > 0; n--)
            {
                pending.Dequeue()();
            }
        }
    }

    /// <summary>The server: its handlers, its connections to clients and its spawned objects.</summary>
    public sealed class NetworkServer
    {
        private static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        private static readonly List<NetworkConnection> connectionList = new List<NetworkConnection>();
        private static uint lastNetId;

        public static bool active { get; private set; }

        /// <summary>Connections to the clients, the local one first.</summary>
        public static ReadOnlyCollection<NetworkConnection> connections => connectionList.AsReadOnly();

        /// <summary>Starts the server (no socket is opened).</summary>
        public static bool Listen(int serverPort)
        {
            active = true;
            return true;
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        internal static NetworkMessageDelegate? Handler(short msgType) =>
            handlers.TryGetValue(msgType, out var h) ? h : null;

        internal static NetworkConnection Accept(NetworkClient client)
        {
            var toClient = new NetworkConnection { connectionId = connectionList.Count, isReady = true };
            var toServer = new NetworkConnection { connectionId = toClient.connectionId, isReady = true };
            toClient.peer = toServer;
            toClient.peerHandlers = client.Handler;
            toServer.peer = toClient;
            toServer.peerHandlers = Handler;
            connectionList.Add(toClient);
            return toServer;
        }

        /// <summary>Sends to every ready client connection; true when all sends succeeded.</summary>
        public static bool SendToAll(short msgType, MessageBase msg)
        {
            var ok = true;
            foreach (var conn in connectionList.ToArray())
            {
                ok &= conn.Send(msgType, msg);
            }
            return ok;
        }

        /// <summary>Sends to the client connection with that id; an unknown id logs an error.</summary>
        public static void SendToClient(int connectionId, short msgType, MessageBase msg)
        {
            var conn = connectionList.Find(c => c.connectionId == connectionId);
            if (conn == null)
            {
                Debug.LogError("SendToClient: no connection with id " + connectionId);
                return;
            }
            conn.Send(msgType, msg);
        }

        /// <summary>Gives the object's NetworkIdentity a net id and makes it findable by that id.</summary>
        public static void Spawn(GameObject obj)
        {
            var identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogError("Spawn: the object has no NetworkIdentity.");
                return;
            }
            if (identity.netIdValue.IsEmpty())
            {
                identity.netIdValue = new NetworkInstanceId(++lastNetId);
            }
            ClientScene.spawned[identity.netIdValue] = obj;
        }

        /// <summary>Makes the object the player of a client connection and spawns it.</summary>
        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            var identity = player.GetComponent<NetworkIdentity>();
            identity.connectionToClient = conn;
            identity.isLocalPlayer = ClientScene.readyConnection != null && conn.connectionId == ClientScene.readyConnection.connectionId;
            Spawn(player);
            return true;
        }

        public static void Destroy(GameObject obj)
        {
            var identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity != null)
            {
                ClientScene.spawned.Remove(identity.netIdValue);
            }
            Object.Destroy(obj);
        }
    }

    /// <summary>A client: its handlers and its connection to the server.</summary>
    public class NetworkClient
    {
        private readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        public NetworkConnection connection { get; internal set; } = null!;

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        internal NetworkMessageDelegate? Handler(short msgType) => handlers.TryGetValue(msgType, out var h) ? h : null;
    }

    /// <summary>The client side: the ready connection, spawned objects and registered prefabs.</summary>
    public class ClientScene
    {
        internal static readonly Dictionary<NetworkInstanceId, GameObject> spawned = new Dictionary<NetworkInstanceId, GameObject>();
        private static readonly Dictionary<NetworkHash128, GameObject> prefabs = new Dictionary<NetworkHash128, GameObject>();

        public static NetworkConnection readyConnection { get; private set; } = null!;

        /// <summary>Connects a client to the server in this process (the host's own client) and makes it ready.</summary>
        public static NetworkClient ConnectLocalServer()
        {
            var client = new NetworkClient();
            client.connection = NetworkServer.Accept(client);
            readyConnection = client.connection;
            return client;
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            spawned.TryGetValue(netId, out var go) && go ? go : null!;

        public static void RegisterPrefab(GameObject prefab)
        {
            var identity = prefab ? prefab.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogError("RegisterPrefab: the prefab has no NetworkIdentity.");
                return;
            }
            prefabs[identity.assetId] = prefab;
        }
    }

    /// <summary>Marks a GameObject as networked: its asset id and, once spawned, its net id.</summary>
    public sealed class NetworkIdentity : MonoBehaviour
    {
#pragma warning disable CS0649 // set by reflection
        private NetworkHash128 m_AssetId;
#pragma warning restore CS0649
        internal NetworkInstanceId netIdValue;

        public NetworkHash128 assetId => m_AssetId;

        public NetworkInstanceId netId => netIdValue;

        public NetworkConnection connectionToClient { get; internal set; } = null!;

        public bool isLocalPlayer { get; internal set; }
    }

    /// <summary>A scripted component of a networked object.</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        private NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();

        public NetworkInstanceId netId => netIdentity != null ? netIdentity.netId : default;

        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;

        public NetworkConnection connectionToClient => netIdentity != null ? netIdentity.connectionToClient : null!;
    }

    /// <summary>Base of the game's network manager.</summary>
    public class NetworkManager : MonoBehaviour
    {
    }
}
