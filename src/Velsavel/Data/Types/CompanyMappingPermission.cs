/*
 * Company access levels ordered by value: None 0, Read 1, ReadWrite 2.
 */
namespace Velsavel.Data.Types
{
    public enum CompanyMappingPermission
    {
        None = 0,
        Read = 1,
        ReadWrite = 2
    }
}
