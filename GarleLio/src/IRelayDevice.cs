namespace GarleLio
{
    /// <summary>
    /// Representa un dispeositivo que puede accionar un relevador eléctrico.
    /// </summary>
    public interface IRelayDevice : IDevice
    {
        /// <summary>
        /// Acciona el relevador eléctrico si es que está presente.
        /// </summary>
        /// <param name="_delay">Tiempo en segundos que permanece abierto el relevador.</param>
        void OpenRelay(int _delay);
    }
}
