// Stand-in for the shared core's hit sync: the authority asks the server, through an R2API network message, to run a registered hit handler.
using System;
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    public static partial class JujutsuHitSync
    {
        private static readonly Dictionary<string, (float range, Action<CharacterBody, Vector3, Vector3, float, bool> onServer)> handlers =
            new Dictionary<string, (float, Action<CharacterBody, Vector3, Vector3, float, bool>)>();

        public static void Register(string key, float limit, Action<CharacterBody, Vector3, Vector3, float, bool> onServer)
        {
            if (handlers.Count == 0) NetworkingAPI.RegisterMessageType<Message>();
            handlers[key] = (limit, onServer);
        }

        public static void Request(CharacterBody body, string key, Vector3 a, Vector3 b, float value, bool blackFlash = false)
        {
            if (body) new Message { body = body.netId, key = key, a = a, b = b, value = value, blackFlash = blackFlash }.Send(NetworkDestination.Server);
        }

        public partial class Message : INetMessage
        {
            public NetworkInstanceId body;
            public string key;
            public Vector3 a;
            public Vector3 b;
            public float value;
            public bool blackFlash;

            public void Serialize(NetworkWriter writer)
            {
                writer.Write(body);
                writer.Write(key);
                writer.Write(a);
                writer.Write(b);
                writer.Write(value);
                writer.Write(blackFlash);
            }

            public void Deserialize(NetworkReader reader)
            {
                body = reader.ReadNetworkId();
                key = reader.ReadString();
                a = reader.ReadVector3();
                b = reader.ReadVector3();
                value = reader.ReadSingle();
                blackFlash = reader.ReadBoolean();
            }

            public void OnReceived()
            {
                if (!NetworkServer.active) return;
                GameObject owner = Util.FindNetworkObject(body);
                CharacterBody caster = owner ? owner.GetComponent<CharacterBody>() : null;
                if (!caster || !handlers.TryGetValue(key, out var handler))
                {
                    Plugin.Log?.LogWarning($"hit sync: dropped key={key} body={(bool)caster}");
                    return;
                }
                float distance = Vector3.Distance(caster.corePosition, a);
                if (distance > handler.range)
                {
                    Plugin.Log?.LogWarning($"hit sync: refused key={key} distance={distance:0.#} range={handler.range:0.#}");
                    return;
                }
                handler.onServer(caster, a, b, value, blackFlash);
            }
        }
    }
}
