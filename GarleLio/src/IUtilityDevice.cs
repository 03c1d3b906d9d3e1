namespace GarleLio
{
    /// <summary>
    /// Representa un dispositivo que puede realizar tareas extras en la red.
    /// </summary>
    public interface IUtilityDevice : IDevice
    {
        /// <summary>
        /// The addresses come back as strings, the same form INetDevice.Connect accepts.
        /// </summary>
        string[] DetectDevicesIPs();
    }
}
