// Stand-in for RoR2's InputBankTest, CharacterMotor and CharacterDirection: input buttons and aim, a plain ground-plane mover, facing.
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public partial class InputBankTest : MonoBehaviour
    {
        public partial struct ButtonState
        {
            public bool down;
            bool wasDown;

            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1, skill2, skill3, skill4, sprint, jump;
        public Vector3 moveVector;
        public Vector3 aimDirection = Vector3.forward;

        public Vector3 aimOrigin
        {
            get
            {
                CharacterBody body = GetComponent<CharacterBody>();
                return body ? body.corePosition : transform.position;
            }
        }
    }

    public partial class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, moveDirection, rootMotion;
        public bool isGrounded, useGravity = true;
        public KinematicCharacterMotor Motor;

        void Awake() => Motor = GetComponent<KinematicCharacterMotor>();

        public void ApplyForce(Vector3 force)
        {
            // Treats the mass as a fixed 100; the game divides by the motor's mass.
            velocity += force / 100f;
            if (velocity.y > 0f) isGrounded = false;
        }

        /// <summary>
        /// Moves the transform directly over a floor fixed at height 0 and never calls Motor; the
        /// game moves the body through the kinematic motor with real collisions.
        /// </summary>
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            CharacterBody body = GetComponent<CharacterBody>();
            Vector3 wanted = Vector3.ProjectOnPlane(moveDirection, Vector3.up) * (body ? body.moveSpeed : 7f);
            Vector3 flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), wanted, (body ? body.acceleration : 80f) * dt * (isGrounded ? 1f : 0.25f));
            velocity = new Vector3(flat.x, velocity.y, flat.z);
            if (useGravity && !isGrounded) velocity.y -= 30f * dt;
            Vector3 position = transform.position + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            isGrounded = position.y <= 0f && velocity.y <= 0f;
            if (position.y <= 0f)
            {
                position.y = 0f;
                if (velocity.y < 0f) velocity.y = 0f;
            }
            transform.position = position;
        }
    }

    public partial class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;

        public Vector3 forward
        {
            get => transform.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(value);
            }
        }

        void Update()
        {
            if (moveVector.sqrMagnitude > 0.01f) forward = moveVector;
        }
    }
}
