namespace Velsavel.WebAPI.Version1
{
    /// <summary>
    /// Constants shared by the web API's versions
    /// </summary>
    public class ServerConstants
    {
    }
}
