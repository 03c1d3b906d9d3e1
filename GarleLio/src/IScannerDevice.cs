namespace GarleLio
{
    /// <summary>
    /// Representa un dispositivo que puede realizar cualquiera o todos los
    /// procedimientos que implican capturar un dato biométrico.
    /// </summary>
    public interface IScannerDevice : IDevice
    {
        /// <summary>
        /// Obtiene un valor que indica si la captura se está realizando.
        /// </summary>
        bool IsRunning();

        /// <summary>
        /// Obtiene el modo de captura.
        /// </summary>
        ScanMode GetMode();

        /// <summary>
        /// Inicia la captura de huellas dactilares.
        /// </summary>
        void StartScan(ScanMode mode);

        /// <summary>
        /// Cancela la captura de huellas dactilares.
        /// </summary>
        void CancelScan();

        /// <summary>
        /// Entrega el indicador del último proceso con respecto a las huellas dactilares.
        /// </summary>
        ScanResult GetLastResult();

        /// <summary>
        /// Obtiene la plantilla de la última huella dactilar procesada.
        /// </summary>
        /// <returns>Texto con formato json, file o bytes dependiendo del tipo
        /// de dispositivo.</returns>
        string GetLastTemplate();

        /// <summary>
        /// Obtiene el identificador de usuario de la última huella dactilar
        /// procesada.
        /// </summary>
        /// <returns>Valor entre 1 y 4064.</returns>
        string GetLastUser();

        /// <summary>
        /// Establece el id del usuario dueño de la última huella capturada, e indica
        /// si fue correcta la operación.
        /// </summary>
        bool SetLastUser(string _idUser);

        /// <summary>
        /// Handlers run on whatever thread the implementation raises the event from. Each
        /// subscribed handler keeps its target reachable for as long as the device lives, so
        /// unsubscribe when done.
        /// </summary>
        event ScanEventHandler Scanned;

        /// <summary>
        /// This event is separate from Scanned, so callers that need both notifications must
        /// subscribe to each.
        /// </summary>
        event SelectionEventsEventHandler SelectionEvents;
    }
}
