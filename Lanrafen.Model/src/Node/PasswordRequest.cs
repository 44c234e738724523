/*
 * Request shapes for changing a password, completing a two-factor login with a token and code, and
 * enabling two-factor with a code.
 */
namespace Lanrafen.Model.Node;

public class PasswordRequest
{
    public string UserName { get; set; }
    public string OldPassword { get; set; }
    public string NewPassword { get; set; }
}

public class Login2FARequest
{
    public string Token { get; set; }
    public string AuthCode { get; set; }
}

public class Enable2FARequest
{
    public string AuthCode { get; set; }
}
