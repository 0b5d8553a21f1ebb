// Stand-in for Unity's UI (UnityEngine.UI), its event system (UnityEngine.EventSystems) and
// UnityEngine.Events. Not Unity: the graphics hold their values and draw nothing; buttons answer
// clicks and submits; UIInput plays the input module, turning a player's pointer and keys into UI
// events for the host.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    // Persistent calls are the ones wired in the editor: Instantiate copies them. Listeners added
    // at run time are not copied.
    public class UnityEvent
    {
        private readonly List<UnityAction> persistent = new List<UnityAction>();
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        // The editor's wiring, for the scenes the game's stand-in builds.
        internal void AddPersistentListener(UnityAction call)
        {
            persistent.Add(call);
        }

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in persistent.Concat(listeners).ToArray())
            {
                call();
            }
        }

        internal UnityEvent Copy()
        {
            var copy = (UnityEvent)Activator.CreateInstance(GetType());
            copy.persistent.AddRange(persistent);
            return copy;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IScrollHandler : IEventSystemHandler
    {
        void OnScroll(PointerEventData eventData);
    }

    public interface ISubmitHandler : IEventSystemHandler
    {
        void OnSubmit(BaseEventData eventData);
    }

    public class BaseEventData
    {
    }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// This stub only stores the object. Unity's SetSelectedGameObject also sends deselect to
        /// the old selection and select to the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }

        private void Awake()
        {
            current = this;
        }

        private void OnDestroy()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }

    // The stand-in's input module: what a player's mouse, keys and gamepad do to the UI.
    public static class UIInput
    {
        // Sends the event to the first object, from the target up, that has a live handler for it.
        public static GameObject ExecuteHierarchy<T>(GameObject target, Action<T> call) where T : IEventSystemHandler
        {
            for (Transform at = target == null ? null : target.transform; at != null; at = at.parent)
            {
                T[] handlers = at.gameObject.components.OfType<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToArray();
                if (handlers.Length > 0)
                {
                    foreach (T handler in handlers)
                    {
                        call(handler);
                    }

                    return at.gameObject;
                }
            }

            return null;
        }

        public static GameObject Click(GameObject target)
        {
            var data = new PointerEventData { position = ((RectTransform)target.transform).WorldRect.center };
            // The click is sent at once here. Unity's input module sends it only after a press and
            // release on the same object, which get their own down and up events.
            return ExecuteHierarchy<IPointerClickHandler>(target, h => h.OnPointerClick(data));
        }

        // Presses at a fraction of the target's width, drags there and lets go.
        public static GameObject Drag(GameObject target, float fraction)
        {
            Rect world = ((RectTransform)target.transform).WorldRect;
            var data = new PointerEventData { position = new Vector2(world.x + (world.width * fraction), world.center.y) };
            GameObject pressed = ExecuteHierarchy<IPointerDownHandler>(target, h => h.OnPointerDown(data));
            // Only one drag is sent, at the end point, with no begin-drag or end-drag events and
            // no drag threshold as in Unity's input module.
            ExecuteHierarchy<IDragHandler>(pressed, h => h.OnDrag(data));
            ExecuteHierarchy<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
            return pressed;
        }

        // A mouse wheel gives 120 a notch.
        public static GameObject Scroll(GameObject target, float notches)
        {
            var data = new PointerEventData { scrollDelta = new Vector2(0f, notches * 120f) };
            return ExecuteHierarchy<IScrollHandler>(target, h => h.OnScroll(data));
        }

        // Moves the selection along the selected control's explicit navigation.
        public static void Move(bool up)
        {
            Selectable selected = Selected();
            // Automatic navigation does nothing here, whereas Unity would pick the nearest
            // selectable in that direction.
            if (selected != null && selected.navigation.mode == Navigation.Mode.Explicit)
            {
                Selectable next = up ? selected.navigation.selectOnUp : selected.navigation.selectOnDown;
                if (next != null)
                {
                    EventSystem.current.SetSelectedGameObject(next.gameObject);
                }
            }
        }

        public static GameObject Submit()
        {
            Selectable selected = Selected();
            // Submit bubbles up to parents here, whereas Unity's input modules send it to the
            // selected object alone.
            return selected == null ? null : ExecuteHierarchy<ISubmitHandler>(selected.gameObject, h => h.OnSubmit(new BaseEventData()));
        }

        private static Selectable Selected()
        {
            GameObject selected = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            return selected == null ? null : selected.GetComponent<Selectable>();
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform
        {
            get { return (RectTransform)transform; }
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture2D texture { get; set; }
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    /// <summary>
    /// This stub clips nothing, unlike Unity's mask, which hides children outside its rect.
    /// Host.Walk skips those children instead.
    /// </summary>
    public class RectMask2D : MonoBehaviour
    {
    }

    public struct Navigation
    {
        public enum Mode
        {
            Automatic = 3,
            Explicit = 4,
        }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; }
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            Press();
        }

        public void OnSubmit(BaseEventData eventData)
        {
            Press();
        }

        private void Press()
        {
            if (isActiveAndEnabled && interactable)
            {
                onClick.Invoke();
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3,
        }

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    /// <summary>
    /// This stub answers no drag or scroll events and never moves its content, unlike Unity's
    /// ScrollRect.
    /// </summary>
    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType
        {
            Clamped = 2,
        }

        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public bool inertia { get; set; }
        public MovementType movementType { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
    }
}
