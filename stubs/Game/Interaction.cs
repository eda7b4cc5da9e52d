// Stand-in for the game's interaction (InteractableObject and the manager that aims at them)
// (the game is not available here). Each frame a ray from the main camera finds the nearest
// interactable collider within its range and hovers it; the interact button uses it while its
// state is Default.
using System;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppScheduleOne.Interaction
{
    public class InteractableObject : MonoBehaviour
    {
        public enum EInteractableState { Default, Invalid, Disabled }

        public string Message = "Interact";
        public EInteractableState State = EInteractableState.Default;
        public float MaxInteractionRange = 5f;
        /// <summary>Where the prompt is drawn.</summary>
        public Collider displayLocationCollider;
        public UnityEvent onHovered = new UnityEvent();
        public UnityEvent onInteractStart = new UnityEvent();

        public void SetMessage(string message) => Message = message;
        public void SetInteractableState(EInteractableState state) => State = state;

        /// <summary>Raised every frame the local player aims at it.</summary>
        public void Hovered() => onHovered.Invoke();
        /// <summary>Raised when the local player presses interact on it.</summary>
        public void StartInteract() => onInteractStart.Invoke();
    }

    public class InteractionManager : Singleton<InteractionManager>
    {
        /// <summary>What the local player aims at this frame, or null.</summary>
        [NonSerialized] public InteractableObject HoveredObject;

        /// <summary>The prompt on screen: the hovered object's message, null when none or it is disabled.</summary>
        public string Prompt
        {
            get
            {
                InteractableObject io = HoveredObject;
                if (io == null || io.State == InteractableObject.EInteractableState.Disabled) return null;
                return io.State == InteractableObject.EInteractableState.Invalid ? io.Message + " (not now)" : io.Message;
            }
        }

        private void Update()
        {
            HoveredObject = Aimed();
            if (HoveredObject == null) return;
            HoveredObject.Hovered();
            if (HoveredObject != null && HoveredObject.State == InteractableObject.EInteractableState.Default
                && GameInput.GetButtonDown(GameInput.ButtonCode.Interact))
                HoveredObject.StartInteract();
        }

        /// <summary>The nearest enabled interactable whose collider the camera ray hits within its range
        /// (also from a vehicle seat: the interactables themselves refuse what a seated player may not do).</summary>
        public static InteractableObject Aimed()
        {
            Camera cam = Camera.main;
            if (cam == null) return null;
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            InteractableObject best = null;
            float bestDistance = float.MaxValue;
            foreach (InteractableObject io in FindObjectsOfType<InteractableObject>())
            {
                if (io == null || !io.enabled) continue;
                foreach (Collider c in io.GetComponentsInChildren<Collider>(false))
                {
                    if (c.GetComponentInParent<InteractableObject>() != io) continue;
                    if (c.Raycast(ray, out RaycastHit hit, io.MaxInteractionRange) && hit.distance < bestDistance)
                    {
                        best = io;
                        bestDistance = hit.distance;
                    }
                }
            }
            return best;
        }
    }
}
