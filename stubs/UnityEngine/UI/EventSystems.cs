// Stand-in for the engine's UI event system and the input system's UI module (UnityEngine.UI.dll, Unity.InputSystem.dll); not the real engine.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
        public GameObject currentSelectedGameObject { get; private set; }

        protected override void OnEnable() { if (current == null) current = this; }
        /// <summary>
        /// This only clears current and promotes no other enabled event system. Unity's EventSystem
        /// keeps a list of event systems and falls back to another one.
        /// </summary>
        protected override void OnDisable() { if (current == this) current = null; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject) return;
            var data = new BaseEventData(this);
            var previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            if (previous) foreach (var h in previous.GetComponents<IDeselectHandler>()) if (((Behaviour)h).isActiveAndEnabled) h.OnDeselect(data);
            if (selected) foreach (var h in selected.GetComponents<ISelectHandler>()) if (((Behaviour)h).isActiveAndEnabled) h.OnSelect(data);
        }
    }

    public abstract class BaseInputModule : UIBehaviour { }

    public class EventTrigger : MonoBehaviour { }

    public class BaseEventData
    {
        readonly EventSystem _system;
        public BaseEventData(EventSystem eventSystem) { _system = eventSystem; }
        public BaseInputModule currentInputModule => _system ? _system.currentInputModule : null;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public Camera pressEventCamera { get; set; }
        public bool eligibleForClick { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule
    {
        public float scrollDeltaPerTick { get; set; } = 6f;
        public Vector2 ConvertPointerEventScrollDeltaToTicks(Vector2 scrollDelta) =>
            Mathf.Approximately(scrollDeltaPerTick, 0f) ? Vector2.zero : scrollDelta / scrollDeltaPerTick;
    }
}
