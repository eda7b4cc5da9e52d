// Stand-in for the game's player classes (Player, PlayerMovement, PlayerCamera, the avatar)
// (the game is not available here).
using System;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : NetworkBehaviour
    {
        /// <summary>This machine's player.</summary>
        public static Player Local { get; private set; }
        /// <summary>Every player in the session, remote ones included.</summary>
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList { get; } = new Il2CppSystem.Collections.Generic.List<Player>();

        public bool IsLocalPlayer;
        /// <summary>Stunned. Stand-in: the host sets it.</summary>
        public bool IsTased;
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar;
        /// <summary>The NetworkObject of the vehicle the player sits in, null on foot.</summary>
        [NonSerialized] public NetworkObject CurrentVehicle;

        public void Awake()
        {
            for (int i = PlayerList.Count - 1; i >= 0; i--)
                if (PlayerList[i] == null) PlayerList.RemoveAt(i);
            PlayerList.Add(this);
            if (IsLocalPlayer) Local = this;
        }

        public void OnDestroy()
        {
            for (int i = PlayerList.Count - 1; i >= 0; i--)
                if (ReferenceEquals(PlayerList[i], this)) PlayerList.RemoveAt(i);
            if (ReferenceEquals(Local, this)) Local = null;
        }
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public const float StaminaReserveMax = 100f;

        public bool CanMove = true;
        public CharacterController Controller;
        public float WalkSpeed = 3f;
        public float CurrentStaminaReserve { get; private set; } = StaminaReserveMax;

        public void ChangeStamina(float change, bool notify)
        {
            CurrentStaminaReserve = Mathf.Clamp(CurrentStaminaReserve + change, 0f, StaminaReserveMax);
        }

        // Walks the local player with the movement stick while it may move and sits in nothing.
        private void Update()
        {
            Player me = GetComponent<Player>();
            if (!CanMove || me == null || me.CurrentVehicle != null || GameInput.IsTyping) return;
            Vector2 a = GameInput.MotionAxis;
            if (a.x == 0f && a.y == 0f) return;
            transform.position = transform.position + transform.rotation * new Vector3(a.x, 0f, a.y) * (WalkSpeed * Time.deltaTime);
        }
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public class Avatar : MonoBehaviour
    {
        public AvatarAnimation Animation;
    }

    public class AvatarAnimation : MonoBehaviour
    {
        public Animator _animator;
    }
}
