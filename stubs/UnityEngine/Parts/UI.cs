// Stand-in for UnityEngine.UI, UnityEngine.Events, ScriptableObject and TextMeshPro (Il2CppTMPro)
// (the engine is not available here). UI components hold what is set on them; events call their listeners.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class ScriptableObject : Object { }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize = 1 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }
}

namespace UnityEngine.Events
{
    // Under Il2Cpp a delegate wrapper class; a System.Action converts to it.
    public class UnityAction
    {
        private readonly Action _action;

        public UnityAction(Action action) { _action = action; }

        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);

        public void Invoke() => _action();
    }

    // Object.Instantiate gives a field of this type a fresh empty event.
    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public UnityEvent() { }

        public void AddListener(UnityAction call)
        {
            if (call != null) _listeners.Add(call);
        }

        // Listeners run in the order they were added; one added during the call runs next time.
        public void Invoke()
        {
            foreach (UnityAction l in _listeners.ToArray()) l.Invoke();
        }
    }
}

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { TopLeft = 257 }

    public class TMP_Asset : UnityEngine.ScriptableObject { }

    public class TMP_FontAsset : TMP_Asset { }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
