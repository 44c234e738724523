/*
 * The signed-in user as the client holds it: authentication and acceptance flags, identity, role,
 * package, and whether a second factor is required.
 */
namespace Lanrafen.Model.Node;

public class CurrentUser
{
    public bool IsAuthenticated { get; set; }
    public string UserName { get; set; }
    public string EmailAddress { get; set; }
    public string Role { get; set; }
    public string UserId { get; set; }
    public bool IsAccepted { get; set; }
    public string FullName { get; set; }
    public string Note { get; set; }
    public string Package { get; set; }
    public bool Require2FA { get; set; }
    public string TwoFAId { get; set; }
}
