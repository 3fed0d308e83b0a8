using System;
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
	/// <summary>
	/// Company record whose Id is what CompanyMapping.CompanyId stores when items are mapped to it.
	/// </summary>
	public class CompanyProfile : ManagementTableBase
	{
        private string _name;

		private string _contact;

        private string _position;

		private string _email;

		private string _mobile;

        private string _phone;

        private string _address;

		public string Name
		{
            get { return this._name; }
            set { this._name = value; }
		}

        /// <summary>
        /// This is the name of the company rep the follower is manglaing
        /// </summary>
        /// <value>The contact.</value>
		public string Contact
		{
            get { return this._contact; }
            set { this._contact = value; }
		}

        /// <summary>
        /// This is the position within the company that the staff member holds
        /// </summary>
        /// <value>The position.</value>
        public string Position
        {
            get { return this._position; }
            set { this._position = value; }
        }

		public string Email
		{
            get { return this._email; }
            set { this._email = value; }
		}

		public string Mobile
		{
            get { return this._mobile; }
            set { this._mobile = value; }
		}

        public string Phone 
		{
            get { return this._phone; }
            set { this._phone = value; }
        }

        public string Address 
		{
            get { return this._address; }
            set { this._address = value; }
        }

        /// <summary>
        /// Stored as given; nothing here checks it against a list of time zones.
        /// </summary>
        public string TimeZoneId { get; set; }

        /// <summary>
        /// If the profile is for a scheme, then this field can be populated with the managing company.
        /// This is generally used for login, to determine if the login should be allowed or not, or whether
        /// they get some power over other mapped companies, etc.
        /// </summary>
        /// <value>The management company identifier.</value>
        public int? ManagementCompanyId { get; set; }
	
		/// <summary>
		/// If the profile being described here is directly operated by a company, they will publish to Velsavel (the SchemeCompanyMap will be populated),
		/// in which case they could have their own customers (and User accounts). This value will be that company.
		/// </summary>
		/// <value>The scheme company identifier.</value>
		public int? SchemeCompanyId { get; set; }

        /// <summary>
        /// Declared with a 300-character limit and indexed in the ServiceStack schema.
        /// </summary>
        [StringLength(300)]
        [Index]
		public string ReferenceIds { get; set; }
	}
}
