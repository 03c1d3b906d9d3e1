/*
 * Gives each device failure a fixed Spanish text as a shared static instance. Because the
 * constructor is private, the fields declared here are the only ErrorMessage objects, and callers
 * pass these fields around instead of building texts. Message and ToString return the same string,
 * so an instance can go straight into string formatting. The tests check a thrown exception by
 * requiring that its message start with one of these texts, so more detail may follow it.
 */
namespace GarleLio
{
    /// <summary>
    /// Representa un mensaje de error de los dispositivos.
    /// </summary>
    public class ErrorMessage
    {
        /// <summary>
        /// Each field is created once, when the class is first used, and its readonly reference
        /// can't be replaced; these texts are what callers see.
        /// </summary>
        public static readonly ErrorMessage ERR_CANNOT_CLEAR_LOG = new ErrorMessage("No se puede borrar el historial de eventos");
        public static readonly ErrorMessage ERR_CANNOT_CONNECT = new ErrorMessage("No se puede conectar con el dispositivo");
        public static readonly ErrorMessage ERR_CANNOT_CREATE_ACCESS_GROUP = new ErrorMessage("No se puede crear el grupo de acceso");
        public static readonly ErrorMessage ERR_CANNOT_CREATE_SCHEDULE = new ErrorMessage("No se puede crear el plan de trabajo");
        public static readonly ErrorMessage ERR_CANNOT_CREATE_USER = new ErrorMessage("No se puede crear el usuario");
        public static readonly ErrorMessage ERR_CANNOT_DELETE_SCHEDULE = new ErrorMessage("No se puede eliminar el plan de trabajo");
        public static readonly ErrorMessage ERR_CANNOT_DISCONNECT = new ErrorMessage("No se puede desconectar del dispositivo");
        public static readonly ErrorMessage ERR_CANNOT_GET_LOG = new ErrorMessage("No se puede obtener el historial de eventos");
        public static readonly ErrorMessage ERR_CANNOT_GET_SCHEDULES = new ErrorMessage("No se pueden obtener los planes de trabajo");
        public static readonly ErrorMessage ERR_CANNOT_GET_TEMPLATE = new ErrorMessage("No se pueden obtener las huellas dactilares");
        public static readonly ErrorMessage ERR_CANNOT_GET_TIME = new ErrorMessage("No se puede obtener la hora del dispositivo");
        public static readonly ErrorMessage ERR_CANNOT_GET_USER_INFO = new ErrorMessage("No se puede obtener la información del usuario");
        public static readonly ErrorMessage ERR_CANNOT_OPERATE = new ErrorMessage("No se puede realizar la operación");
        public static readonly ErrorMessage ERR_CANNOT_SCHEDULE_USER = new ErrorMessage("No se puede establecer el plan de trabajo al usuario");
        public static readonly ErrorMessage ERR_CANNOT_SET_TIME = new ErrorMessage("No se puede establecer la hora del dispositivo");
        public static readonly ErrorMessage ERR_NOT_IMPLEMENTED = new ErrorMessage("No implementado");

        private string message;

        /// <summary>
        /// Private, so no code outside this class can add a message to the set above.
        /// </summary>
        private ErrorMessage(string message)
        {
            this.message = message;
        }

        /// <summary>
        /// Texto del mensaje de error.
        /// </summary>
        public string Message
        {
            get { return this.message; }
        }

        /// <summary>
        /// Returns the bare text, the same value as Message.
        /// </summary>
        public override string ToString()
        {
            return this.message;
        }
    }
}
