/*
 * Holds version-one string constants and extends the shared server constants.
 */
namespace Velsavel.WebAPI.Version1
{
    public class Constants : ServerConstants
    {
        public const string UserTypeServicePerson = "ServicePerson";
    }
}
