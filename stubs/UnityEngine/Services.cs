// Stand-in for Unity.Addressables, Unity.ResourceManager and UnityEngine.Networking (UNet HLAPI): assets by address, and messages written to bytes and handed to every started client.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static readonly Dictionary<string, Object> catalog = new Dictionary<string, Object>();

        /// <summary>
        /// Completes at once: a missing key or wrong type gives a null Result rather than a failed
        /// operation as in real Addressables, and Completed runs its handler as soon as it is
        /// added.
        /// </summary>
        public static ResourceManagement.AsyncOperations.AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            new ResourceManagement.AsyncOperations.AsyncOperationHandle<T>(catalog.TryGetValue((string)key, out var asset) ? asset as T : null);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        public T Result { get; }
        public AsyncOperationHandle(T result) { Result = result; }
        public event Action<AsyncOperationHandle<T>> Completed { add => value(this); remove { } }
    }
}

namespace UnityEngine.Networking
{
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(int value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }
        public int ReadInt32() => reader.ReadInt32();
        public float ReadSingle() => reader.ReadSingle();
        public bool ReadBoolean() => reader.ReadBoolean();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    public class NetworkMessage
    {
        public NetworkReader reader;
        public T ReadMessage<T>() where T : MessageBase, new()
        {
            var message = new T();
            message.Deserialize(reader);
            return message;
        }
    }

    public class NetworkClient
    {
        public static readonly List<NetworkClient> allClients = new List<NetworkClient>();
        readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        public NetworkClient() => allClients.Add(this);
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void Shutdown() => allClients.Remove(this);

        internal void Receive(short msgType, byte[] bytes)
        {
            if (handlers.TryGetValue(msgType, out var handler))
            {
                handler(new NetworkMessage { reader = new NetworkReader(bytes) });
            }
        }
    }

    public static class NetworkServer
    {
        public static bool active { get; private set; }
        public static bool Listen(int serverPort) => active = true;
        public static void Shutdown() => active = false;

        /// <summary>
        /// Delivers the bytes at once to every NetworkClient constructed and not shut down, with no
        /// connection, unlike UNet, which sends to connected clients over the network.
        /// </summary>
        public static bool SendToAll(short msgType, MessageBase msg)
        {
            if (!active)
            {
                return false;
            }
            var writer = new NetworkWriter();
            msg.Serialize(writer);
            var bytes = writer.ToArray();
            foreach (var client in new List<NetworkClient>(NetworkClient.allClients))
            {
                client.Receive(msgType, bytes);
            }
            return true;
        }
    }
}
