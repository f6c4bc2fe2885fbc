using System.ServiceProcess;

namespace FenleNex.Win.SharedDependencies.Utilities.Service
{
    /// <summary>
    /// Queries and starts a service through the service control manager.
    /// </summary>
    public static class ServiceHelper
    {
        public static bool IsInstalled(string serviceName)
        {
            return ServiceController.GetServices().Any(service => service.ServiceName == serviceName);
        }

        public static bool IsRunning(string serviceName)
        {
            using ServiceController service = new ServiceController(serviceName);
            return service.Status == ServiceControllerStatus.Running;
        }

        /// <summary>
        /// Starts the service unless it runs already and waits up to timeoutMs milliseconds for it
        /// to report Running (System.ServiceProcess.TimeoutException when it does not).
        /// </summary>
        public static async Task StartAsync(string serviceName, int timeoutMs)
        {
            using ServiceController service = new ServiceController(serviceName);
            if (service.Status != ServiceControllerStatus.Running)
            {
                service.Start();
                await Task.Run(() => service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(timeoutMs)));
            }
        }
    }
}
