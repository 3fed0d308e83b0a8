/*
 * CompanyMapping with an added Name string; the constructor does nothing.
 */
using ServiceStack.DataAnnotations;

namespace Velsavel.Data.Types
{
    public class CompanyMappingExtended : CompanyMapping
	{
		public CompanyMappingExtended()
		{
		}

		public string Name { get; set; }
	}
}
