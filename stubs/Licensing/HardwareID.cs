/*
 * Stand-in for the licensing library's hardware ID, which cannot be had here. It computes an
 * identifier from this machine's own data; each flag chooses whether one part goes in.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace IntelliLock.Licensing {
    public static class HardwareID {
        public static string GetHardwareID(bool cpu, bool board, bool mac, bool disk, bool os, bool machineName) {
            StringBuilder id = new StringBuilder();
            if (cpu) Append(id, ReadLine("/proc/cpuinfo", "model name") + "|" + Environment.ProcessorCount);
            if (board) Append(id, ReadText("/sys/class/dmi/id/board_vendor") + ReadText("/sys/class/dmi/id/board_name") + ReadText("/etc/machine-id"));
            if (mac) Append(id, string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString()).OrderBy(a => a)));
            if (disk) Append(id, string.Join(",", Directory.Exists("/dev/disk/by-uuid")
                ? Directory.GetFiles("/dev/disk/by-uuid").Select(Path.GetFileName).OrderBy(u => u) : Enumerable.Empty<string>()));
            if (os) Append(id, Environment.OSVersion.VersionString);
            if (machineName) Append(id, Environment.MachineName);
            return id.ToString();
        }

        static void Append(StringBuilder id, string part) {
            using (SHA256 sha = SHA256.Create()) {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(part));
                if (id.Length > 0) id.Append('-');
                id.Append(hash[0].ToString("X2")).Append(hash[1].ToString("X2"));
            }
        }

        static string ReadText(string path) {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty; } catch (IOException) { return string.Empty; } catch (UnauthorizedAccessException) { return string.Empty; }
        }

        static string ReadLine(string path, string key) {
            return ReadText(path).Split('\n').FirstOrDefault(l => l.StartsWith(key, StringComparison.Ordinal)) ?? string.Empty;
        }
    }
}
