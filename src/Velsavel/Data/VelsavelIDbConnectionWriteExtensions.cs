/*
 * Extension methods on IVelsavelDbConnection that read and add DatabaseInformation version rows
 * and delete user and company profiles along with the rows that point at them.
 * DeleteCompanyProfile calls DeleteUserProfile for each of the company's users, so the per-user
 * cleanup also runs inside a company deletion. Both delete methods accept a profile whose Id is 0
 * and first resolve it by UserName or Name. TypeNameToType resolves a type name against the
 * assembly that holds SensorData.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Velsavel.Data.Types;

namespace Velsavel.Data
{
    public static class VelsavelIDbConnectionWriteExtensions
    {
		public static Velsavel.Data.Types.DatabaseInformation GetDatabaseVersionEntry(this IVelsavelDbConnection Db, string version)
        {
            Velsavel.Data.Types.DatabaseInformation rv = null;
            
            // A database without the DatabaseInformation table returns null here instead of being
            // queried.
            if (Db.TableExists("DatabaseInformation"))
            {
                rv = Db.Select<Velsavel.Data.Types.DatabaseInformation>(q => q.Version == version).FirstOrDefault();
            }

            return rv;
		}

		public static Velsavel.Data.Types.DatabaseInformation AddDatabaseVersionEntry(this IVelsavelDbConnection Db, string version)
        {
            // Looking the version up first makes repeated calls with the same version return the
            // stored row rather than save another one.
            Velsavel.Data.Types.DatabaseInformation entry = Db.Select<Velsavel.Data.Types.DatabaseInformation>(q => q.Version == version).FirstOrDefault();

			if (entry == null)
			{
				entry = new Velsavel.Data.Types.DatabaseInformation()
				{
					Created = DateTime.Now,
                    CreatedBy = "System",
					Version = version,
                    Name = "Cyvevo Database"
				};

				Db.Save(entry);
			}
			return entry;
		}

        public static Velsavel.Data.Types.DatabaseInformation GetLatestDatabaseVersionEntry(this IVelsavelDbConnection Db)
        {
            Velsavel.Data.Types.DatabaseInformation rv = null;

            if (Db.TableExists("DatabaseInformation"))
            {
                // Sorts by VersionNumber, breaks ties by Created, and takes the last row, so the
                // highest version wins; e.g. two rows with VersionNumber 2 yield the one created
                // later.
                rv = Db.Select<Velsavel.Data.Types.DatabaseInformation>().OrderBy(q => q.VersionNumber).ThenBy(q => q.Created).LastOrDefault();
            }

            return rv;
        }

        public static void DeleteUserProfile(this IVelsavelDbConnection Db, UserProfile profile)
        {
            // An Id of 0 means the profile was not loaded by key, so it is looked up by UserName,
            // and the first matching user is the one deleted.
            if (profile.Id == 0)
            {
                profile = Db.Select<UserProfile>(q => q.UserName == profile.UserName).FirstOrDefault();

                if (profile == null)
                {
                    throw new Exception("User Id or UserName could not be matched");
                }
            }

            // remove user from readonly access
            if (Db.TableExists("UserToSensor"))
            {
                // The access rows go before the user row so that no UserToSensor or UserToCompany
                // entry is left naming a deleted UserProfile.
                Db.Delete(typeof(UserToSensor), String.Format("UserProfileId = {0}", profile.Id));
            }

            // remove user from company access
            if (Db.TableExists("UserToCompany"))
            {
                Db.Delete(typeof(UserToCompany), String.Format("UserProfileId = {0}", profile.Id));
            }

            // delete the user record
            Db.Delete<UserProfile>(String.Format("Id = {0}", profile.Id));
        }

        public static void DeleteCompanyProfile(this IVelsavelDbConnection Db, CompanyProfile profile)
        {
            if (profile.Id == 0)
            {
                profile = Db.Select<CompanyProfile>(q => q.Name == profile.Name).FirstOrDefault();

                if (profile == null)
                {
                    throw new Exception("Company Id or Name could not be matched");
                }
            }

            // unmap sensors from company
            IEnumerable<SensorProfile> sensors = Db.Select<SensorProfile>(q => q.CompanyId == profile.Id);
            // Sensors are kept and only detached: CompanyId becomes null and Modified is stamped
            // with local time before each update.
            foreach (SensorProfile sensor in sensors)
            {
                sensor.CompanyId = null;
                sensor.Modified = DateTime.Now;
                Db.Update(sensor);
            }

            // delete user records associated with company
            if (Db.TableExists("UserProfile"))
            {
                // Each user of the company goes through DeleteUserProfile, which also removes that
                // user's sensor and company access rows.
                IEnumerable<UserProfile> users = Db.Select<UserProfile>(q => q.CompanyId == profile.Id);
                foreach (UserProfile user in users)
                {
                    Db.DeleteUserProfile(user);
                }
            }

            // unmap stations from company
            IEnumerable<IStationProfile> stations = Db.SelectStations("CompanyId = {0} OR ManagementCompanyId = {0} OR SchemeCompanyId = {0} ", profile.Id);
            // The query matches any of the three company columns, so each column is cleared only
            // where it equals this company; a station that another company manages keeps that
            // link.
            foreach (IStationProfile station in stations)
            {
                if (station.CompanyId == profile.Id)
                {
                    station.CompanyId = null;
                }
                if (station.ManagementCompanyId == profile.Id)
                {
                    station.ManagementCompanyId = null;
                }
                if (station.SchemeCompanyId == profile.Id)
                {
                    station.SchemeCompanyId = null;
                }
                station.Modified = DateTime.Now;
                Db.SaveStation(station);
            }

            // delete company usermaps
            if (Db.TableExists("UserToCompany"))
            {
                // Removes the access rows other users still hold for this company; the company row
                // itself is deleted last.
                Db.Delete(typeof(UserToCompany), String.Format("CompanyProfileId = {0}", profile.Id));
            }

            // delete the company record
            Db.Delete<CompanyProfile>(String.Format("Id = {0}", profile.Id));
        }

        // helpers
        public static Type TypeNameToType(string typename)
        {
            Type type = null;

            // A null, empty or blank name returns null; any other name is qualified with the
            // SensorData assembly, and GetType with throwOnError true throws when no such type
            // exists there.
            if (!String.IsNullOrWhiteSpace(typename))
            {
                string assembly = TypeInfoExtensions.GetTypeDetails(typeof(SensorData)).Assembly.FullName;
                type = Type.GetType(String.Format("{0},{1}", typename, assembly), true);
            }

            return type;
        }
    }
}
