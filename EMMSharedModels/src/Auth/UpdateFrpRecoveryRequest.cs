/*
 * Request body carrying a custom FRP recovery toggle, email and user ID.
 */
namespace EMM.Shared.Models.Auth;

public class UpdateFrpRecoveryRequest
{
    public bool UseCustomFrpRecovery { get; set; }
    public string FrpRecoveryEmail { get; set; } = "";
    public string FrpUserId { get; set; } = "";
}
