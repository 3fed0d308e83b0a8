using System;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    /// <summary>
    /// A user of the system, with the permission bits of Velsavel.Data.Permissions
    /// </summary>
    public class UserProfile : StoredPreferencesManagementTable
    {
        public string Name { get; set; }

        [Index, SQLite.Indexed, References(typeof(CompanyProfile))]
        public int? CompanyId { get; set; }

        [Index, SQLite.Indexed]
        public string UserName { get; set; }

        public string Email { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }

        /// <summary>
        /// Bit mask of Velsavel.Data.Permissions values
        /// </summary>
        public int Permissions { get; set; }

        /// <summary>
        /// True only when every bit of the level is set. For CyvevoAdmin, which combines two masks,
        /// a user holding only one of them fails.
        /// </summary>
        public bool HasPermissions(PermissionLevel level)
        {
            return (Permissions & (int)level) == (int)level;
        }
    }

    /// <summary>
    /// The permission masks a user profile is checked against
    /// </summary>
    public enum PermissionLevel
    {
        /// <summary>
        /// Combines the company and sensor masks, so HasPermissions requires both bits.
        /// </summary>
        CyvevoAdmin = Velsavel.Data.Permissions.CompanyMask | Velsavel.Data.Permissions.SensorMask,
        SystemAdmin = Velsavel.Data.Permissions.AdminMask,
    }

    /// <summary>
    /// Read only access of a user to a sensor
    /// </summary>
    public class UserToSensor
    {
        [PrimaryKey, AutoIncrement, SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Permissions specific to this user and sensor pair, separate from
        /// UserProfile.Permissions.
        /// </summary>
        public int Permissions { get; set; }

        [Index, SQLite.Indexed, References(typeof(UserProfile))]
        public int UserProfileId { get; set; }

        [Index, SQLite.Indexed, References(typeof(SensorProfile))]
        public int SensorProfileId { get; set; }
    }

    /// <summary>
    /// Access of a user to a company
    /// </summary>
    public class UserToCompany
    {
        [PrimaryKey, AutoIncrement, SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Permissions specific to this user and company pair, separate from
        /// UserProfile.Permissions.
        /// </summary>
        public int Permissions { get; set; }

        [Index, SQLite.Indexed, References(typeof(UserProfile))]
        public int UserProfileId { get; set; }

        [Index, SQLite.Indexed, References(typeof(CompanyProfile))]
        public int CompanyProfileId { get; set; }
    }

    /// <summary>
    /// A logger configuration uploaded by a user
    /// </summary>
    public class UserUploadedConfig
    {
        [PrimaryKey, AutoIncrement, SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }

        public int UserProfileId { get; set; }

        public string Sn { get; set; }

        public DateTime? ConfigUpdatedDateTimeUtc { get; set; }
    }
}
