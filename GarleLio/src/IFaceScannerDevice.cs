namespace GarleLio
{
    /// <summary>
    /// Representa de un dispositivo que obtiene y procesa rostros.
    /// </summary>
    public interface IFaceScannerDevice : IScannerDevice, IDevice
    {
        /// <summary>
        /// Entrega un valor que indica si el sensor de imágenes está habilitado.
        /// </summary>
        bool CanGetImages();

        /// <summary>
        /// Obtiene la última imagen capturada.
        /// </summary>
        /// <returns>Bytes de la imagen del rostro capturado.</returns>
        byte[] GetLastImage();
    }
}
