// Stand-in for UnityEngine.EventSystems (the engine is not available here): there is no pointer, so no events are
// raised by the stand-in; EventSystem.current is the last one enabled, and the handler interfaces exist for the
// project's components to implement.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        /// <summary>UI components live on a RectTransform, as in the engine.</summary>
        internal override void OnHierarchyActivated()
        {
            if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>();
            base.OnHierarchyActivated();
        }

        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    public interface IEventSystemHandler { }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        void OnEnable()
        {
            current = this;
        }

        void OnDisable()
        {
            if (current == this) current = null;
        }
    }

    public abstract class BaseInputModule : UIBehaviour { }

    public class StandaloneInputModule : BaseInputModule { }
}
