// Stand-in for UNet (UnityEngine.Networking): this process is the server and its only client; writers and readers go through real bytes.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public partial struct NetworkInstanceId
    {
        public static readonly NetworkInstanceId Invalid = new NetworkInstanceId(uint.MaxValue);
        public uint Value { get; }

        public NetworkInstanceId(uint value) { Value = value; }

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
    }

    public partial class NetworkIdentity : MonoBehaviour
    {
        private static uint next;
        internal static readonly Dictionary<uint, NetworkIdentity> registry = new Dictionary<uint, NetworkIdentity>();
        private uint id;

        // Ids are handed out on first use; a copy made by Object.Instantiate is not the registered owner and takes its own.
        public NetworkInstanceId netId
        {
            get
            {
                if (!registry.TryGetValue(id, out NetworkIdentity owner) || owner != this) registry[id = ++next] = this;
                return new NetworkInstanceId(id);
            }
        }
    }

    public partial class NetworkBehaviour : MonoBehaviour
    {
        // Unity requires a NetworkIdentity beside every NetworkBehaviour; it is added here on first use.
        public NetworkInstanceId netId => (GetComponent<NetworkIdentity>() ?? gameObject.AddComponent<NetworkIdentity>()).netId;
        public bool isLocalPlayer { get; internal set; }
    }

    public static partial class NetworkServer
    {
        /// <summary>
        /// Always true here; in UNet it is true only while a server is running.
        /// </summary>
        public static bool active => true;

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            NetworkIdentity.registry.TryGetValue(netId.Value, out NetworkIdentity id) && id ? id.gameObject : null;
    }

    public partial class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public NetworkWriter() { writer = new BinaryWriter(stream); }

        public void Write(bool value) => writer.Write(value);
        public void Write(byte value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(string value) => writer.Write(value ?? "");
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);

        /// <summary>
        /// Uses BinaryWriter's 7-bit encoding, and strings get BinaryWriter's length prefix rather
        /// than UNet's own packing, so these bytes match this NetworkReader, not UNet's format.
        /// </summary>
        public void WritePackedUInt32(uint value) => writer.Write7BitEncodedInt((int)value);

        public byte[] ToArray() => stream.ToArray();
    }

    public partial class NetworkReader
    {
        private readonly BinaryReader reader;

        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }

        public bool ReadBoolean() => reader.ReadBoolean();
        public byte ReadByte() => reader.ReadByte();
        public float ReadSingle() => reader.ReadSingle();
        public string ReadString() => reader.ReadString();
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public uint ReadPackedUInt32() => (uint)reader.Read7BitEncodedInt();
    }
}
