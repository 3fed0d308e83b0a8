using System;
using System.Linq;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// Connection profile for linking a soil moisture probe with the phenometer.
    /// </summary>
    public class ConnectionProfile : ManagementTableBase
    {
        /// <summary>
        /// Plain backing fields with no validation or change notification, so each property below
        /// stores exactly what it is given, null included.
        /// </summary>
        private bool _isActive;
        private string _type;
        private string _typeuid;
        private int? _typeId;

        private string _idstring;
        private string _provider;
        private string _name;
        private string _notes;
        private float _fee;



        /// <summary>
        /// The active/default profile to use when finding the connection.
        /// </summary>
        public bool IsActive { get { return _isActive; } set { _isActive = value; } }
        /// <summary>
        /// The type of connection profile.  This could be "Bluetooth", "Simulation", eg.
        /// </summary>
        public string Type { get { return _type; } set { _type = value; } }
        /// <summary>
        /// The ID of a connection from its type table
        /// </summary>
        public Nullable<int> TypeId { get { return _typeId; } set { _typeId = value; } }
        public string TypeUid { get { return _typeuid; } set { _typeuid = value; } }
        public string IdString { get { return _idstring; } set { _idstring = value; } }
        public string Provider { get { return _provider; } set { _provider = value; } }
        public string Name { get { return _name; } set { _name = value; } }
        public string Notes { get { return _notes; } set { _notes = value; } }
        /// <summary>
        /// Fee is single precision, so values beyond about seven significant digits are rounded
        /// when stored.
        /// </summary>
        public float Fee { get { return _fee; } set { _fee = value; } }

    }
}
