/*
 * Credentials body that Login serializes to JSON and POSTs to /auth/credentials.
 */
namespace Velsavel.Data
{
    public class VelsavelApiAuthRequest
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool RememberMe { get; set; }
    }
}
