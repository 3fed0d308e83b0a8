/*
 * Packs permissions into one int, one bit per right, and turns such a value into the names of its
 * set bits. The *Mask constants group the bits four to a hex digit per area. GetPermissionList
 * tests each known bit in a fixed order, and the UserProfile extension applies it to a profile's
 * Permissions.
 */
using System.Collections.Generic;
using System.Linq;

namespace Velsavel.Data
{
	public class Permissions
	{
		/// <summary>
		/// Each mask ORs the bits of its group. For example, UserMask 240 is 0xF0, covering
		/// UserCreate 0x10 through UserDelete 0x80, and ProfileMask 6 covers only ProfileUpdate 2
		/// and ProfileRead 4.
		/// </summary>
		public const int ProfileMask = 6;
		public const int UserMask = 240;
		public const int CompanyMask = 3840;
		public const int SensorMask = 61440;
		public const int CompaniesMask = 983040;
		public const int ServiceMaskMask = 15728640;
		public const int AdminMask = 251658240;

		/// <summary>
		/// 268435446 is 0x0FFFFFF6: every group bit from ProfileUpdate to AdminDelete, without bits
		/// 0x1 and 0x8 and without UserTypeServicePerson.
		/// </summary>
		public const int AllMask = 268435446;

		public const int ProfileUpdate = 2;
		public const int ProfileRead = 4;
		public const int UserCreate = 0x0010;
		public const int UserUpdate = 0x0020;
		public const int UserRead = 0x0040;
		public const int UserDelete = 0x0080;
		public const int CompanyCreate = 0x0100;
		public const int CompanyUpdate = 0x0200;
		public const int CompanyRead = 0x0400;
		public const int CompanyDelete = 0x0800;
		public const int SensorCreate = 0x1000;
		public const int SensorUpdate = 0x2000;
		public const int SensorRead = 0x4000;
		public const int SensorDelete = 0x8000;
		public const int CompaniesCreate = 0x010000;
		public const int CompaniesUpdate = 0x020000;
		public const int CompaniesRead = 0x040000;
		public const int CompaniesDelete = 0x080000;
		public const int ServiceCyvevoConnect = 0x100000;
		public const int AdminCreate = 0x01000000;
		public const int AdminUpdate = 0x02000000;
		public const int AdminRead = 0x04000000;
		public const int AdminDelete = 0x08000000;

		/// <summary>
		/// This bit lies outside every group mask, and GetPermissionList does not report it.
		/// </summary>
		public const int UserTypeServicePerson = 0x20000000;
		

		/// <summary>
		/// Each constant is a single bit, so AND gives either zero or that bit. For example, 70
		/// (0x46) yields ProfileUpdate, ProfileRead and UserRead, and zero yields an empty list.
		/// ServiceCyvevoConnect is checked last and listed as "CyvevoConnect".
		/// </summary>
		public static IEnumerable<string> GetPermissionList(int permissions)
		{
			var perms = new List<string>();
			if((permissions & ProfileUpdate) > 0) perms.Add("ProfileUpdate");
			if ((permissions & ProfileRead) > 0) perms.Add("ProfileRead");
			if ((permissions & UserCreate) > 0) perms.Add("UserCreate");
			if ((permissions & UserUpdate) > 0) perms.Add("UserUpdate");
			if ((permissions & UserRead) > 0) perms.Add("UserRead");
			if ((permissions & UserDelete) > 0) perms.Add("UserDelete");
			if ((permissions & CompanyCreate) > 0) perms.Add("CompanyCreate");
			if ((permissions & CompanyUpdate) > 0) perms.Add("CompanyUpdate");
			if ((permissions & CompanyRead) > 0) perms.Add("CompanyRead");
			if ((permissions & CompanyDelete) > 0) perms.Add("CompanyDelete");
			if ((permissions & SensorCreate) > 0) perms.Add("SensorCreate");
			if ((permissions & SensorUpdate) > 0) perms.Add("SensorUpdate");
			if ((permissions & SensorRead) > 0) perms.Add("SensorRead");
			if ((permissions & SensorDelete) > 0) perms.Add("SensorDelete");
			if ((permissions & CompaniesCreate) > 0) perms.Add("CompaniesCreate");
			if ((permissions & CompaniesUpdate) > 0) perms.Add("CompaniesUpdate");
			if ((permissions & CompaniesRead) > 0) perms.Add("CompaniesRead");
			if ((permissions & CompaniesDelete) > 0) perms.Add("CompaniesDelete");
			if ((permissions & AdminCreate) > 0) perms.Add("AdminCreate");
			if ((permissions & AdminUpdate) > 0) perms.Add("AdminUpdate");
			if ((permissions & AdminRead) > 0) perms.Add("AdminRead");
			if ((permissions & AdminDelete) > 0) perms.Add("AdminDelete");
			if ((permissions & ServiceCyvevoConnect) > 0) perms.Add("CyvevoConnect");
			
			return perms;
		}
	}

	public static class PermissionExtensions
	{
		/// <summary>
		/// Wraps the static method, and ToList returns a new list; a null profile throws when
		/// Permissions is read.
		/// </summary>
		public static List<string> GetPermissionList(this Types.UserProfile profile)
		{
			return Permissions.GetPermissionList(profile.Permissions).ToList();
		}
	}
}
