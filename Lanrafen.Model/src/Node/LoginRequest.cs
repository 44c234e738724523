/*
 * Login form data; remember-me starts on, and IsModelValid requires both email and password to be
 * non-blank.
 */
namespace Lanrafen.Model.Node;

public class LoginRequest
{
    public string Email { get; set; }
    public string Password { get; set; }

    public bool RememberMe { get; set; }= true;

    public bool IsModelValid => !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Password);
}
