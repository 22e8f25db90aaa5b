/*
 * Declares a single asynchronous step that turns a DeviceCommand into a DeviceCommandResult.
 */
using EMM.AndroidDPC.Models;
using System.Threading.Tasks;

namespace EMM.AndroidDPC.Services
{
    public interface ICommandExecutionService
    {
        Task<DeviceCommandResult> ExecuteAsync(DeviceCommand command);
    }
}
