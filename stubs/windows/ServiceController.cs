// Stand-in for the Windows host: the service control manager, over services/ of the stand-in
// machine. A service is started through sc, as the tool on PATH does it.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using WindowsHost;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public static ServiceController[] GetServices() =>
            Directory.GetFiles(Machine.PathOf("services")).Select(file => new ServiceController(Path.GetFileName(file))).ToArray();

        private string[] Service =>
            Machine.ReadService(ServiceName) ?? throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");

        /// <summary>
        /// Read from the machine on every access, so Refresh has nothing to drop.
        /// </summary>
        public ServiceControllerStatus Status => Enum.Parse<ServiceControllerStatus>(Service[1]);

        public void Refresh()
        {
        }

        public void Start()
        {
            using (var sc = Process.Start(new ProcessStartInfo("sc", "start " + ServiceName) { RedirectStandardOutput = true }))
            {
                sc.StandardOutput.ReadToEnd();
                sc.WaitForExit();
                if (sc.ExitCode != 0)
                    throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.", new Win32Exception(sc.ExitCode));
            }
        }

        public void Stop() => Change(Status != ServiceControllerStatus.Stopped, ServiceControllerStatus.Stopped);

        public void Continue() => Change(Status == ServiceControllerStatus.Paused, ServiceControllerStatus.Running);

        private void Change(bool allowed, ServiceControllerStatus to)
        {
            if (!allowed)
                throw new InvalidOperationException($"Cannot change service {ServiceName} from {Status} to {to} on computer '.'.");
            // The end state is written at once; on Windows, Stop and Continue only send the
            // control, the service passes through StopPending or ContinuePending, and
            // WaitForStatus waits for the end.
            Machine.WriteService(ServiceName, Service[0], to.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > end)
                    throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }
    }
}
