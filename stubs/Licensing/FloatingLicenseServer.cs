/*
 * Stand-in for the licensing library's floating-license server, which cannot be had here. It
 * keeps the server's address while it runs and refuses every seat, so its list of current
 * users stays empty.
 */
using System.Collections.Generic;

namespace IntelliLock.Licensing {
    public sealed class FloatingLicenseServer {
        public static readonly FloatingLicenseServer Instance = new FloatingLicenseServer();

        readonly List<string> _users = new List<string>();
        string _address;

        public static int CurrentUserCount {
            get { lock (Instance._users) { return Instance._users.Count; } }
        }

        public void CreateServer(string address, int maxReserved, bool canDevLicense, bool canRuntimeLicense, int expired, int period) {
            _address = address;
        }

        public void CloseServer() {
            _address = null;
            lock (_users) { _users.Clear(); }
        }

        /// <summary>
        /// One line a current user; no seat is ever granted, so the list is empty.
        /// </summary>
        public List<string> GetProcessesWithPorts() {
            lock (_users) { return new List<string>(_users); }
        }
    }
}
