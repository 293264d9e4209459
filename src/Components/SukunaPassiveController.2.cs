using GojoSatoruMod.Content;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// Heals this body when it earns kill credit, and plays a voice line on its own kills.
    /// </summary>
    internal sealed class SukunaPassiveController : MonoBehaviour
    {
        internal const float KillHealFraction = 0.05f;
        private CharacterBody body;
        private static bool loggedShare;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void OnEnable()
        {
            // Subscribed and unsubscribed in matching enable/disable so a disabled body leaves no
            // handler behind.
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
        }

        private void OnDisable()
        {
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
        }

        private void OnCharacterDeath(DamageReport report)
        {
            if (!body || report == null || report.victimBody == body ||
                !body.healthComponent || !body.healthComponent.alive) return;

            // The voice plays on the authority side only, while the heal below is server-only.
            if (report.attackerBody == body && body.hasEffectiveAuthority)
                SukunaAssets.TryPlayVoice(body.corePosition, 0.12f,
                    SukunaAssets.HappySound, SukunaAssets.Voice3Sound);

            float share;
            if (!NetworkServer.active || !JujutsuKillCredit.IsMine(report, body, out share) || share <= 0f) return;

            // Kills by a minion owned by this master count only when that minion carries
            // MahoragaInheritance.
            bool inherited = body.master && report.attackerMaster &&
                             report.attackerOwnerMaster == body.master &&
                             report.attackerMaster.GetComponent<MahoragaInheritance>();
            if (report.attackerBody != body && !inherited) return;

            // The heal scales with the credit share: a 0.5 share heals 0.05 × 0.5 = 0.025.
            JujutsuMend.Heal(body.healthComponent, KillHealFraction * share);
            // Static flag, so a partial share is logged once for all instances.
            if (!loggedShare && share < 1f)
            {
                loggedShare = true;
                GojoSatoruMod.Plugin.Log?.LogInfo(
                    $"sukuna: kill heal paid a share share={share:0.##} heal={KillHealFraction * share:0.###} report=once");
            }
        }
    }
}
