/*
 * Listens for every character death while enabled and ignores deaths of this body or any death
 * while it is not alive. When the body itself landed the kill, its authoritative copy plays a
 * voice line. On the server, the body is healed by 5% scaled by its kill-credit share when the
 * killer is the body itself or a Mahoraga whose owner master is the body's master.
 */
using GojoSatoruMod.Content;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    // Flowing Red Scale. Every kill Sukuna makes restores part of his health; a kill made by a
    // Mahoraga he owns counts as his.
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
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
        }

        private void OnDisable()
        {
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
        }

        private void OnCharacterDeath(DamageReport report)
        {
            if (!body || report == null || report.victimBody == body || !body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }

            if (report.attackerBody == body && body.hasEffectiveAuthority)
            {
                SukunaAssets.TryPlayVoice(body.corePosition, 0.12f, SukunaAssets.HappySound, SukunaAssets.Voice3Sound);
            }

            // The share comes from JujutsuKillCredit, and a share of zero or less pays no heal.
            if (!NetworkServer.active || !JujutsuKillCredit.IsMine(report, body, out float share) || share <= 0f)
            {
                return;
            }

            bool ownMahoraga = body.master && report.attackerMaster && report.attackerOwnerMaster == body.master
                && report.attackerMaster.GetComponent<MahoragaInheritance>();
            if (report.attackerBody != body && !ownMahoraga)
            {
                return;
            }

            // Example: a share of 0.5 heals 0.025, half of the full 5%.
            JujutsuMend.Heal(body.healthComponent, KillHealFraction * share);
            if (share < 1f && !loggedShare)
            {
                // The flag is static, so only the first partial-share heal in the process is
                // logged.
                loggedShare = true;
                Plugin.Log?.LogInfo("sukuna: kill heal paid a share share=" + share.ToString("0.##")
                    + " heal=" + (KillHealFraction * share).ToString("0.###") + " report=once");
            }
        }

    }
}
