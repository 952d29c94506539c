// The stand-in renderer and pointer: the open canvas read in hierarchy order as text (labels,
// [buttons], {N: input fields}), and a pointer that clicks a button by caption or types into a
// field. The example and the tests share it.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StandIn
{
    public static class Ui
    {
        private static IEnumerable<Component> Controls()
        {
            foreach (var root in Engine.AllObjects().Where(x => x.transform.parent == null && x.GetComponent<Canvas>() != null))
                foreach (var control in Walk(root)) yield return control;
        }

        /// <summary>Buttons and fields stand for their children; what waits for destruction is not drawn.</summary>
        private static IEnumerable<Component> Walk(GameObject item)
        {
            if (!item.activeInHierarchy || Engine.IsDestroying(item)) yield break;
            Component control = item.GetComponent<Button>() ?? (Component)item.GetComponent<TMP_InputField>();
            if (control != null) { yield return control; yield break; }
            var text = item.GetComponent<TextMeshProUGUI>();
            if (text != null && text.text.Length > 0) yield return text;
            foreach (Transform child in item.transform) foreach (var inner in Walk(child.gameObject)) yield return inner;
        }

        private static string Caption(Button button) { return button.GetComponentInChildren<TextMeshProUGUI>()?.text ?? ""; }

        public static bool IsOpen { get { return Controls().Any(); } }

        /// <summary>The open canvas as lines of text; buttons side by side share a line of up to 100 characters.</summary>
        public static string Screen()
        {
            var lines = new List<string>(); int fields = 0; Transform lastButtonParent = null;
            foreach (var control in Controls())
            {
                if (control is Button button)
                {
                    var caption = "[" + Caption(button) + "]";
                    if (lastButtonParent == button.transform.parent && lines[lines.Count - 1].Length + caption.Length < 100) lines[lines.Count - 1] += " " + caption; else lines.Add(caption);
                    lastButtonParent = button.transform.parent;
                    continue;
                }
                lastButtonParent = null;
                if (control is TMP_InputField field) lines.Add("{" + ++fields + ": " + field.text + "}");
                else lines.Add(((TextMeshProUGUI)control).text);
            }
            return string.Join("\n", lines);
        }

        /// <summary>Clicks the N-th button whose caption contains the text.</summary>
        public static bool Click(string text, int n = 1)
        {
            var button = Controls().OfType<Button>().Where(x => Caption(x).IndexOf(text, System.StringComparison.OrdinalIgnoreCase) >= 0).Skip(n - 1).FirstOrDefault();
            if (button == null) return false;
            button.onClick.Invoke();
            return true;
        }

        /// <summary>Types into the N-th field and finishes editing.</summary>
        public static bool Type(int n, string text)
        {
            var field = Controls().OfType<TMP_InputField>().Skip(n - 1).FirstOrDefault();
            if (field == null) return false;
            field.text = text;
            field.onEndEdit.Invoke(text);
            return true;
        }
    }
}
