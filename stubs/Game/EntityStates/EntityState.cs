// Stand-in for RoR2's EntityStates: the state base classes, interrupt priorities and the plain main states of the stock machines.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    /// <summary>
    /// This stub has only three priorities, while RoR2 also has Pain, Stun, Frozen, Vehicle and
    /// Death above PrioritySkill.
    /// </summary>
    public enum InterruptPriority { Any, Skill, PrioritySkill }

    public partial struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }

        public Type stateType { get; }
    }

    public partial class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;

        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public bool isAuthority => Util.HasEffectiveAuthority(gameObject);
        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        public HealthComponent healthComponent => outer.GetComponent<HealthComponent>();
        public TeamComponent teamComponent => outer.GetComponent<TeamComponent>();
        public SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        public InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        public virtual void ModifyNextState(EntityState nextState) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        public TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.None;

        public static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);
    }

    public partial class BaseState : EntityState
    {
        public float damageStat, attackSpeedStat, critStat;

        public override void OnEnter()
        {
            CharacterBody body = characterBody;
            if (!body) return;
            damageStat = body.damage;
            attackSpeedStat = body.attackSpeed;
            critStat = body.crit;
        }

        public Ray GetAimRay()
        {
            InputBankTest bank = inputBank;
            return bank ? new Ray(bank.aimOrigin, bank.aimDirection) : new Ray(transform.position, transform.forward);
        }

        /// <summary>
        /// Recoil is ignored in this stub, while in RoR2 this call adds camera recoil.
        /// </summary>
        public void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }

        public bool RollCrit() => Util.CheckRoll(critStat, characterBody ? characterBody.master : null);
    }

    public partial class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;
    }

    public partial class Idle : EntityState
    {
    }

    public partial class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            InputBankTest bank = inputBank;
            CharacterBody body = characterBody;
            if (!bank || !body) return;
            CharacterMotor motor = characterMotor;
            if (motor) motor.moveDirection = bank.moveVector;
            if (characterDirection) characterDirection.moveVector = bank.moveVector;
            body.isSprinting = bank.sprint.down && bank.moveVector.sqrMagnitude > 0.01f;
            // Only grounded jumps happen here, while RoR2's main state also allows air jumps up to
            // the body's maximum jump count.
            if (motor && bank.jump.justPressed && motor.isGrounded)
            {
                motor.velocity.y = body.jumpPower;
                motor.isGrounded = false;
            }
            SkillLocator skills = skillLocator;
            if (!skills) return;
            Handle(skills.primary, bank.skill1);
            Handle(skills.secondary, bank.skill2);
            Handle(skills.utility, bank.skill3);
            Handle(skills.special, bank.skill4);
        }

        static void Handle(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && skill.skillDef && (skill.skillDef.mustKeyPress ? button.justPressed : button.down)) skill.ExecuteIfReady();
        }
    }
}
