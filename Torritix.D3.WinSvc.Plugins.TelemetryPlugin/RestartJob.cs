/*
 * Quartz job armed by Platinum after a proxy failure in a job; it starts the rebuilt client's
 * schedule through Platinum.StartPlatinum and completes synchronously.
 */
using System; 
using System.Threading.Tasks;
using Quartz;

namespace Torritix.D3.WinSvc.Plugins.TelemetryPlugin
{
    public class RestartJob : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Platinum.StartPlatinum();
            }
            catch(Exception ex)
            {
                throw ex;
            }

            return Task.CompletedTask;
        }
    }
}
