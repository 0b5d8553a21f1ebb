/*
 * Turns presses and drags on a horizontal rail into a fraction from 0 to 1 and draws the current
 * value as a fill. Attach adds the component to the rail's own object, stores the callbacks and
 * paints once. Each press or drag step then converts the pointer to a fraction, passes it to seek
 * and repaints by reading the value back through read. The static Dragging flag is shared by every
 * slider and is cleared on release, when a menu refresh is requested.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PrisaDex.ModMenu
{
    // A horizontal rail with a fill sized to the value. Pressing or dragging on
    // the rail seeks to the pointed position; each slider moves only itself.
    internal sealed class ModMenuSlider : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        private RectTransform track;
        private RectTransform fill;
        private TextMeshProUGUI caption;
        /// <summary>
        /// read supplies the value to draw and seek receives the pointed fraction, so after a seek
        /// the fill shows whatever read returns, not the raw pointer position.
        /// </summary>
        private Func<float> read;
        private Action<float> seek;
        private Func<float, string> format;

        // True while a slider is being pressed or dragged.
        internal static bool Dragging { get; private set; }

        internal static ModMenuSlider Attach(
            RectTransform track,
            RectTransform fill,
            TextMeshProUGUI caption,
            Func<float> read,
            Action<float> seek,
            Func<float, string> format)
        {
            ModMenuSlider slider = track.gameObject.AddComponent<ModMenuSlider>();
            slider.track = track;
            slider.fill = fill;
            slider.caption = caption;
            slider.read = read;
            slider.seek = seek;
            slider.format = format;
            slider.Refresh();
            return slider;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            Dragging = true;
            Apply(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            Apply(eventData);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            Dragging = false;
            ModMenuPlugin.RequestRefresh();
        }

        private void Apply(PointerEventData eventData)
        {
            if (track == null || seek == null)
            {
                return;
            }

            // The press camera maps the screen point into the rail's local space; when that
            // conversion fails the event is ignored.
            Camera camera = eventData.pressEventCamera;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(track, eventData.position, camera, out local))
            {
                return;
            }

            float width = track.rect.width;
            if (width <= 0f)
            {
                return;
            }

            // With xMin at -100, a width of 200 and the pointer at local x 50, the fraction is (50
            // + 100) / 200 = 0.75; points past either end clamp to 0 or 1.
            seek.Invoke(Mathf.Clamp01((local.x - track.rect.xMin) / width));
            Refresh();
        }

        internal void Refresh()
        {
            if (track == null || fill == null || read == null)
            {
                return;
            }

            float value;
            try
            {
                // A read that throws or returns a value out of range still yields a drawable value
                // between 0 and 1.
                value = Mathf.Clamp01(read.Invoke());
            }
            catch
            {
                value = 0f;
            }

            fill.anchorMin = new Vector2(0f, 0f);
            fill.anchorMax = new Vector2(value, 1f);
            fill.offsetMin = Vector2.zero;
            fill.offsetMax = Vector2.zero;

            if (caption != null && format != null)
            {
                try
                {
                    caption.text = format.Invoke(value);
                }
                catch
                {
                    caption.text = "";
                }
            }
        }
    }
}
