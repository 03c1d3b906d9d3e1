namespace GarleLio
{
    /// <summary>
    /// Representa la disponibilidad de un dispositivo.
    /// </summary>
    public interface IAvailableDevice : IDevice
    {
        /// <summary>
        /// Obtiene un valor que indica si el dispositivo está disponible.
        /// </summary>
        bool IsAlive();
    }
}
