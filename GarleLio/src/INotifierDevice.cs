namespace GarleLio
{
    /// <summary>
    /// Representa de un dispositivo con capacidad de notificación de eventos
    /// en su interior.
    /// </summary>
    public interface INotifierDevice
    {
        /// <summary>
        /// Unlike the other device interfaces, this one does not extend IDevice.
        /// </summary>
        event LogEventHandler LogCreated;
    }
}
