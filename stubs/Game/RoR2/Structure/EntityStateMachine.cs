// Stand-in for RoR2's EntityStateMachine: runs one EntityState at a time with next and interrupt states and priorities.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        public static EntityState InstantiateState(SerializableEntityStateType type) =>
            type.stateType != null ? (EntityState)Activator.CreateInstance(type.stateType) : null;

        void Start()
        {
            if (nextState != null) SetState(nextState);
            else if (state == null) SetState(InstantiateState(initialStateType) ?? new Idle());
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update() => state?.Update();

        void OnDestroy()
        {
            state?.OnExit();
            state = null;
        }

        /// <summary>
        /// Nothing is sent over the network here; the game forwards state changes through its
        /// network state machine component when it has authority.
        /// </summary>
        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            if (state != null)
            {
                state.ModifyNextState(newState);
                state.OnExit();
            }
            state = newState;
            state.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(InstantiateState(mainStateType));

        public bool CanInterruptState(InterruptPriority interruptPriority) =>
            (nextState ?? state) == null || (nextState ?? state).GetMinimumInterruptPriority() <= interruptPriority;

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public bool IsInMainState() => state != null && state.GetType() == mainStateType.stateType;

        public bool HasPendingState() => nextState != null;
    }
}
