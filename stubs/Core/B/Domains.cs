// Stand-in for the shared core's domain framework: open rooms, barrier walls, level parity, early close and refunds, upkeep after paid time.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    public enum DomainPress { Primary, Secondary, Stop }

    public enum DomainSustainStep { Holding, StoodDry, Expired }

    public partial interface IDomainClosable
    {
        bool DomainStanding { get; }
        float DomainStoodSeconds { get; }
        bool DomainOnPaidTime { get; }
        bool DomainExtended { get; }
        void AcceptDomainPress(DomainPress reason);
    }

    public partial interface IDomainGrowable
    {
        void DomainGrow(float newScale);
    }

    public static partial class DomainRegistry
    {
        private static readonly List<Room> rooms = new List<Room>();

        public partial class Room
        {
            private readonly Func<Vector3> centre;
            private readonly Func<float> radius;

            internal Room(IDomainClosable owner, CharacterBody caster, Func<Vector3> centre, Func<float> radius, bool wallEnabled)
            {
                Owner = owner;
                Caster = caster;
                this.centre = centre;
                this.radius = radius;
                WallEnabled = wallEnabled;
            }

            public IDomainClosable Owner { get; }
            public CharacterBody Caster { get; }
            public bool WallEnabled { get; }
            public bool EnemyInside { get; set; }
            public Vector3 Centre => centre();
            public float Radius => radius();

            internal bool Contains(Vector3 point) => (point - Centre).sqrMagnitude < Radius * Radius;
        }

        internal static List<Room> Rooms
        {
            get
            {
                rooms.RemoveAll(room => room.Owner is UnityEngine.Object owner && !owner);
                return rooms;
            }
        }

        public static Room Open(IDomainClosable owner, CharacterBody caster, Func<Vector3> centre, Func<float> radius, bool mineOnly,
            bool wallEnabled = true, Color? tether = null)
        {
            Close(owner);
            Room room = new Room(owner, caster, centre, radius, wallEnabled);
            rooms.Add(room);
            Plugin.Log?.LogInfo($"domain: opened by {(caster ? caster.name : "nobody")} radius={room.Radius:0.0} walls={wallEnabled}");
            return room;
        }

        public static void Close(IDomainClosable owner)
        {
            rooms.RemoveAll(room => room.Owner == owner);
        }
    }

    public static partial class DomainBarrier
    {
        public static bool FirstWall(Vector3 from, Vector3 to, float margin, out Vector3 hitPoint, out DomainRegistry.Room room)
        {
            hitPoint = to;
            room = null;
            float length = Vector3.Distance(from, to), best = float.MaxValue;
            if (length < 0.0001f) return false;
            Vector3 direction = (to - from) / length;
            foreach (DomainRegistry.Room candidate in DomainRegistry.Rooms)
            {
                if (!candidate.WallEnabled) continue;
                Vector3 offset = from - candidate.Centre;
                float b = Vector3.Dot(offset, direction), radius = candidate.Radius;
                float disc = b * b - (offset.sqrMagnitude - radius * radius);
                if (disc < 0f) continue;
                float t = -b - Mathf.Sqrt(disc);
                if (t < 0f) t = -b + Mathf.Sqrt(disc);
                if (t < 0f || t > length || t >= best) continue;
                best = t;
                room = candidate;
            }
            if (room == null) return false;
            hitPoint = from + direction * Mathf.Max(0f, best - margin);
            return true;
        }

        public static DomainRegistry.Room Divides(Vector3 a, Vector3 b)
        {
            return DomainRegistry.Rooms.Find(room => room.WallEnabled && room.Contains(a) != room.Contains(b));
        }

        public static void Touch(DomainRegistry.Room room, Vector3 at)
        {
            Plugin.Log?.LogInfo($"domain: wall touched at {at}");
        }
    }

    public static partial class DomainDepth
    {
        private static readonly HashSet<CharacterBody> reported = new HashSet<CharacterBody>();

        public static float Parity(CharacterBody body)
        {
            float caster = body ? Mathf.Max(1f, body.level) : 1f;
            float ambient = Run.instance ? Mathf.Max(1f, Run.instance.ambientLevel) : caster;
            return Mathf.Clamp(ambient / caster, 0.5f, 2f);
        }

        public static int ShrineRankOf(float parity)
        {
            return Mathf.Clamp(Mathf.FloorToInt((parity - 1f) / 0.2f), 0, 5);
        }

        public static void ReportOnce(CharacterBody body)
        {
            if (!body || !reported.Add(body)) return;
            float parity = Parity(body);
            Plugin.Log?.LogInfo($"domain depth: {body.name} level={body.level:0.0} parity={parity:0.00} rank={ShrineRankOf(parity)}");
        }
    }

    public static partial class DomainDisengage
    {
        public static float EntryCost(CursedEnergyController energy, GenericSkill domainSkill)
        {
            if (!energy || energy.FreeCasts || !domainSkill || !(domainSkill.skillDef is CursedEnergySkillDef def)) return 0f;
            return energy.Price(def.energyCost + def.energyCostFraction * energy.Maximum);
        }

        public static void PayRefund(CharacterBody body, float entryCost, float remaining, float duration)
        {
            CursedEnergyController energy = body ? body.GetComponent<CursedEnergyController>() : null;
            float refund = entryCost * Mathf.Clamp01(remaining / Mathf.Max(0.01f, duration));
            if (!energy || refund <= 0f) return;
            energy.Current += refund;
            Plugin.Log?.LogInfo($"domain: refund {refund:0.0} of {entryCost:0.0} left={remaining:0.00}s");
        }

        public static void Announce(GameObject owner, DomainPress reason)
        {
            Plugin.Log?.LogInfo($"domain: {(owner ? owner.name : "nobody")} closes reason={reason}");
        }

        public static bool Request(GameObject owner, DomainPress reason)
        {
            foreach (DomainRegistry.Room room in DomainRegistry.Rooms)
                if (room.Owner is Component component && component.gameObject == owner && room.Owner.DomainStanding)
                {
                    room.Owner.AcceptDomainPress(reason);
                    return true;
                }
            return false;
        }
    }

    public partial class DomainSustain
    {
        private const float PressGrace = 0.3f;
        private float allowance, rent, paid;

        public bool Active { get; private set; }
        public bool Wanted { get; private set; }
        public float Remaining { get; private set; }
        public float LiveRent { get; private set; }
        public float Sustained { get; private set; }

        public static float CeilingLifetime(float paidDuration, bool authority)
        {
            return paidDuration * 2f + (authority ? 0f : 1f);
        }

        public static float UpkeepFor(float paidDuration)
        {
            return 60f / Mathf.Max(1f, paidDuration);
        }

        public void Arm(float extraSeconds)
        {
            allowance = Mathf.Max(0f, extraSeconds);
            Wanted = allowance > 0f;
        }

        public bool AcceptPress(DomainPress reason)
        {
            return Active && reason == DomainPress.Primary && Sustained < PressGrace;
        }

        public bool Begin(float paidDuration, float upkeep, bool authority)
        {
            if (!Wanted || allowance <= 0f) return false;
            paid = Mathf.Max(1f, paidDuration);
            rent = upkeep;
            LiveRent = upkeep;
            Remaining = allowance;
            Sustained = 0f;
            Active = true;
            Plugin.Log?.LogInfo($"domain: upkeep begins rent={upkeep:0.0}/s for up to {allowance:0.0}s");
            return true;
        }

        public DomainSustainStep Tick(float deltaTime, CursedEnergyController energy, bool authority)
        {
            if (!Active) return DomainSustainStep.Holding;
            Sustained += deltaTime;
            Remaining -= deltaTime;
            LiveRent = rent * (1f + Sustained / paid);
            if (authority && energy && !energy.FreeCasts && !energy.TrySpend(energy.Price(LiveRent * deltaTime)))
            {
                Stop();
                return DomainSustainStep.StoodDry;
            }
            if (Remaining > 0f) return DomainSustainStep.Holding;
            Stop();
            return DomainSustainStep.Expired;
        }

        public void Stop()
        {
            Active = false;
            Wanted = false;
            Remaining = 0f;
            LiveRent = 0f;
        }
    }
}
