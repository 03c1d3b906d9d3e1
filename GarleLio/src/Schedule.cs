using System.Runtime.Serialization;

namespace GarleLio
{
    /// <summary>
    /// Representa un plan de trabajo (horario de acceso).
    /// </summary>
    [DataContract]
    public struct Schedule
    {
        private int id;
        private string name;
        private SchedulingDay[] days;

        /// <summary>
        /// Used as both the device schedule ID and the access group ID; SetUserSchedule keeps only
        /// its low byte.
        /// </summary>
        [DataMember]
        public int ID
        {
            get { return this.id; }
            set { this.id = value; }
        }
        [DataMember]
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }
        /// <summary>
        /// Días del plan de trabajo, cada uno con sus segmentos de tiempo.
        /// </summary>
        [DataMember]
        public SchedulingDay[] Days
        {
            get { return this.days; }
            set { this.days = value; }
        }
    }
}
