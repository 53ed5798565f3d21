/*
 * Username and password pair. The password is kept out of destructured log output, but it is still
 * handed to the ValueEquatable base.
 */
using Destructurama.Attributed;

namespace MITEVEX.Common.Models;

public class LoginCredentialsDto : ValueEquatable
{
    public string Username { get; set; }

    [NotLogged]
    public string Password { get; set; }

    public LoginCredentialsDto()
    {

    }

    public LoginCredentialsDto(string username, string password)
    {
        Username = username;
        Password = password;
    }

    protected override IEnumerable<object> GetPropertyValues()
    {
        return [Username, Password];
    }
}
