using System;
using System.Linq;
using Velsavel.Data.Types;

namespace Velsavel.Data.Database
{
    public partial class CyvevoDatabase
    {
        /// <summary>
        /// The company that owns the system's own records, created on the first check
        /// </summary>
        CompanyProfile GetOrAddSystem(IVelsavelDbConnection db)
        {
            // The system company is whichever row is named "System".
            var system = db.Select<CompanyProfile>(q => q.Name == "System").FirstOrDefault();
            if (system == null)
            {
                // This row is created by the first check of a database that has none. It is saved
                // before the admin user, which refers to its Id.
                system = new CompanyProfile() { Created = DateTime.Now, CreatedBy = "System", Name = "System" };
                db.Save(system);
            }
            return system;
        }

        /// <summary>
        /// The system administrator, with all permissions, created on the first check
        /// </summary>
        UserProfile GetOrAddAdmin(IVelsavelDbConnection db)
        {
            // The admin is found by user name. The system company is fetched or created first, so
            // its Id is known before the admin row is saved.
            var admin = db.Select<UserProfile>(q => q.UserName == "admin").FirstOrDefault();
            if (admin == null)
            {
                admin = new UserProfile()
                {
                    Created = DateTime.Now,
                    CreatedBy = "System",
                    Name = "Administrator",
                    UserName = "admin",
                    CompanyId = GetOrAddSystem(db).Id,
                    Permissions = Permissions.AllMask,
                };
                db.Save(admin);
            }
            return admin;
        }
    }
}
