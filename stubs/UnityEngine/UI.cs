// Stand-in for the Unity engine's UGUI (UnityEngine.UI) and UnityEvent: plain fields that the bindings
// and the tests read and write; nothing is drawn.
using System;

namespace UnityEngine.Events
{
    /// <summary>
    /// Listeners added to UnityEvent run in the order they were added; the controls only hold
    /// values.
    /// </summary>
    public class UnityEvent
    {
        private Action _calls;

        public void AddListener(Action call)
        {
            _calls += call;
        }

        public void Invoke()
        {
            _calls?.Invoke();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public RectTransform rectTransform { get; } = new RectTransform();

        public virtual Texture mainTexture => null;

        /// <summary>
        /// Does nothing here; Unity's marks the layout, vertices and material for rebuild.
        /// </summary>
        public void SetAllDirty()
        {
        }
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
        public override Texture mainTexture => texture;
    }

    public class Text : Graphic
    {
        public string text { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public Events.UnityEvent onClick { get; } = new Events.UnityEvent();
    }

    public class Slider : MonoBehaviour
    {
        public float value { get; set; }
    }

    public class Toggle : MonoBehaviour
    {
        public bool isOn { get; set; }
    }
}
