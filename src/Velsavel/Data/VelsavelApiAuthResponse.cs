/*
 * Login deserializes the JSON reply to /auth/credentials into this and keeps it.
 */
namespace Velsavel.Data
{
    public class VelsavelApiAuthResponse
    {
        public bool Success { get; set; }
        public string[] Cookies { get; set; }
    }
}
