// Stand-in for the Windows service manager as System.ServiceProcess.ServiceController reaches it
// (Mono's throws NotImplementedException); compiled into the programs that use it. The installed
// services are those whose installers ([RunInstaller] ServiceInstaller) are in a program of this
// folder, found by name or display name as on Windows. Start runs that program under mono-service
// in the current folder, Stop sends it SIGTERM so that OnStop runs; it is Running while the
// mono-service lock file names a live process.
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        readonly string name;
        string program, lockFile;

        public ServiceController(string name) { this.name = name; }

        // The service's program, looked up when it is first needed, as Windows does.
        void Find()
        {
            if (program != null) return;
            foreach (string exe in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.exe"))
                foreach (Type type in Assembly.LoadFrom(exe).GetTypes())
                    if (typeof(Installer).IsAssignableFrom(type) && type.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true)
                        foreach (Installer installer in ((Installer)Activator.CreateInstance(type)).Installers)
                            if (installer is ServiceInstaller service && (service.ServiceName == name || service.DisplayName == name))
                            {
                                program = exe;
                                lockFile = Path.Combine(Path.GetDirectoryName(exe), service.ServiceName + ".lock");
                            }
            if (program == null) throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
        }

        int ProcessId
        {
            get
            {
                Find();
                int pid;
                return File.Exists(lockFile) && int.TryParse(File.ReadAllText(lockFile).Trim(), out pid) && Directory.Exists("/proc/" + pid) ? pid : 0;
            }
        }

        public ServiceControllerStatus Status { get { return ProcessId != 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; } }

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running) throw new InvalidOperationException("An instance of the service is already running.");
            Process.Start("mono-service", "-l:\"" + lockFile + "\" -d:\"" + Environment.CurrentDirectory + "\" \"" + program + "\"").WaitForExit();
        }

        public void Stop()
        {
            int pid = ProcessId;
            if (pid == 0) throw new InvalidOperationException("The service has not been started.");
            Process.Start("kill", "-TERM " + pid).WaitForExit();
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end) throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
                Threading.Thread.Sleep(100);
            }
        }

        public void Dispose() { }
    }
}
