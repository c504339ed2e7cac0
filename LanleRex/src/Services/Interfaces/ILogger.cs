/*
 * Logging contract: asynchronous message writing plus a synchronous SandLogsToEmail returning
 * bool.
 */
using System.Threading.Tasks;

namespace LanleRex.Services.Interfaces
{
    public interface ILogger
    {
        Task WriteLogAsync(string message);
        bool SandLogsToEmail();
    }
}
