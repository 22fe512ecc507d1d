// Stands in for UnityEngine.EventSystems: the UI base behaviour, the event system that keeps the selection, and the
// scroll handler interface. No pointer is simulated; the host presses buttons and types into fields itself.
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }

    public class BaseEventData
    {
    }

    public class PointerEventData : BaseEventData
    {
    }

    public interface IScrollHandler
    {
        void OnScroll(PointerEventData eventData);
    }

    public class EventSystem : UIBehaviour
    {
        /// <summary>The event system made last; the host makes one for the client's screen.</summary>
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public EventSystem()
        {
            current = this;
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }
    }
}
