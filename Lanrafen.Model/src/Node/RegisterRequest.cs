/*
 * Sign-up form data: first and last name, email, and a password with its confirmation.
 */
namespace Lanrafen.Model.Node;

public class RegisterRequest
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
    public string PasswordConfirm { get; set; }
}
