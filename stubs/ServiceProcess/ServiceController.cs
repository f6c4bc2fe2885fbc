// Stand-in for System.ServiceProcess.ServiceController (the Windows service control manager),
// compiled into OffShoot.Core only off Windows. There is no service manager here: a service counts as
// installed and running while a process listens on its named pipe (the pipe of the same name, e.g.
// "OffShootService" once `dotnet run --project Service/src` runs; read from Linux's
// /proc/net/unix). It cannot start a service.
namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        // Where .NET puts the socket of a named pipe off Windows.
        private const string PipeSocketPrefix = "CoreFxPipe_";
        private const string UnixSockets = "/proc/net/unix";
        private const string ListeningFlags = "00010000";

        public string ServiceName { get; }

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public ServiceControllerStatus Status =>
            ListeningPipes().Contains(ServiceName) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

        public static ServiceController[] GetServices()
        {
            return ListeningPipes().Select(name => new ServiceController(name)).ToArray();
        }

        /// <summary>
        /// Names of the named pipes some process listens on (a socket file left behind by a stopped
        /// process does not count).
        /// </summary>
        private static List<string> ListeningPipes()
        {
            string socketPrefix = Path.Combine(Path.GetTempPath(), PipeSocketPrefix);
            return File.ReadLines(UnixSockets)
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length == 8 && fields[3] == ListeningFlags && fields[7].StartsWith(socketPrefix))
                .Select(fields => fields[7].Substring(socketPrefix.Length))
                .Distinct()
                .ToList();
        }

        public void Start()
        {
            throw new InvalidOperationException($"Cannot start service '{ServiceName}' here: start it by hand (see README).");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            if (Status != desiredStatus)
            {
                throw new System.ServiceProcess.TimeoutException($"Service '{ServiceName}' did not reach {desiredStatus}.");
            }
        }

        public void Dispose()
        {
        }
    }
}
