using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PrisaDex.ModMenu
{
    // Takes over the ScrollRect's wheel handling: one notch moves the content
    // by a fixed step.
    internal sealed class ModMenuScroll : MonoBehaviour, IScrollHandler
    {
        private RectTransform content;
        private RectTransform viewport;
        private float notchStep;

        /// <summary>
        /// Sensitivity is zeroed so the ScrollRect does not also move the content on the same wheel
        /// event.
        /// </summary>
        internal static void Attach(ScrollRect scroll, RectTransform content, RectTransform viewport, float notchStep)
        {
            scroll.scrollSensitivity = 0f; // notches are handled here instead
            ModMenuScroll handler = scroll.gameObject.AddComponent<ModMenuScroll>();
            handler.content = content;
            handler.viewport = viewport;
            handler.notchStep = notchStep;
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (content == null || viewport == null)
            {
                return;
            }

            float raw = eventData.scrollDelta.y;
            if (Mathf.Approximately(raw, 0f))
            {
                return;
            }

            // Mouse drivers publish ~120 per notch; touch/pad sources may not.
            float notches = Mathf.Abs(raw) > 8f ? raw / 120f : raw;
            notches = Mathf.Clamp(notches, -3f, 3f); // one swipe = a few rows, not flight

            // Content taller than the viewport can scroll by the difference; shorter content gives
            // zero, so it stays pinned at the top.
            float max = Mathf.Max(0f, content.rect.height - viewport.rect.height);
            // Moving up the wheel (positive notches) lowers anchoredPosition.y. With a notch step of
            // 40, two notches down (-2) raise y by 80.
            float target = content.anchoredPosition.y - notches * notchStep;
            // The clamp keeps the list from scrolling past either end, and x is kept as it is.
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Clamp(target, 0f, max));
        }
    }
}
