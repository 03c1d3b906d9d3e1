/*
 * Defines the contract for screen devices: a background image, per-user info messages, and keyed
 * Event entries, plus a NewEvents notification that passes the display to handlers.
 */
namespace GarleLio
{
    /// <summary>
    /// Representa un dispositivo con pantalla que visualiza imagen, texto o ambos.
    /// </summary>
    public interface IDisplayDevice : IDevice
    {
        void SetBackground(byte[] _image);

        void SetUserInfo(string _id, string _dept, string _message, int _duration, byte[] _image);

        /// <summary>
        /// The bool reports success, and the data comes back through the ref parameters, which
        /// callers must initialize first.
        /// </summary>
        bool GetUserInfo(string _id, ref string _dept, ref string _message, ref int _duration, ref byte[] _image);

        void SetEvent(int _key, Event _event);

        void SetEvents(EventRecord[] events);

        bool DeleteEvent(int _key);

        bool DeleteAllEvents();

        Event GetEvent(int _key);

        EventRecord[] GetEvents();

        event NewEventsEventHandler NewEvents;
    }
}
