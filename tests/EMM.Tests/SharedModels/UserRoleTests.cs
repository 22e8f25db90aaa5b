/*
 * Checks that role normalization trims and uppercases its input, keeps known roles, and maps null
 * or unrecognised values such as manager to DEALER, with labels in title case and spaces for
 * underscores.
 */
using EMM.Shared.Models.Auth;

namespace EMM.Tests.SharedModels;

public class UserRoleTests
{
    [Theory]
    [InlineData(" super_admin ", "SUPER_ADMIN", "Super Admin")]
    [InlineData("National_Super_Stockist", "NATIONAL_SUPER_STOCKIST", "National Super Stockist")]
    [InlineData("STATE_DISTRIBUTOR", "STATE_DISTRIBUTOR", "State Distributor")]
    [InlineData("manager", "DEALER", "Dealer")]
    [InlineData(null, "DEALER", "Dealer")]
    public void UnknownRolesFallBackToDealer(string? role, string normalized, string label)
    {
        Assert.Equal(normalized, UserRoleConstants.Normalize(role));
        Assert.Equal(label, UserRoleConstants.ToDisplayLabel(role));
    }
}
