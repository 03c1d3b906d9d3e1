namespace GarleLio
{
    /// <summary>
    /// Representa a un dispositivo en el que puede escribirse en el área de memoria que contiene
    /// los datos de usuarios y huellas dactilares.
    /// </summary>
    public interface IStoreDevice : IDevice
    {
        /// <summary>
        /// Obtiene los datos del usuario que coincide en ID con el de la cadena de entrada.
        /// </summary>
        /// <param name="_id">ID de usuario a buscar.</param>
        User GetUser(string _id);

        /// <summary>
        /// Obtiene todos los usuarios (información y huellas).
        /// </summary>
        /// <returns>Arreglo de <see cref="User"/> que contiene información de los
        /// usuarios en el dispositivo.</returns>
        User[] GetUsers();

        /// <summary>
        /// Crea un usuario en el dispositivo.
        /// </summary>
        /// <param name="_user">Información del usuario.</param>
        /// <param name="_fingers">Huellas dactilares del usuario</param>
        void CreateUser(User _user, Fingerprints[] _fingers);

        /// <summary>
        /// Crea varios usuarios.
        /// </summary>
        /// <param name="_user">Información de cada uno de los usuarios</param>
        /// <param name="_fingers">Huellas de cada usuario</param>
        void CreateUsers(User[] _user, Fingerprints[][] _fingers);

        /// <summary>
        /// Elimina un usuario del dispositivo.
        /// </summary>
        /// <param name="_id">ID del usuario a eliminar.</param>
        /// <returns>True si el usuario fue eliminado, basándose en el ID; False si el usuario no existe.</returns>
        bool DeleteUser(string _id);

        /// <summary>
        /// Elimina todos los usuarios.
        /// </summary>
        /// <returns>True si los usuarios fueron eliminados; False en caso contrario.</returns>
        bool DeleteAllUsers();

        /// <summary>
        /// Obtiene todos los planes de trabajo (Schedules).
        /// </summary>
        /// <returns>Arreglo de <see cref="Schedule"/> que contiene los planes de trabajo en el dispositivo.</returns>
        Schedule[] GetSchedules();

        /// <summary>
        /// Crea un plan de trabajo.
        /// </summary>
        /// <param name="_schedule">Plan de trabajo.</param>
        void CreateSchedule(Schedule _schedule);

        /// <summary>
        /// Elimina un plan de trabajo, de acuerdo a su ID.
        /// </summary>
        /// <param name="_id">ID del plan de trabajo a a eliminar.</param>
        void DeleteSchedule(long _id);

        /// <summary>
        /// Elimina todos los planes de trabajo.
        /// </summary>
        void DeleteAllSchedules();

        /// <summary>
        /// Establece plan de trabajo a un usuario dado, de acuerdo a los id's
        /// correspondientes de usuario y de plan de trabajo.
        /// </summary>
        /// <param name="_idUser">ID de usuario.</param>
        /// <param name="_idSchedule">ID de plan de trabajo.</param>
        void SetUserSchedule(string _idUser, long _idSchedule);

        /// <summary>
        /// Obtiene el id del plan de trabajo establecido al usuario.
        /// </summary>
        /// <param name="_idUser">ID de usuario.</param>
        long GetUserSchedule(string _idUser);

        /// <summary>
        /// Obtiene todas las huellas dactilares de un usuario dado.
        /// </summary>
        /// <param name="_idUser">ID del usuario.</param>
        /// <returns>Arreglo de huellas dactilares del usuario.</returns>
        Fingerprints[] GetUserFingerprints(string _idUser);

        /// <summary>
        /// Gets dewices users capacity.
        /// </summary>
        int GetUsersCapacity();

        /// <summary>
        /// Gets device templates capacity.
        /// </summary>
        int GetTemplatesCapacity();

        /// <summary>
        /// Gets device users count.
        /// </summary>
        int GetUsersCount();

        /// <summary>
        /// Gets device templates count.
        /// </summary>
        int GetTemplatesCount();
    }
}
