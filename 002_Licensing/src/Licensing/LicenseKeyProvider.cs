/*
 * Holds the shared state and native Win32 entry points of a LicenseProvider subclass that ties a
 * licence to the machine. Nearly every field is static, so all instances share one set of cached
 * identifiers, keys, timers and flags. Each cached hardware string, such as a serial, UUID, board
 * vendor or adapter id, sits beside a bool flag that tells an unread value apart from a read one.
 * The imports cover COM security setup, message boxes, disabling windows, raw file access, listing
 * network adapters and ending the process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Licensing;

namespace Licensing
{
	[DesignTimeVisible(false)]
	internal partial class LicenseKeyProvider : LicenseProvider
	{
		/// <summary>
		/// These lock objects are static, so one lock serialises threads across every provider
		/// instance.
		/// </summary>
		internal static object SyncRootOne;
		internal static object SyncRoot;
		/// <summary>
		/// A non-generic SortedList orders entries through IComparable, so all keys must be
		/// comparable with each other, and Add with an existing key throws ArgumentException.
		/// </summary>
		private static SortedList sortedEntries;
		private static SortedList sortedLookup;
		private static bool isInitialized;
		private const int DisabledMarker = 1718264361;
		private static bool timerRunning;
		internal static byte[] KeyBytes;
		/// <summary>
		/// Multiplying a 31-bit or 32-bit value by these scales it into [0,1). For example,
		/// uint.MaxValue times InverseTwoPow32 gives about 0.9999999998, never 1.
		/// </summary>
		private const double InverseTwoPow31 = 4.656612873077393e-10;
		private const double InverseTwoPow32 = 2.3283064365386963e-10;
		private const uint SeedA = 842502087u;
		private const uint SeedB = 3579807591u;
		private const uint SeedC = 273326509u;
		/// <summary>
		/// These are the only instance fields: each provider carries its own state words and carry,
		/// while all other state is shared.
		/// </summary>
		private uint stateA;
		private uint stateB;
		private uint stateC;
		private uint stateD;
		private uint stateCarry;
		internal static byte[] EntropyKey;
		internal static byte[] EntropyIv;
		internal static string LicenseeName;
		internal static string LicenseKey2;
		/// <summary>
		/// System.Timers.Timer raises Elapsed on a thread-pool thread, so a handler that touches
		/// Windows Forms must marshal back to the UI thread.
		/// </summary>
		private static System.Timers.Timer validationTimer;
		private static DateTime lastValidation;
		private static byte[] encryptedKey;
		private static bool isLicenseValid;
		private static string FirstSegment;
		private static string SecondSegment;
		private static string ThirdSegment;
		private static string FourthSegment;
		private static string ProtectedPayload;
		private static bool Initialized;
		private static bool TimerStarted;
		private static object timerLock;
		private static bool ShutdownHandled;
		private static bool drivesScanned;
		private static List<DriveInfo> fixedDrives;
		private static object syncLock;
		private const string Int64ConversionTypeName = "Conversions.System.Internal.Int64";
		private static System.Threading.Timer backgroundTimer;
		private static bool isMonitoring;
		/// <summary>
		/// Because this field is readonly, it can be set only during type initialisation, so every
		/// later lock on it uses the same object.
		/// </summary>
		private static readonly object syncLock2;
		internal static bool IsActivated;
		internal static int ActivationStatus;
		internal static LicenseKeyProvider.LicenseBlobReader CurrentState;
		private static string registrationCode;
		private static bool resultCached;
		private static string cachedResult;
		/// <summary>
		/// The access flags are the Win32 GENERIC_READ and GENERIC_WRITE bits and can be OR-ed
		/// together. The creation modes follow CREATE_NEW to OPEN_ALWAYS: mode 4 creates a missing
		/// file, while mode 3 fails instead.
		/// </summary>
		private const uint GenericWrite = 1073741824u;
		private const uint GenericRead = 2147483648u;
		private const uint ShareRead = 1u;
		private const uint ShareWrite = 2u;
		private const uint CreateNewMode = 1u;
		private const uint CreateAlwaysMode = 2u;
		private const uint OpenExistingMode = 3u;
		private const uint OpenAlwaysMode = 4u;
		private static string FallbackPayloadOne;
		private static string secondarySerial;
		private static bool primarySerialLoaded;
		private static string FallbackPayloadTwo;
		private static string secondaryUuid;
		private static bool primaryUuidLoaded;
		private static string networkAdapterId;
		private static bool networkAdapterIdLoaded;
		private static string hardwareId;
		private static bool hardwareIdLoaded;
		/// <summary>
		/// Assigning through the Hashtable indexer replaces an existing key's value, Add throws on
		/// a duplicate key, and a missing key reads as null.
		/// </summary>
		private static Hashtable cachedValues;
		private static string primaryCode;
		private static string secondaryCode;
		private static bool primaryCodeLoaded;
		private static string boardVendor;
		private static string boardVendorAlt;
		private static bool boardVendorLoaded;
		private static string systemSerial;
		private static bool systemSerialLoaded;
		private static Hashtable generatedKeys;
		private static string primaryKey;
		private static string fallbackKey;
		private static bool keyCached;
		private static string seedBCopy;
		private static bool seedBCopyReady;

		/// <summary>
		/// Returns an HRESULT. COM allows this call once per process and only before any interface
		/// is marshalled; otherwise it fails.
		/// </summary>
		[DllImport("ole32.dll", EntryPoint = "CoInitializeSecurity")]
		internal static extern int CoInitializeSecurity(IntPtr securityDescriptor, int authServiceCount, IntPtr authServices, IntPtr reserved1, int authenticationLevel, int impersonationLevel, IntPtr authList, int capabilities, IntPtr reserved3);

		/// <summary>
		/// CharSet.Auto binds this to MessageBoxW. The type argument holds button and icon flags,
		/// and the result is the id of the button pressed.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Auto)]
		public static extern int MessageBox(IntPtr hWnd, string text, string caption, int type);

		/// <summary>
		/// The return value tells whether the window was already disabled, not whether the call
		/// succeeded.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "EnableWindow")]
		internal static extern bool EnableWindow(IntPtr hWnd, bool enable);

		/// <summary>
		/// Passing IntPtr.Zero as the module gives the running executable's path. The size is the
		/// buffer capacity in characters, and a longer path is truncated.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
		public static extern uint GetModuleFileName([In] IntPtr module, [Out] StringBuilder fileName, [In] [MarshalAs(UnmanagedType.U4)] int size);

		/// <summary>
		/// Ends the process at once, without running finally blocks, finalizers or Application exit
		/// events.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "TerminateProcess", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool TerminateProcess(IntPtr process, int exitCode);

		/// <summary>
		/// Returns a pseudo-handle for the calling process that never needs closing.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", CharSet = CharSet.Ansi, SetLastError = true)]
		internal static extern IntPtr GetCurrentProcess();

		[DllImport("kernel32.dll", EntryPoint = "GetFileSize", SetLastError = true)]
		private static extern uint GetFileSize(uint file, IntPtr fileSizeHigh);

		[DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
		private static extern uint ReadFile(uint file, byte[] buffer, uint bytesToRead, ref uint bytesRead, IntPtr overlapped);

		/// <summary>
		/// Two overloads bind the same export: this one reports last-error and takes uint
		/// arguments, while the next takes ints and returns an IntPtr.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true)]
		private static extern uint CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", EntryPoint = "CreateFile")]
		private static extern IntPtr CreateFile(string fileName, uint desiredAccess, int shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
		private static extern bool WriteFile(uint file, byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);

		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		private static extern bool CloseHandle(uint handle);

		/// <summary>
		/// With a buffer that is too small, this returns ERROR_BUFFER_OVERFLOW and writes the
		/// needed size into bufferLength, so callers query first and then call again.
		/// </summary>
		[DllImport("iphlpapi.dll", EntryPoint = "GetAdaptersInfo", CharSet = CharSet.Ansi)]
		internal static extern int GetAdaptersInfo(IntPtr adapterInfo, ref long bufferLength);
	}
}
