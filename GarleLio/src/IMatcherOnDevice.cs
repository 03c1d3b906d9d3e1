namespace GarleLio
{
    /// <summary>
    /// Representa a un dispositivo que recibe en un momento una lectura biométrica
    /// y busca coincidencias en una base de datos interna.
    /// </summary>
    public interface IMatcherOnDevice : IDevice
    {
        /// <summary>
        /// Identification starts and stops through separate calls, and neither returns a result.
        /// </summary>
        void StartIdentify();
        void StopIdentify();
    }
}
