namespace GarleLio
{
    /// <summary>
    /// Representa un dispositivo que se usa para match. La base de datos está guardada en otro dispositivo
    /// o en una base de datos remota.
    /// </summary>
    public interface IMatcherUsingDevice : IDevice
    {
        /// <summary>
        /// Realiza la verificación de la huella biométrica con la guardada en el
        /// lector en la posición definida por <paramref name="userId"/>.
        /// </summary>
        /// <param name="userId">ID del usuario en la posición del lector</param>
        /// <param name="template">Plantilla de la huella capturada</param>
        bool Verify(string userId, string template);

        /// <summary>
        /// Realiza la identificación de la huella biométrica con las guardadas en el
        /// lector.
        /// </summary>
        /// <param name="template">Plantilla de la huella capturada</param>
        /// <returns>Usuario identificado</returns>
        string Identify(string template);
    }
}
