/*
 * Carries the username, password, remember flag and mode entered for a login request.
 */
namespace BRADAZA.Core.Dtos.Authent
{
    public class LoginDto
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool Remember { get; set; }

        public string Mode { get; set; }
    }
}
