using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;

namespace GojoSatoruMod.States;

/// <summary>
/// A live shadow refuses the call server-side (MahoragaSummon.Summon), so a
/// refused cast must not spend the body's CE charge. CanExecute and IsReady
/// take the same gate so the HUD agrees with the cast.
/// </summary>
public sealed class SukunaTenShadowsSkillDef : CursedEnergySkillDef
{
    public override bool CanExecute(GenericSkill skillSlot)
    {
        // Checked before the base charge test so a blocked cast spends nothing.
        if (Blocked(skillSlot)) return false;
        return base.CanExecute(skillSlot);
    }

    public override bool IsReady(GenericSkill skillSlot)
    {
        return base.IsReady(skillSlot) && !Blocked(skillSlot);
    }

    // Blocked with no shadow prefab, while the Mahoraga item is held with the
    // expansion enabled, or while a shadow is alive.
    private static bool Blocked(GenericSkill skillSlot)
    {
        // Without a shadow prefab the summon can never succeed, so the skill stays blocked for
        // every body.
        if (!MahoragaSummon.MasterPrefab) return true;
        CharacterBody body = skillSlot ? skillSlot.characterBody : null;
        // With no body to inspect the skill is not blocked here and the base check decides.
        if (!body) return false;
        if (MahoragaItem.Def && body.inventory
            && body.inventory.GetItemCountEffective(MahoragaItem.Def) > 0
            && JujutsuExpansion.Enabled) return true;
        return SukunaForm.HasLivingShadow(body.master);
    }
}
