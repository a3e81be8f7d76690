// Stands in for the engine's UI components: their values are kept (the dump shows texts and sprites), a Button's
// onClick runs when the user clicks it.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class Button : Behaviour
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class CanvasScaler : Behaviour
    {
        public float matchWidthOrHeight { get; set; }
    }

    public class GridLayoutGroup : Behaviour
    {
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
    }
}
