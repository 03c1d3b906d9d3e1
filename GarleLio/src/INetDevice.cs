namespace GarleLio
{
    /// <summary>
    /// Representa un dispositivo que ha podido ser descubierto en
    /// la red y que puede responder mediante la conexión TCP/IP.
    /// </summary>
    public interface INetDevice : IAvailableDevice, IDevice
    {
        /// <summary>
        /// This overload takes no port, so the port used is left to the implementation.
        /// </summary>
        void Connect(string _ip);

        /// <summary>
        /// TCP ports run from 0 to 65535, and the long type does not enforce that range.
        /// </summary>
        void Connect(string _ip, long _port);

        void Disconnect();

        /// <summary>
        /// Apaga el dispositivo.
        /// </summary>
        void SwitchOff();

        /// <summary>
        /// Reinicia el dispositivo.
        /// </summary>
        void Restart();

        /// <summary>
        /// Cancela el proceso en curso, si lo hubiera.
        /// </summary>
        void Escape();

        /// <summary>
        /// Obtiene la versión del firmware del dispositivo.
        /// </summary>
        string GetFirmwareVersion();

        /// <summary>
        /// Actualiza la ip del dispositivo.
        /// </summary>
        /// <param name="_ip">
        /// La nueva ip del dispositivo.
        /// </param>
        void SetIP(string _ip);
    }
}
