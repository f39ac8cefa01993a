/*
 * Declares an event hub whose constructor, finalizer, AddEvent and SetEvent all have empty bodies,
 * so creating it or calling either method changes no state.
 */
namespace LogForwarder.Events
{
    internal class EventCenter
    {
        #region constructor & destructor
        /// <summary>
        /// Constructor
        /// </summary>
        public EventCenter()
        {
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~EventCenter()
        {
        }
        #endregion


        #region Interface
        public void AddEvent() { }

        public void SetEvent() { }
        #endregion
    }
}
