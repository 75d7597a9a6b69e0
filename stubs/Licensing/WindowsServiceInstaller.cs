/*
 * Stand-in for the licensing library's Windows service installer and the Windows service
 * manager, which do not exist here. Installed services (name, display name, command line) are
 * kept in a file, so they survive a restart of the program. A service is started in service
 * mode under Debian's mono-service, whose lock file holds its process ID; the service counts as
 * Running while that process lives, and stopping it ends the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace IntelliLock.Licensing {
    public enum ServiceState {
        NotInstalled,
        Stopped,
        Running
    }

    public static class WindowsServiceInstaller {
        static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FloatingLicenseService");
        static readonly string RegistryFile = Path.Combine(Folder, "services");

        public static void Install(string serviceName, string displayName, string commandLine) {
            if (ServiceIsInstalled(serviceName)) {
                throw new InvalidOperationException("The service " + serviceName + " is already installed.");
            }
            Directory.CreateDirectory(Folder);
            File.AppendAllLines(RegistryFile, new[] { serviceName + "\t" + displayName + "\t" + commandLine });
        }

        public static void Uninstall(string serviceName) {
            if (!ServiceIsInstalled(serviceName)) {
                throw new InvalidOperationException("The service " + serviceName + " is not installed.");
            }
            StopService(serviceName);
            File.WriteAllLines(RegistryFile, ReadEntries().Where(e => e[0] != serviceName).Select(e => string.Join("\t", e)));
        }

        public static bool ServiceIsInstalled(string serviceName) {
            return Find(serviceName) != null;
        }

        public static ServiceState GetServiceStatus(string serviceName) {
            if (!ServiceIsInstalled(serviceName)) {
                return ServiceState.NotInstalled;
            }
            return RunningProcessId(serviceName) > 0 ? ServiceState.Running : ServiceState.Stopped;
        }

        public static void StartService(string serviceName) {
            string[] entry = Find(serviceName);
            if (entry == null) {
                throw new InvalidOperationException("The service " + serviceName + " is not installed.");
            }
            if (RunningProcessId(serviceName) > 0) {
                return;
            }
            // mono-service sends itself to the background and writes its process ID to the lock file.
            using (Process starter = Process.Start(new ProcessStartInfo("mono-service",
                "-l:" + LockFile(serviceName) + " -d:" + Path.GetDirectoryName(entry[2].Split(' ')[0]) + " " + entry[2]) {
                UseShellExecute = false
            })) {
                starter.WaitForExit();
            }
            WaitFor(() => RunningProcessId(serviceName) > 0);
        }

        public static void StopService(string serviceName) {
            int processId = RunningProcessId(serviceName);
            if (processId <= 0) {
                return;
            }
            using (Process kill = Process.Start(new ProcessStartInfo("kill", processId.ToString()) { UseShellExecute = false })) {
                kill.WaitForExit();
            }
            WaitFor(() => !IsAlive(processId));
            File.Delete(LockFile(serviceName));
        }

        static string LockFile(string serviceName) {
            return Path.Combine(Folder, serviceName + ".lock");
        }

        static int RunningProcessId(string serviceName) {
            int processId;
            string lockFile = LockFile(serviceName);
            if (File.Exists(lockFile) && int.TryParse(File.ReadAllText(lockFile).Trim(), out processId) && IsAlive(processId)) {
                return processId;
            }
            return 0;
        }

        static bool IsAlive(int processId) {
            return Directory.Exists("/proc/" + processId);
        }

        static void WaitFor(Func<bool> condition) {
            for (int i = 0; i < 100 && !condition(); i++) {
                Thread.Sleep(100);
            }
        }

        static string[] Find(string serviceName) {
            return ReadEntries().FirstOrDefault(e => e[0] == serviceName);
        }

        static List<string[]> ReadEntries() {
            if (!File.Exists(RegistryFile)) {
                return new List<string[]>();
            }
            return File.ReadAllLines(RegistryFile).Select(l => l.Split('\t')).Where(e => e.Length == 3).ToList();
        }
    }
}
