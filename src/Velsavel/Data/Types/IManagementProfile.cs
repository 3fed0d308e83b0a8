/*
 * Shared record shape: an Id, creation time and author, and optional modification details.
 */
using System;

namespace Velsavel.Data.Types
{
	public interface IManagementProfile
	{
		int Id { get; set; }

		DateTime Created { get; set; }
		
		string CreatedBy { get; set; }
		
		DateTime? Modified { get; set; }
		
		string ModifiedBy { get; set; }
	}
}
