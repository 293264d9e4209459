// Stand-in for RoR2.UI's HUD (hookable Awake, a main container and four skill icons, following the first player's body) and SkillIcon.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public partial class HUD : MonoBehaviour
    {
        static readonly List<HUD> instancesList = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instancesList.AsReadOnly();

        public GameObject mainContainer, targetBodyObject;
        public SkillIcon[] skillIcons;

        void Awake() => On.RoR2.UI.HUD.Run(this, self => self.Build());

        void Build()
        {
            mainContainer = new GameObject("MainContainer", typeof(RectTransform));
            mainContainer.transform.SetParent(transform, false);
            skillIcons = new SkillIcon[4];
            for (int i = 0; i < skillIcons.Length; i++)
            {
                GameObject slot = new GameObject("Skill" + (i + 1), typeof(RectTransform));
                slot.transform.SetParent(mainContainer.transform, false);
                skillIcons[i] = slot.AddComponent<SkillIcon>();
                skillIcons[i].targetSkillSlot = (SkillSlot)i;
                skillIcons[i].iconImage = new GameObject("IconImage", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                skillIcons[i].iconImage.transform.SetParent(slot.transform, false);
            }
        }

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        void Update()
        {
            CharacterMaster master = PlayerCharacterMasterController.instances.Count > 0 ? PlayerCharacterMasterController.instances[0].master : null;
            targetBodyObject = master ? master.GetBodyObject() : null;
        }
    }

    public partial class SkillIcon : MonoBehaviour
    {
        public SkillSlot targetSkillSlot;
        public Image iconImage;
    }
}
