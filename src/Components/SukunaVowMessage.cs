using GojoSatoruMod.States;
using RoR2;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Relays a vow from the server to the clients. Every receiver plays the voice cue at the given
    /// position. The price is drained from the cursed energy bar only on the machine that has authority
    /// over the owning body. One message carries both, so the voice line and the cost always match.
    /// </summary>
    public sealed class SukunaVowMessage : INetMessage
    {
        public enum Cue : byte
        {
            Vow,
            Rise
        }

        private Cue cue;
        private NetworkInstanceId kingId;
        private Vector3 at;
        private float price;

        public SukunaVowMessage() { }

        public SukunaVowMessage(Cue cue, NetworkInstanceId kingId, Vector3 at, float price)
        {
            this.cue   = cue;
            this.kingId = kingId;
            this.at    = at;
            this.price = price;
        }

        public void Serialize(NetworkWriter writer)
        {
            // Serialize and Deserialize must keep the same field order and widths, since the
            // reader reads back exactly what the writer wrote: cue byte, id, position, price.
            writer.Write((byte)cue);
            writer.Write(kingId);
            writer.Write(at);
            writer.Write(price);
        }

        public void Deserialize(NetworkReader reader)
        {
            // A byte outside the enum still casts without error, so Cue may hold an unnamed value.
            cue    = (Cue)reader.ReadByte();
            kingId = reader.ReadNetworkId();
            at     = reader.ReadVector3();
            price  = reader.ReadSingle();
        }

        public void OnReceived()
        {
            SukunaVesselVow.Speak(cue, at);
            // The voice cue is played first and on every receiver; a zero or negative price or an
            // invalid id only skips the drain.
            if (price <= 0f || kingId == NetworkInstanceId.Invalid) return;

            GameObject king = Util.FindNetworkObject(kingId);
            // Without the authority check every client holding the object would drain its own
            // copy, so the price would be paid once per machine.
            if (!king || !Util.HasEffectiveAuthority(king)) return;        // only its owner drains it
            CursedEnergyController energy = king.GetComponent<CursedEnergyController>();
            if (!energy) return;

            float before = energy.Current;
            energy.Drain(price);
            Plugin.Log?.LogInfo($"vessel vow: paid price={price:0} bar={before:0}->{energy.Current:0}");
        }
    }
}
