/*
 * Gathers the local unicast addresses of network interfaces that are up, opens one AddressBinding
 * per address on a given port, and reads a per-machine identifier on macOS through IOKit and
 * CoreFoundation. AddressBinder owns the list of bindings: BindAll or BindFamily fill it through
 * AddBinding, HasBindings and CountBoundPorts query it, and ReleaseBindings empties it after
 * waiting for every listener to go inactive. Bindings report back through OnStatusChanged,
 * OnAddressBound and OnAddressUnbound, which forward to the binder's events. MachineIdReader
 * computes its identifier once under a lock and caches it, falling back to an external process and
 * then to a fixed string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

using Licensing;

using Timer = System.Timers.Timer;

namespace Licensing
{
	internal partial class LicenseKeyProvider : LicenseProvider
	{
		internal partial class AddressBinder {
			/// <summary>
			/// Keeps only interfaces whose status is Up; if enumeration raises
			/// NetworkInformationException, an empty sequence is returned instead of the exception.
			/// </summary>
			private static IEnumerable<NetworkInterface> GetActiveInterfaces() {
				try {
					return NetworkInterface.GetAllNetworkInterfaces().Where((NetworkInterface ni) => ni.OperationalStatus == OperationalStatus.Up);
				} catch (NetworkInformationException) {
					return Enumerable.Empty<NetworkInterface>();
				}
			}

			/// <summary>
			/// Collects each distinct unicast address of every up interface, so an address shared
			/// by two interfaces appears once because IPAddress compares by value.
			/// </summary>
			public IEnumerable<IPAddress> GetLocalAddresses() {
				List<IPAddress> iPAddresses = new List<IPAddress>();
				foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up)) {
					foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses) {
						if (!iPAddresses.Contains(info.Address)) {
							iPAddresses.Add(info.Address);
						}
					}
				}
				// Higher ScoreAddress values come first; ToList fixes the order so a caller
				// enumerating the result twice sees the same list.
				return iPAddresses.OrderByDescending(ScoreAddress).ToList();
			}

			/// <summary>
			/// Tries every local address on the same port. A SocketException from one address only
			/// marks the run as failed: with addresses A, B and C where B throws, the default call
			/// keeps A and C, while allowPartial false releases them and throws.
			/// </summary>
			public AddressBinder BindAll(int port, bool allowPartial = true) {
				IEnumerable<IPAddress> addrs = GetLocalAddresses();
				bool failed = false;

				foreach (IPAddress addr in addrs) {
					try {
						AddBinding(addr, port);
					} catch (SocketException) {
						failed = true;
						continue;
					}
				}

				// Checked first, so a run where no binding ended up active throws even when
				// allowPartial is true.
				if (!HasBindings()) {
					throw new InvalidOperationException(AesAlgorithmFactory.Strings.gG94cMwLew(7608));
				}
				if (failed && !allowPartial) {
					// shutdown false skips the per-connection step and only stops and removes the
					// bindings, including any that were in the list before this call.
					ReleaseBindings(shutdown: false);
					throw new InvalidOperationException(AesAlgorithmFactory.Strings.gG94cMwLew(7608));
				}
				return this;
			}

			/// <summary>
			/// The binding is created with this binder as its owner; if the AddressBinding
			/// constructor throws, nothing is added to the list, which is what lets BindAll and
			/// BindFamily move past a failing address.
			/// </summary>
			public AddressBinder AddBinding(IPAddress addr, int port) {
				AddressBinding listener = new AddressBinding(this, addr, port);
				bindings.Add(listener);
				return this;
			}

			/// <summary>
			/// Like BindAll but limited to addresses of one family, such as
			/// AddressFamily.InterNetworkV6; any exception is stored as text in LastError and the
			/// loop goes on, so only the last failure survives and the method never checks that
			/// anything bound.
			/// </summary>
			public AddressBinder BindFamily(int port, AddressFamily addressFamilyFilter) {
				foreach (IPAddress addr in from ip in GetLocalAddresses()
					where ip.AddressFamily == addressFamilyFilter
					select ip)
				{
					try {
						AddBinding(addr, port);
					} catch (Exception obj) {
						LastError = obj.ToString();
					}
				}
				return this;
			}

			/// <summary>
			/// True when at least one binding's qT6vmFpGiy() result reports IsActive; an empty list
			/// gives false.
			/// </summary>
			public bool HasBindings() => bindings.Any((AddressBinding listener) => listener.qT6vmFpGiy().IsActive());

			/// <summary>
			/// With shutdown true, each connection handle from GgFvqZVFuR is first passed to
			/// pTShm54wsE; the ToArray copy lets that call change the underlying collection without
			/// invalidating the loop.
			/// </summary>
			public void ReleaseBindings(bool shutdown) {
				if (shutdown) {
					foreach (AddressBinding listener in bindings) {
						foreach (ListenerHandle connection in listener.GgFvqZVFuR().ToArray()) {
							connection.pTShm54wsE();
						}
					}
				}
				// All is used only for its side effect: the lambda always returns true, so
				// bOfvXmR9hv(true) runs on every binding.
				bindings.All((AddressBinding listener) => {
					listener.bOfvXmR9hv(true);
					return true;
				});
				// Blocks the calling thread, polling every 100 ms, until no binding reports
				// active; the list is cleared only after that.
				while (bindings.Any((AddressBinding listener) => listener.qT6vmFpGiy().IsActive())) {
					Thread.Sleep(100);
				}
				bindings.Clear();
			}

			/// <summary>
			/// Sums x5wv9ylPEL() over all bindings; zero when the list is empty.
			/// </summary>
			public int CountBoundPorts() => bindings.Sum((AddressBinding listener) => listener.x5wv9ylPEL());

			/// <summary>
			/// Raised with the binder as sender; the null-conditional invoke makes raising with no
			/// subscribers a no-op. In the two methods below, the listener argument is not passed
			/// on, so subscribers receive only the connection.
			/// </summary>
			internal void OnStatusChanged(InterfaceStatusArgs ev) {
				StatusChanged?.Invoke(this, ev);
			}

			internal void OnAddressBound(AddressBinding listener, ListenerHandle connection) {
				AddressBound?.Invoke(this, connection);
			}

			internal void OnAddressUnbound(AddressBinding listener, ListenerHandle connection) {
				AddressUnbound?.Invoke(this, connection);
			}

			/// <summary>
			/// Sort key for GetLocalAddresses; delegates to eLEhc7Gf7w.
			/// </summary>
			private int ScoreAddress(IPAddress ip) {
				return eLEhc7Gf7w(ip);
			}
		}

		/// <summary>
		/// Exposes TcpListener's protected Active flag through IsActive, so code outside the
		/// subclass can ask whether Start has been called without a later Stop.
		/// </summary>
		internal class PortListener : TcpListener
		{
			public PortListener(IPEndPoint localEp) : base(localEp)
			{
			}

			public PortListener(IPAddress localaddr, int port) : base(localaddr, port)
			{
			}

			public bool IsActive() => Active;
		}

		/// <summary>
		/// Two pointer-sized integers matching the native CFRange passed by value to
		/// CFStringGetCharacters; as nint their width follows the process, 8 bytes each in a 64-bit
		/// process.
		/// </summary>
		internal struct CfRange
		{
			private readonly nint locationHandle;

			private readonly nint lengthHandle;

			/// <summary>
			/// ToInt32 throws OverflowException in a 64-bit process if the stored value exceeds the
			/// int range.
			/// </summary>
			public int Location => locationHandle.ToInt32();

			public int GetLength() => lengthHandle.ToInt32();

			public CfRange(long location, long length) {
				locationHandle = new IntPtr(location);
				lengthHandle = new IntPtr(length);
			}
		}

		/// <summary>
		/// Reads one string property from a matched IOKit service and converts it from a CFString;
		/// the result lives in static fields guarded by syncLock.
		/// </summary>
		internal class MachineIdReader
		{
			private const string CoreFoundationPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

			private const string IoKitPath = "/System/Library/Frameworks/IOKit.framework/IOKit";

			/// <summary>
			/// Set before the first lookup runs, so every later call returns cachedMachineId,
			/// whichever path produced it.
			/// </summary>
			private static bool isInitialized;

			private static string cachedMachineId;

			private static object syncLock;

			[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
			private static extern uint IOServiceGetMatchingService(uint p0, nint p1);

			[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
			private static extern nint IOServiceMatching(string p0);

			[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
			private static extern nint IORegistryEntryCreateCFProperty(uint p0, nint p1, nint p2, uint p3);

			[DllImport("/System/Library/Frameworks/IOKit.framework/IOKit")]
			private static extern int IOObjectRelease(uint p0);

			[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CharSet = CharSet.Unicode)]
			private static extern nint CFStringCreateWithCharacters(nint p0, string p1, int p2);

			[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CharSet = CharSet.Unicode)]
			private static extern nint CFStringGetCharacters(nint p0, CfRange p1, nint p2);

			[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CharSet = CharSet.Unicode)]
			private static extern nint CFStringGetCharactersPtr(nint p0);

			[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
			public static extern uint CFGetTypeID(nint p0);

			[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")]
			public static extern uint CFStringGetTypeID();

			[DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", CharSet = CharSet.Unicode)]
			private static extern int CFStringGetLength(nint p0);

			/// <summary>
			/// Wraps a managed string as a CFString using the default allocator (IntPtr.Zero) and
			/// its UTF-16 length.
			/// </summary>
			public static nint CreateCFString(string value) {
				return CFStringCreateWithCharacters(IntPtr.Zero, value, value.Length);
			}

			/// <summary>
			/// Uses the CFString's direct character pointer when CoreFoundation offers one;
			/// otherwise copies the characters into a temporary buffer. Example: a 5-character
			/// string with no direct pointer gets a 10-byte buffer and a range of (0, 5).
			/// </summary>
			private static unsafe string CFStringToString(nint hString) {
				if (hString == IntPtr.Zero) {
					return null;
				}
				int n = CFStringGetLength(hString);
				nint characters = CFStringGetCharactersPtr(hString);
				nint buffer = IntPtr.Zero;
				if (characters == IntPtr.Zero) {
					CfRange range = new CfRange(0L, n);
					// Two bytes per UTF-16 character.
					buffer = Marshal.AllocCoTaskMem(n * 2);
					CFStringGetCharacters(hString, range, buffer);
					characters = buffer;
				}
				// Copies the n characters into a managed string before the temporary buffer is
				// freed, so the result no longer depends on native memory.
				string str = new string((char*)(void*)characters, 0, n);
				if (buffer != IntPtr.Zero) {
					Marshal.FreeCoTaskMem(buffer);
				}
				return str;
			}

			/// <summary>
			/// Fallback order: the IOKit property; if that is empty or anything throws, an external
			/// process whose output is scanned; if that also fails, a fixed string. Only the first
			/// call does this work.
			/// </summary>
			public static string GetMachineId() {
				lock (syncLock) {
					if (isInitialized) {
						return cachedMachineId;
					}
					isInitialized = true;
					try {
						string res = string.Empty;
						// A service handle of 0 means no match, which leaves res empty and leads
						// to the fallback.
						uint service = IOServiceGetMatchingService(0u, IOServiceMatching(AesAlgorithmFactory.Strings.gG94cMwLew(7662)));
						if (service != 0) {
							nint ioreg = IORegistryEntryCreateCFProperty(service, CreateCFString(AesAlgorithmFactory.Strings.gG94cMwLew(7710)), IntPtr.Zero, 0u);
							if (ioreg != IntPtr.Zero) {
								res = CFStringToString(ioreg);
							}
							IOObjectRelease(service);
						}
						cachedMachineId = res;
						// An empty or null result is turned into an exception so the catch block's
						// fallback handles it the same way as a native failure.
						if (cachedMachineId == null || cachedMachineId.Length == 0) {
							throw new Exception();
						}
						return res;
					} catch {
						try {
							Process process = Process.Start(new ProcessStartInfo(AesAlgorithmFactory.Strings.gG94cMwLew(7758)) {
								Arguments = AesAlgorithmFactory.Strings.gG94cMwLew(7766),
								CreateNoWindow = true,
								RedirectStandardOutput = true,
								RedirectStandardError = true,
								RedirectStandardInput = true,
								UserName = Environment.UserName,
								UseShellExecute = false
							});
							// Standard output is read fully before standard error is drained;
							// standard input is redirected but never written.
							string output = process.StandardOutput.ReadToEnd();
							process.StandardError.ReadToEnd();
							if (output == null) {
								output = "";
							}
							// Accepted only when the output contains the same property name used
							// for the IOKit query; the value is the last space-separated token
							// with quotes and line breaks trimmed, so a final token written as
							// "abc" followed by a newline becomes abc.
							if (output.IndexOf(AesAlgorithmFactory.Strings.gG94cMwLew(7710)) >= 0) {
								string[] tokens = output.Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
								cachedMachineId = tokens[tokens.Length - 1].Trim('"', '\r', '\n');
								return cachedMachineId;
							}
						} catch {
						}
						// Reached when the process fails to start, throws, or its output lacks the
						// property name; the fixed value is cached like any other result.
						cachedMachineId = AesAlgorithmFactory.Strings.gG94cMwLew(7912);
						return cachedMachineId;
					}
				}
			}

			/// <summary>
			/// Sets up the lock and an empty, not-yet-initialized cache before any call to
			/// GetMachineId.
			/// </summary>
			static MachineIdReader() {
				isInitialized = false;
				cachedMachineId = "";
				syncLock = new object();
			}
		}

		/// <summary>
		/// Static strings, each fetched once from AesAlgorithmFactory.Strings.gG94cMwLew with its
		/// own numeric argument when the class is first used.
		/// </summary>
		internal class PathPrefixes {
			internal static string ResourceString01 = AesAlgorithmFactory.Strings.gG94cMwLew(7920);

			internal static string ResourceString02 = AesAlgorithmFactory.Strings.gG94cMwLew(7966);

			internal static string ResourceString03 = AesAlgorithmFactory.Strings.gG94cMwLew(7982);

			internal static string ResourceString04 = AesAlgorithmFactory.Strings.gG94cMwLew(8032);

			internal static string ResourceString05 = AesAlgorithmFactory.Strings.gG94cMwLew(8072);

			internal static string ResourceString06 = AesAlgorithmFactory.Strings.gG94cMwLew(8110);

			internal static string ResourceString07 = AesAlgorithmFactory.Strings.gG94cMwLew(8142);

			internal static string ResourceString08 = AesAlgorithmFactory.Strings.gG94cMwLew(8180);

			internal static string ResourceString09 = AesAlgorithmFactory.Strings.gG94cMwLew(8226);

			internal static string ResourceString10 = AesAlgorithmFactory.Strings.gG94cMwLew(8268);

			internal static string ResourceString11 = AesAlgorithmFactory.Strings.gG94cMwLew(8310);

			internal static string ResourceString12 = AesAlgorithmFactory.Strings.gG94cMwLew(8348);

			internal static string ResourceString13 = AesAlgorithmFactory.Strings.gG94cMwLew(8386);

			internal static string ResourceString14 = AesAlgorithmFactory.Strings.gG94cMwLew(8432);

			internal static string ResourceString15 = AesAlgorithmFactory.Strings.gG94cMwLew(8466);

			internal static string ResourceString16 = AesAlgorithmFactory.Strings.gG94cMwLew(8528);

			internal static string ResourceString17 = AesAlgorithmFactory.Strings.gG94cMwLew(8560);

			internal static string ResourceString18 = AesAlgorithmFactory.Strings.gG94cMwLew(8586);

			internal static string ResourceString19 = AesAlgorithmFactory.Strings.gG94cMwLew(8616);

			internal static string ResourceString20 = AesAlgorithmFactory.Strings.gG94cMwLew(8640);

			internal static string ResourceString21 = AesAlgorithmFactory.Strings.gG94cMwLew(8678);

			internal static string ResourceString22 = AesAlgorithmFactory.Strings.gG94cMwLew(8710);

			internal static string ResourceString23 = AesAlgorithmFactory.Strings.gG94cMwLew(8752);

			internal static string ResourceString24 = AesAlgorithmFactory.Strings.gG94cMwLew(8788);

			internal static string ResourceString25 = AesAlgorithmFactory.Strings.gG94cMwLew(8826);

			internal static string ResourceString26 = AesAlgorithmFactory.Strings.gG94cMwLew(8860);

			internal static string ResourceString27 = AesAlgorithmFactory.Strings.gG94cMwLew(8896);

			internal static string ResourceString28 = AesAlgorithmFactory.Strings.gG94cMwLew(8924);

			internal static string ResourceString29 = AesAlgorithmFactory.Strings.gG94cMwLew(8930);

			internal static string ResourceString30 = AesAlgorithmFactory.Strings.gG94cMwLew(8936);

			internal static string ResourceString31 = AesAlgorithmFactory.Strings.gG94cMwLew(8942);

			internal static string ResourceString32 = AesAlgorithmFactory.Strings.gG94cMwLew(6064);

			internal static string ResourceString33 = AesAlgorithmFactory.Strings.gG94cMwLew(6070);

			internal static string ResourceString34 = AesAlgorithmFactory.Strings.gG94cMwLew(8948);

			internal static string ResourceString35 = AesAlgorithmFactory.Strings.gG94cMwLew(8954);

			internal static string ResourceString36 = AesAlgorithmFactory.Strings.gG94cMwLew(8960);

			internal static string ResourceString37 = AesAlgorithmFactory.Strings.gG94cMwLew(8966);

			internal static string ResourceString38 = AesAlgorithmFactory.Strings.gG94cMwLew(8972);

			internal static string ResourceString39 = AesAlgorithmFactory.Strings.gG94cMwLew(8978);

			internal static string ResourceString40 = AesAlgorithmFactory.Strings.gG94cMwLew(8984);

			internal static string ResourceString41 = AesAlgorithmFactory.Strings.gG94cMwLew(8992);
		}
	}

}
