using System;
using ServiceStack.DataAnnotations;
using SQLite;

namespace Velsavel.Data.Types
{
	public class CompanyMapping
	{
		private int _mappedid = 0;
		private int _companyprofileid = 0;
		private int _permissions = 0;
		private string _mapTag;
		private string _mappedTable;

		/// <summary>
		/// Always derived; the empty setter ignores loaded values. ItemId fills the high 32 bits,
		/// CompanyId the low 32, via UInt32 so negatives stay in their half: Site, item 1, company
		/// 2 gives Site_4294967298.
		/// </summary>
		[SQLite.PrimaryKey]
		[ServiceStack.DataAnnotations.PrimaryKey]
		public string Id { get { return _mappedTable + "_" + ((((long)(UInt32)this._mappedid) << 32) | (UInt32)this._companyprofileid).ToString (); } set { } }

		[References(typeof(CompanyProfile))]
		public int CompanyId { get { return _companyprofileid; } set { this._companyprofileid = value; } }

		public int ItemId { get { return _mappedid; } set { _mappedid = value; } }

		public int Permissions { get { return _permissions; } set { _permissions = value; } }

		[ServiceStack.DataAnnotations.Index]
		[SQLite.Indexed]
		public string TableName { get { return _mappedTable; } set { _mappedTable = value; } }

		public string Tag { get { return _mapTag; } set { _mapTag = value; } }

		/// <summary>
		/// Must stay in step with the Id format so keys built here equal stored Ids.
		/// </summary>
		public static string GetMappingKey(string mappedName, int mappedId, int companyId)
		{
			return mappedName + "_" + ((((long)(UInt32)mappedId) << 32) | (UInt32)companyId).ToString ();
		}

		/// <summary>
		/// Creates a new CompanyMapping item that represents the an object being mapped to a company include its permssions
		/// </summary>
		/// <param name="company">The mapped company</param>
		/// <param name="tableItem">The object being mapped</param>
		/// <param name="permission">The access level of the object to the company</param>
		/// <param name="tag">Optional objectTag e.g. used to differentiate between upper/lower site. In this case "upper" or "lower"</param>
		public static CompanyMapping Map<T>(CompanyProfile company, T tableItem, CompanyMappingPermission permission = CompanyMappingPermission.Read, string tag = null) where T : ManagementTableBase
		{
			var map = new CompanyMapping ();
			map.CompanyId = company.Id;
			map.ItemId = tableItem.Id;
			// Uses the generic type argument, so an item passed as a base type records the base
			// name.
			map.TableName = typeof (T).Name;
			map.Permissions = (int)permission;
			map.Tag = tag;

			return map;
		}
	}
}
