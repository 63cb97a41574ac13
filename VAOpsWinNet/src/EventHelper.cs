using System.Reflection;
using System.Windows;

namespace VAOpsWinNet
{
    public static class EventHelper
    {
        private static readonly PropertyInfo _handlersStore =
            typeof(UIElement).GetProperty("EventHandlersStore", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Removes the element's handlers of routedEvent, or of every routed event when it is null,
        /// so that handlers no longer keep their owners alive.
        /// </summary>
        public static void RemoveAllEventHandlers(UIElement element, RoutedEvent routedEvent)
        {
            var store = _handlersStore?.GetValue(element, null);
            if (store == null)
                return;

            var getHandlers = store.GetType().GetMethod("GetRoutedEventHandlers",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var re in routedEvent != null ? new[] { routedEvent } : EventManager.GetRoutedEvents())
            {
                if (getHandlers.Invoke(store, new object[] { re }) is RoutedEventHandlerInfo[] handlers)
                {
                    foreach (var info in handlers)
                        element.RemoveHandler(re, info.Handler);
                }
            }
        }
    }
}
