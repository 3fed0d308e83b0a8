using System;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// Type, name and uid are stored as plain columns. Anything further goes in the inherited
    /// Preferences JSON.
    /// </summary>
    public class SensorSource : StoredPreferencesManagementTable
    {
        private string _type;
        private string _name;
        private string _uid;

        /// <summary>
        /// The system type of the connection.  Ex: bluetooth, serial, or i2c.
        /// </summary>
        public string Type { get { return _type; } set { _type = value; } }

        /// <summary>
        /// The custom user name of this connection. ex: "Replacement TK Sensor"
        /// </summary>
        public string Name { get { return _name; } set { _name = value; } }

        /// <summary>
        /// The unique id of this connection.  Mostly this is used when linking the connection to a specific phenometer.
        /// </summary>
        public string Uid { get { return _uid; } set { _uid = value; } }
    }
}
