using System.Runtime.Serialization;

namespace GarleLio
{
    /// <summary>
    /// Representa a un usuario guardado en un dispositivo.
    /// </summary>
    [DataContract]
    public class User
    {
        /// <summary>
        /// Nivel de seguridad de un usuario.
        /// </summary>
        public enum SecurityLevels
        {
            /// <summary>
            /// Drivers map Normal to admin level 0 and anything else to 1.
            /// </summary>
            Normal,
            Administrator
        }

        private string id;
        private string name;
        private string password;
        /// <summary>
        /// Defaults to empty so that the BioEntry Plus driver, which tests Card against "", skips
        /// card setup for users without a card.
        /// </summary>
        private string card = "";
        private bool enabled;
        private SecurityLevels securityLevel;

        [DataMember]
        public string ID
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
        /// The BioEntry Plus driver stores at most the first 15 characters.
        /// </summary>
        [DataMember]
        public string Password
        {
            get { return this.password; }
            set { this.password = value; }
        }
        /// <summary>
        /// Tarjeta del usuario, "customID|cardID" o "cardID"; vacía si no tiene.
        /// </summary>
        [DataMember]
        public string Card
        {
            get { return this.card; }
            set { this.card = value; }
        }
        [DataMember]
        public bool Enabled
        {
            get { return this.enabled; }
            set { this.enabled = value; }
        }
        [DataMember]
        public SecurityLevels SecurityLevel
        {
            get { return this.securityLevel; }
            set { this.securityLevel = value; }
        }
    }
}
