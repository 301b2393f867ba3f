// Stand-in for UI Toolkit's panel side (UnityEngine.UIElements: PanelSettings, PanelScaleMode, UIDocument). A document
// with panel settings has a root element; nothing draws it. Open documents are listed for the host (UIHost).
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; }
        public float scale { get; set; } = 1f;
        public float sortingOrder { get; set; }
        public bool clearColor { get; set; }
        public int targetDisplay { get; set; }
    }

    public class UIDocument : MonoBehaviour
    {
        private static readonly List<UIDocument> Documents = new List<UIDocument>();
        private VisualElement _root;

        public PanelSettings panelSettings { get; set; }

        // The root comes with the panel: a document without panel settings has none.
        public VisualElement rootVisualElement
        {
            get
            {
                if (_root == null && panelSettings != null)
                {
                    _root = new VisualElement();
                    Documents.Add(this);
                }
                return _root;
            }
        }

        internal static IReadOnlyList<UIDocument> Open() =>
            Documents.FindAll(d => d != null && d.isActiveAndEnabled && d._root != null);

        private void OnDestroy()
        {
            Documents.Remove(this);
        }
    }
}
