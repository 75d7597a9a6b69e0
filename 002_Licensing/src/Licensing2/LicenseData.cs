/*
 * LicenseData holds one snapshot of license state: feature flags, time and execution limits with
 * their used counters, server and key strings, a hardware id, custom key/value pairs and three
 * status values. There are two ways to build one: the parameterless constructor fills fixed
 * defaults, while the byte-array constructor hands the bytes to LicenseKeyProvider.ValidateLicense
 * and copies every field of the returned reader. Status reads go through GetEffectiveStatus, which
 * lets the override fields win over the base status. ReadStoredLicense and WriteStoredLicense
 * share one locked sequence that resolves a path, derives two keys and loads a record, so a stored
 * license string round-trips between them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Licensing2
{
	/// <summary>
	/// Almost every member is a plain getter/setter pair with no validation or cross-checks, so
	/// keeping flags and limits consistent with each other is up to the caller.
	/// </summary>
	internal class LicenseData
	{
		public bool FloatingLicense
		{
			get
			{
				return this.floatingLicense;
			}
			set
			{
				this.floatingLicense = value;
			}
		}

		public string LicenseServer
		{
			get
			{
				return this.licenseServer;
			}
			set
			{
				this.licenseServer = value;
			}
		}

		public DateTime ExpirationDate
		{
			get
			{
				return this.expirationDate;
			}
			set
			{
				this.expirationDate = value;
			}
		}

		public int ExpirationDays
		{
			get
			{
				return this.expirationDays;
			}
			set
			{
				this.expirationDays = value;
			}
		}

		public int Executions
		{
			get
			{
				return this.executions;
			}
			set
			{
				this.executions = value;
			}
		}

		public int Runtime
		{
			get
			{
				return this.runtime;
			}
			set
			{
				this.runtime = value;
			}
		}

		public int GlobalTime
		{
			get
			{
				return this.globalTime;
			}
			set
			{
				this.globalTime = value;
			}
		}

		public int Instances
		{
			get
			{
				return this.instances;
			}
			set
			{
				this.instances = value;
			}
		}

		public string HardwareID
		{
			get
			{
				return this.hardwareId;
			}
			set
			{
				this.hardwareId = value;
			}
		}

		/// <summary>
		/// Defaults: expiration is the moment of construction, the custom-value list is empty, and
		/// licenseServer and licenseKey start from the same string-table entry.
		/// </summary>
		internal LicenseData()
		{
			this.expirationDate = DateTime.Now;
			this.hardwareId = Licensing.LicenseKeyProvider.PathPrefixes.ResourceString15;
			this.customValues = new SortedList();
			this.licenseServer = AesAlgorithmFactory.Strings.Get(15342);
			this.licenseKey = AesAlgorithmFactory.Strings.Get(15342);
		}

		/// <summary>
		/// Builds the object from raw license bytes. It throws ArgumentException unless validation
		/// yields a LicenseBlobReader payload.
		/// </summary>
		internal LicenseData(byte[] licenseBytes)
		{
			this.expirationDate = DateTime.Now;
			this.hardwareId = Licensing.LicenseKeyProvider.PathPrefixes.ResourceString15;
			this.customValues = new SortedList();
			this.licenseServer = AesAlgorithmFactory.Strings.Get(15342);
			this.licenseKey = AesAlgorithmFactory.Strings.Get(15342);
			Licensing.LicenseKeyProvider.LicenseBlobReader reader = null;
			// The result is cast with "as", so a response of some other type becomes null here and
			// ends in the throw below, exactly as a null response does.
			Licensing.LicenseKeyProvider.LicenseResponse response = new Licensing.LicenseKeyProvider().ValidateLicense(LicenseManager.CurrentContext, Type.GetTypeFromHandle(TypeHandles.TypeHandleLookup.GetTypeHandle(33554555)), null, true, true, false, false, "", "", licenseBytes, true, false, false) as Licensing.LicenseKeyProvider.LicenseResponse;
			if (response != null)
			{
				reader = (response.Payload as Licensing.LicenseKeyProvider.LicenseBlobReader);
			}
			// Fields are copied from the reader one after another. A reader property that throws
			// leaves the object half filled, and the exception escapes the constructor.
			if (reader != null)
			{
				SetIsHardwareBound(reader.IsHardwareBound);
				SetIsRegistered(reader.IsRegistered);
				Executions = reader.Executions;
				// The used counters and the execution limit are set to 0 here instead of being
				// read from the reader. A freshly parsed object therefore always starts with
				// executionsUsed, executionLimit and globalTimeUsed all at zero.
				SetExecutionsUsed(0);
				SetIsExpired(reader.IsExpired);
				ExpirationDate = reader.ExpirationDate;
				SetIsLimited(reader.IsLimited);
				ExpirationDays = reader.ExpirationDays;
				SetExecutionLimit(0);
				SetIsGlobal(reader.IsGlobal);
				GlobalTime = reader.GlobalTime;
				SetGlobalTimeUsed(0);
				SetIsInstanceLocked(reader.IsInstanceLocked);
				Instances = reader.Instances;
				SetIsEvaluation(reader.IsEvaluation);
				Runtime = reader.Runtime;
				// The list is emptied and then refilled with the ToString form of each key and
				// value. A null key or value would throw. SortedList.Add throws on a duplicate
				// key, so two source keys that give the same string (for example the integer 1 and
				// the string "1") make the constructor fail.
				GetCustomValues().Clear();
				IDictionaryEnumerator enumerator = reader.CustomValues.GetEnumerator();
				while (enumerator.MoveNext())
				{
					GetCustomValues().Add(enumerator.Key.ToString(), enumerator.Value.ToString());
				}
				SetIsOfflineAllowed(reader.IsOfflineAllowed);
				LicenseServer = reader.LicenseServer;
				FloatingLicense = reader.FloatingLicense;
				SetLicenseKey(reader.LicenseKey);
				HardwareID = reader.HardwareID;
				SetIsStrictMode(reader.IsStrictMode);
				SetIsSecureChannel(reader.IsSecureChannel);
				SetIsCheckSignature(reader.IsCheckSignature);
				SetIsTrialLocked(reader.IsTrialLocked);
				SetIsNetworked(reader.IsNetworked);
				SetIsAutoRenew(reader.IsAutoRenew);
				SetIsCounted(reader.IsCounted);
				SetLastErrorCode(reader.LastErrorCode);
				SetIsReportingEnabled(reader.IsReportingEnabled);
				// This early return is the only path that skips the ArgumentException below.
				return;
			}
			throw new ArgumentException(AesAlgorithmFactory.Strings.Get(15360), AesAlgorithmFactory.Strings.Get(15394));
		}

		public bool GetFloatingLicense()
		{
			return this.FloatingLicense;
		}

		public void SetFloatingLicense(bool value)
		{
			this.FloatingLicense = value;
		}

		public string GetLicenseKey()
		{
			return this.licenseKey;
		}

		public void SetLicenseKey(string value)
		{
			this.licenseKey = value;
		}

		/// <summary>
		/// The override is used only when hasStatusOverride is set and statusOverride is one of
		/// Expired, Blocked, Revoked or Disabled. For example, with hasStatusOverride true,
		/// statusOverride Revoked and status set to anything, the result is Revoked. With an
		/// override of any other kind, the base status is returned instead.
		/// </summary>
		public ProtectionActions.ActionKind GetEffectiveStatus()
		{
			if (this.hasStatusOverride && (this.statusOverride == ProtectionActions.ActionKind.Expired || this.statusOverride == ProtectionActions.ActionKind.Blocked || this.statusOverride == ProtectionActions.ActionKind.Revoked || this.statusOverride == ProtectionActions.ActionKind.Disabled))
			{
				return this.statusOverride;
			}
			return this.status;
		}

		/// <summary>
		/// This changes only the base status and leaves the override untouched, so an active
		/// override of one of the four kinds still hides the new value.
		/// </summary>
		public void SetStatus(ProtectionActions.ActionKind value)
		{
			this.status = value;
		}

		public ProtectionActions.ActionKind GetFallbackStatus()
		{
			return this.fallbackStatus;
		}

		public void SetFallbackStatus(ProtectionActions.ActionKind value)
		{
			this.fallbackStatus = value;
		}

		public ProtectionActions.ActionKind GetServerStatus()
		{
			return this.serverStatus;
		}

		public void SetServerStatus(ProtectionActions.ActionKind value)
		{
			this.serverStatus = value;
		}

		public HostEnvironment.HostType GetServerOptions()
		{
			return this.serverOptions;
		}

		public void SetServerOptions(HostEnvironment.HostType value)
		{
			this.serverOptions = value;
		}

		public bool GetIsOfflineAllowed()
		{
			return this.isOfflineAllowed;
		}

		public void SetIsOfflineAllowed(bool value)
		{
			this.isOfflineAllowed = value;
		}

		public bool GetIsExpired()
		{
			return this.isExpired;
		}

		public void SetIsExpired(bool value)
		{
			this.isExpired = value;
		}

		public bool GetIsLimited()
		{
			return this.isLimited;
		}

		public void SetIsLimited(bool value)
		{
			this.isLimited = value;
		}

		public int GetExecutionLimit()
		{
			return this.executionLimit;
		}

		public void SetExecutionLimit(int value)
		{
			this.executionLimit = value;
		}

		public int GetExecutionsUsed()
		{
			return this.executionsUsed;
		}

		public void SetExecutionsUsed(int value)
		{
			this.executionsUsed = value;
		}

		public bool GetIsRegistered()
		{
			return this.isRegistered;
		}

		public void SetIsRegistered(bool value)
		{
			this.isRegistered = value;
		}

		public bool GetIsEvaluation()
		{
			return this.isEvaluation;
		}

		public void SetIsEvaluation(bool value)
		{
			this.isEvaluation = value;
		}

		public bool GetIsGlobal()
		{
			return this.isGlobal;
		}

		public void SetIsGlobal(bool value)
		{
			this.isGlobal = value;
		}

		public int GetGlobalTimeUsed()
		{
			return this.globalTimeUsed;
		}

		public void SetGlobalTimeUsed(int value)
		{
			this.globalTimeUsed = value;
		}

		public bool GetIsInstanceLocked()
		{
			return this.isInstanceLocked;
		}

		public void SetIsInstanceLocked(bool value)
		{
			this.isInstanceLocked = value;
		}

		public bool GetIsHardwareBound()
		{
			return this.isHardwareBound;
		}

		public void SetIsHardwareBound(bool value)
		{
			this.isHardwareBound = value;
		}

		/// <summary>
		/// Returns the stored license string, or "" when any step throws, including a record whose
		/// StoredLicense is null. The whole load runs under LicenseKeyProvider.SyncRoot, so it
		/// cannot interleave with WriteStoredLicense.
		/// </summary>
		public string ReadStoredLicense()
		{
			try
			{
				lock (Licensing.LicenseKeyProvider.SyncRoot)
				{
					// A non-empty CustomLicensePath takes precedence over DefaultLicensePath. Both
					// keys below are derived from whichever path wins.
					string path = Licensing.LicenseKeyProvider.DefaultLicensePath;
					if (!string.IsNullOrEmpty(Licensing.LicenseKeyProvider.CustomLicensePath))
					{
						path = Licensing.LicenseKeyProvider.CustomLicensePath;
					}
					string key = string.Empty;
					Licensing.LicenseKeyProvider.CreateKey(path, out key);
					string protectedKey;
					Licensing.LicenseKeyProvider.CreateProtectedKey(path, out protectedKey);
					Licensing.LicenseKeyProvider.LicenseRecord record = null;
					// The three loaders share one record by reference and run in a fixed order, so
					// each can fill in or replace what the one before it produced. If none of them
					// sets it, an empty record is used.
					Licensing.LicenseKeyProvider.LoadFromPaths(ref record, null, key, protectedKey);
					Licensing.LicenseKeyProvider.LoadFromStorageLocations(ref record, base.GetType(), null);
					Licensing.LicenseKeyProvider.LoadFromPathsWithFallback(ref record, null, key, protectedKey);
					if (record == null)
					{
						record = new Licensing.LicenseKeyProvider.LicenseRecord();
					}
					// This applies one string-table substitution. WriteStoredLicense applies the
					// reverse substitution before saving, so a value written there reads back
					// unchanged here.
					return record.StoredLicense.Replace(AesAlgorithmFactory.Strings.Get(13996), AesAlgorithmFactory.Strings.Get(9008));
				}
			}
			catch
			{
			}
			// This is reached only after an exception was caught above.
			return "";
		}

		/// <summary>
		/// Uses the same path, key and load sequence as ReadStoredLicense, then replaces
		/// StoredLicense and saves the record. Exceptions are swallowed, so the caller gets no sign
		/// of failure. A null value throws inside Replace before anything is saved.
		/// </summary>
		public void WriteStoredLicense(string value)
		{
			try
			{
				lock (Licensing.LicenseKeyProvider.SyncRoot)
				{
					string path = Licensing.LicenseKeyProvider.DefaultLicensePath;
					if (!string.IsNullOrEmpty(Licensing.LicenseKeyProvider.CustomLicensePath))
					{
						path = Licensing.LicenseKeyProvider.CustomLicensePath;
					}
					string key = string.Empty;
					Licensing.LicenseKeyProvider.CreateKey(path, out key);
					string protectedKey;
					Licensing.LicenseKeyProvider.CreateProtectedKey(path, out protectedKey);
					Licensing.LicenseKeyProvider.LicenseRecord record = null;
					Licensing.LicenseKeyProvider.LoadFromPaths(ref record, null, key, protectedKey);
					Licensing.LicenseKeyProvider.LoadFromStorageLocations(ref record, base.GetType(), null);
					Licensing.LicenseKeyProvider.LoadFromPathsWithFallback(ref record, null, key, protectedKey);
					if (record == null)
					{
						record = new Licensing.LicenseKeyProvider.LicenseRecord();
					}
					record.StoredLicense = value.Replace(AesAlgorithmFactory.Strings.Get(9008), AesAlgorithmFactory.Strings.Get(13996));
					// The record is saved first under the plain key and then under the protected
					// key. If the first save throws, the second is not attempted.
					Licensing.LicenseKeyProvider.SaveRecord(ref record, base.GetType(), key);
					Licensing.LicenseKeyProvider.SaveRecord(ref record, base.GetType(), protectedKey);
					// Each of the three notifiers is updated only if both its Instance and its
					// State exist, so notifiers that are absent are skipped without error.
					if (Licensing.LicenseKeyProvider.PendingNotifier.Instance != null && Licensing.LicenseKeyProvider.PendingNotifier.Instance.State != null)
					{
						Licensing.LicenseKeyProvider.PendingNotifier.Instance.State.StoredLicense = record.StoredLicense;
					}
					if (Licensing.LicenseKeyProvider.DeadlineNotifier.Instance != null && Licensing.LicenseKeyProvider.DeadlineNotifier.Instance.State != null)
					{
						Licensing.LicenseKeyProvider.DeadlineNotifier.Instance.State.StoredLicense = record.StoredLicense;
					}
					if (Licensing.LicenseKeyProvider.DaysElapsedNotifier.Instance != null && Licensing.LicenseKeyProvider.DaysElapsedNotifier.Instance.State != null)
					{
						Licensing.LicenseKeyProvider.DaysElapsedNotifier.Instance.State.StoredLicense = record.StoredLicense;
					}
				}
			}
			catch
			{
			}
		}

		public bool GetIsStrictMode()
		{
			return this.isStrictMode;
		}

		public void SetIsStrictMode(bool value)
		{
			this.isStrictMode = value;
		}

		/// <summary>
		/// Returns the live list rather than a copy. The byte-array constructor fills the list
		/// through this method, and callers that change it change this object's state.
		/// </summary>
		public SortedList GetCustomValues()
		{
			return this.customValues;
		}

		/// <summary>
		/// The list is replaced without a null check. A null here makes the byte-array
		/// constructor's Clear call throw if it runs afterwards on the same instance.
		/// </summary>
		public void SetCustomValues(SortedList value)
		{
			this.customValues = value;
		}

		public bool GetIsNetworked()
		{
			return this.isNetworked;
		}

		public void SetIsNetworked(bool value)
		{
			this.isNetworked = value;
		}

		public bool GetIsTrialLocked()
		{
			return this.isTrialLocked;
		}

		public void SetIsTrialLocked(bool value)
		{
			this.isTrialLocked = value;
		}

		public bool GetIsSecureChannel()
		{
			return this.isSecureChannel;
		}

		public void SetIsSecureChannel(bool value)
		{
			this.isSecureChannel = value;
		}

		public bool GetIsCheckSignature()
		{
			return this.isCheckSignature;
		}

		public void SetIsCheckSignature(bool value)
		{
			this.isCheckSignature = value;
		}

		public bool GetIsAutoRenew()
		{
			return this.isAutoRenew;
		}

		public void SetIsAutoRenew(bool value)
		{
			this.isAutoRenew = value;
		}

		public bool GetIsCounted()
		{
			return this.isCounted;
		}

		public void SetIsCounted(bool value)
		{
			this.isCounted = value;
		}

		public bool GetIsReportingEnabled()
		{
			return this.isReportingEnabled;
		}

		public void SetIsReportingEnabled(bool value)
		{
			this.isReportingEnabled = value;
		}

		public int GetLastErrorCode()
		{
			return this.lastErrorCode;
		}

		public void SetLastErrorCode(int value)
		{
			this.lastErrorCode = value;
		}

		private DateTime expirationDate;

		private bool isExpired;

		private bool isLimited;

		private int expirationDays;

		/// <summary>
		/// This is reset to 0 by the byte-array constructor and is never read from the reader,
		/// unlike executions.
		/// </summary>
		private int executionLimit;

		private int executions;

		private int lastErrorCode;

		/// <summary>
		/// This counter is also reset to 0 on parse. It is separate from executions, which carries
		/// the reader's value.
		/// </summary>
		private int executionsUsed;

		private bool isRegistered;

		private bool isEvaluation;

		private int runtime;

		private bool isGlobal;

		private int globalTime;

		/// <summary>
		/// globalTimeUsed is reset to 0 on parse, while globalTime keeps the reader's value.
		/// </summary>
		private int globalTimeUsed;

		private int instances;

		private bool isInstanceLocked;

		private bool isHardwareBound;

		private bool isStrictMode;

		private string hardwareId;

		private SortedList customValues;

		/// <summary>
		/// Only status feeds GetEffectiveStatus. fallbackStatus and serverStatus are just stored
		/// and returned by their accessors.
		/// </summary>
		private ProtectionActions.ActionKind status;

		private ProtectionActions.ActionKind fallbackStatus;

		private ProtectionActions.ActionKind serverStatus;

		private HostEnvironment.HostType serverOptions;

		private bool isOfflineAllowed;

		private string licenseServer;

		private bool floatingLicense;

		private string licenseKey;

		private bool isNetworked;

		private bool isTrialLocked;

		private bool isSecureChannel;

		private bool isCheckSignature;

		private bool isAutoRenew;

		private bool isCounted;

		private bool isReportingEnabled;

		/// <summary>
		/// These two fields are internal rather than set through accessors, and they are read
		/// together in GetEffectiveStatus. statusOverride has no effect while hasStatusOverride is
		/// false.
		/// </summary>
		internal bool hasStatusOverride;

		internal ProtectionActions.ActionKind statusOverride;
	}
}
