using System;

namespace GarleLio
{
    /// <summary>
    /// Representa a un dispositivo con capacidad de almacenar y procesar un historial
    /// de eventos.
    /// </summary>
    public interface ILoggerDevice : IDevice
    {
        /// <summary>
        /// Implementers must supply both accessors, because callers may read and assign it.
        /// </summary>
        DateTime Time { set; get; }
        LogItem[] GetLog();
        void RecordLog(LogItem item);
        void ClearLog();
    }
}
