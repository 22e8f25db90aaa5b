/*
 * Reads a provisioning payload that may be null and completes provisioning registration, reporting
 * success as a bool.
 */
using EMM.AndroidDPC.Models.Provisioning;
using System.Threading.Tasks;

namespace EMM.AndroidDPC.Services
{
    public interface IProvisioningService
    {
        Task<ProvisioningPayload?> GetProvisioningPayloadAsync();
        Task<bool> CompleteProvisioningRegistrationAsync();
    }
}
