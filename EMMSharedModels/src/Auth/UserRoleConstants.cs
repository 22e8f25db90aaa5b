/*
 * Holds the four role codes and turns any raw role string into one of them, and from there into a
 * readable label.
 */
namespace EMM.Shared.Models.Auth;

public static class UserRoleConstants
{
    public const string SuperAdmin = "SUPER_ADMIN";
    public const string NationalSuperStockist = "NATIONAL_SUPER_STOCKIST";
    public const string StateDistributor = "STATE_DISTRIBUTOR";
    public const string Dealer = "DEALER";

    /// <summary>
    /// Null, blank or unrecognised input falls through to Dealer, so a result is always one of the
    /// four codes; " state_distributor " becomes STATE_DISTRIBUTOR.
    /// </summary>
    public static string Normalize(string? role) => role?.Trim().ToUpperInvariant() switch
    {
        SuperAdmin => SuperAdmin,
        NationalSuperStockist => NationalSuperStockist,
        StateDistributor => StateDistributor,
        _ => Dealer
    };

    /// <summary>
    /// Normalizes first, so raw input gets a label too.
    /// </summary>
    public static string ToDisplayLabel(string? role) => Normalize(role) switch
    {
        SuperAdmin => "Super Admin",
        NationalSuperStockist => "National Super Stockist",
        StateDistributor => "State Distributor",
        _ => "Dealer"
    };
}
