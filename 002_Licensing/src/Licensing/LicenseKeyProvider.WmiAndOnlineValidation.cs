/*
 * Supports license enforcement through native WMI access, an HTTP upload client and timer-driven
 * online checks. CreateInstanceFromPointer turns a locator pointer into a services handle.
 * ScopeEnumerator fetches native result rows one at a time and exposes each as a LazyPropertyBag
 * that loads and caches values on demand; PropertyBag and ItemCollection hold values already in
 * memory. LicenseValidator builds a request with a fresh nonce and posts it through UploadClient,
 * and it moves its last-check time forward only when the decrypted reply echoes that nonce; once
 * the grace period runs out it records a timeout, stops itself and applies its stored notice,
 * which may end the process. LicenseChecker keeps a static keyed registry of checkers, and
 * TimerGuard runs initialization at most once from a timer callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

namespace Licensing
{
    internal partial class LicenseKeyProvider : LicenseProvider
    {
        internal partial class WmiQuery
        {
            /// <summary>
            /// Calls the locator's connect method through its vtable, passing a namespace string
            /// and null for user, password, locale, authority and context. Returns null on a
            /// negative HRESULT, a null services pointer or any exception. The finally block
            /// releases the locator in every case, so the caller gives up its reference by calling
            /// this method and must not release it again.
            /// </summary>
            internal static unsafe ComObjectHandle CreateInstanceFromPointer(IntPtr locator)
            {
                try
                {
                    // The first pointer-sized field of a COM object is its vtable pointer; reading
                    // at IntPtr.Size * 3 picks vtable entry index 3, which is offset 24 in a
                    // 64-bit process or 12 in a 32-bit one.
                    IntPtr* ptr = (IntPtr*)((void*)locator);
                    NativeMethods.ConnectServerDelegate connectServer = Marshal.GetDelegateForFunctionPointer<NativeMethods.ConnectServerDelegate>(Marshal.ReadIntPtr(*ptr, IntPtr.Size * 3));
                    // The namespace is passed as a BSTR allocated here and freed right after the
                    // native call returns.
                    IntPtr guid = NativeMethods.AllocBstr(AesAlgorithmFactory.Strings.GetString(14568));
                    IntPtr user = IntPtr.Zero;
                    IntPtr password = IntPtr.Zero;
                    IntPtr locale = IntPtr.Zero;
                    IntPtr authority = IntPtr.Zero;
                    IntPtr context = IntPtr.Zero;
                    IntPtr services;
                    // Flags are zero; on success services receives the connected interface
                    // pointer.
                    int hr = connectServer(locator, guid, user, password, locale, 0, authority, context, out services);
                    NativeMethods.FreeBstr(guid);
                    // A negative HRESULT signals failure, and a success code with a null pointer
                    // is also treated as no connection.
                    if (hr < 0 || services == IntPtr.Zero)
                    {
                        return null;
                    }
                    // Wraps the services pointer; the locator itself is still released by the
                    // finally block below.
                    return new ComObjectHandle(services);
                }
                catch
                {
                    return null;
                }
                finally
                {
                    // Runs on success, failure and exception alike, which is why the locator
                    // reference passed in is consumed here.
                    if (locator != IntPtr.Zero)
                    {
                        Marshal.Release(locator);
                    }
                }
            }

            /// <summary>
            /// Stores the query and prefixes a fixed string only when the query lacks a given
            /// marker, so the prefix is never added twice to a query that already carries the
            /// marker.
            /// </summary>
            public WmiQuery(string query)
            {
                // Every field starts as an empty string, so overloads that omit replacement or
                // suffix leave them empty rather than null.
                this.queryTemplate = "";
                this.replacement = "";
                this.suffix = "";
                this.queryTemplate = query;
                if (!this.queryTemplate.Contains(AesAlgorithmFactory.Strings.GetString(14552)))
                {
                    this.queryTemplate = AesAlgorithmFactory.Strings.GetString(14592) + this.queryTemplate;
                }
            }

            /// <summary>
            /// Chains to the one-argument constructor, so the prefix check runs before replacement
            /// is set.
            /// </summary>
            public WmiQuery(string query, string replacement) : this(query)
            {
                this.replacement = replacement;
            }

            /// <summary>
            /// Chains through both shorter constructors, so the prefix check and replacement are
            /// applied before suffix is set.
            /// </summary>
            public WmiQuery(string query, string replacement, string suffix) : this(query, replacement)
            {
                this.suffix = suffix;
            }
        }

        /// <summary>
        /// Holds property values already read as strings. The indexer first tries an exact key
        /// match, then scans every entry comparing upper-cased keys, and returns null when neither
        /// finds the name. For example, with key "SerialNumber" stored, a lookup of "serialnumber"
        /// misses the dictionary and is found by the scan.
        /// </summary>
        internal class PropertyBag : LicenseKeyProvider.WmiObject
        {
            public LicenseKeyProvider.ObjectWrapper this[string name]
            {
                get
                {
                    string value = "";
                    if (this.Entries.TryGetValue(name, out value))
                    {
                        return new LicenseKeyProvider.ObjectWrapper(value);
                    }
                    // The scan is linear in the number of entries and returns the first key that
                    // matches with case ignored.
                    string text = name.ToUpper();
                    foreach (KeyValuePair<string, string> keyValuePair in this.Entries)
                    {
                        if (keyValuePair.Key.ToUpper() == text)
                        {
                            return new LicenseKeyProvider.ObjectWrapper(keyValuePair.Value);
                        }
                    }
                    return null;
                }
            }

            /// <summary>
            /// Returns this object itself, so indexing Properties and indexing the bag give the
            /// same results.
            /// </summary>
            public LicenseKeyProvider.WmiObject Properties
            {
                get
                {
                    return this;
                }
            }

            public PropertyBag()
            {
                this.Entries = new Dictionary<string, string>();
            }

            /// <summary>
            /// Keys are compared case-sensitively by the dictionary, which is why the indexer needs
            /// its fallback scan.
            /// </summary>
            internal Dictionary<string, string> Entries;
        }

        /// <summary>
        /// Reads properties from a native row handle only when asked and caches each wrapped value
        /// under the exact name requested. A null result is not cached, so a missing property is
        /// looked up again on every access. After Dispose, cached values are still returned but
        /// uncached names yield null.
        /// </summary>
        internal class LazyPropertyBag : LicenseKeyProvider.WmiObject, IDisposable
        {
            public LicenseKeyProvider.ObjectWrapper this[string name]
            {
                get
                {
                    LicenseKeyProvider.ObjectWrapper wrapper = null;
                    // Cache keys are case-sensitive, so "Name" and "NAME" are loaded and cached
                    // separately.
                    if (this.Cache.TryGetValue(name, out wrapper))
                    {
                        return wrapper;
                    }
                    object obj = this.LoadValue(name);
                    if (obj == null)
                    {
                        return null;
                    }
                    wrapper = new LicenseKeyProvider.ObjectWrapper(obj);
                    // Reached only after TryGetValue missed this name, so on a single thread Add
                    // does not meet a duplicate key.
                    this.Cache.Add(name, wrapper);
                    return wrapper;
                }
            }

            public LazyPropertyBag(LicenseKeyProvider.PropertyHandle source)
            {
                this.Cache = new Dictionary<string, LicenseKeyProvider.ObjectWrapper>();
                this.source = source;
            }

            /// <summary>
            /// Returns null once disposed or when no handle was given; the indexer turns that into
            /// a null result without caching.
            /// </summary>
            private object LoadValue(string name)
            {
                if (this.disposed || this.source == null)
                {
                    return null;
                }
                return LicenseKeyProvider.LazyPropertyBag.InvokeLookup(this.source, name);
            }

            /// <summary>
            /// Asks the handle for one named property; the type of the returned object depends on
            /// the handle.
            /// </summary>
            internal static object InvokeLookup(LicenseKeyProvider.PropertyHandle handle, string name)
            {
                return handle.GetProperty(name);
            }

            /// <summary>
            /// Only sets the flag; the row handle is not released here, and later lookups of
            /// uncached names return null.
            /// </summary>
            public void Dispose()
            {
                if (!this.disposed)
                {
                    this.disposed = true;
                }
            }

            /// <summary>
            /// The finalizer calls Dispose, which only sets the flag.
            /// </summary>
            ~LazyPropertyBag()
            {
                this.Dispose();
            }

            public LicenseKeyProvider.WmiObject Properties
            {
                get
                {
                    return this;
                }
            }

            internal Dictionary<string, LicenseKeyProvider.ObjectWrapper> Cache;

            private readonly LicenseKeyProvider.PropertyHandle source;

            private bool disposed;
        }

        /// <summary>
        /// Result set backed by an in-memory list; enumeration walks the list as it stands, so
        /// adding to Items during a foreach makes the list enumerator throw.
        /// </summary>
        internal class ItemCollection : LicenseKeyProvider.WmiResultSet, IEnumerable<LicenseKeyProvider.WmiObject>, IEnumerable
        {
            public IEnumerator<LicenseKeyProvider.WmiObject> GetEnumerator()
            {
                return this.Items.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this.Items.GetEnumerator();
            }

            public ItemCollection()
            {
                this.Items = new List<LicenseKeyProvider.WmiObject>();
            }

            internal List<LicenseKeyProvider.WmiObject> Items;
        }

        /// <summary>
        /// Result set over a native ResultSet. Each GetEnumerator creates a new ScopeEnumerator,
        /// which calls Reset on the source, so all enumerators share the one native cursor.
        /// </summary>
        internal class ResolvedLicenseResult : LicenseKeyProvider.WmiResultSet, IEnumerable<LicenseKeyProvider.WmiObject>, IEnumerable, IDisposable
        {
            public IEnumerator<LicenseKeyProvider.WmiObject> GetEnumerator()
            {
                return new LicenseKeyProvider.ScopeEnumerator(this.Source);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return new LicenseKeyProvider.ScopeEnumerator(this.Source);
            }

            /// <summary>
            /// Sets the flag only; Source is not released here.
            /// </summary>
            public void Dispose()
            {
                if (!this.disposed)
                {
                    this.disposed = true;
                }
            }

            ~ResolvedLicenseResult()
            {
                this.Dispose();
            }

            public ResolvedLicenseResult()
            {
            }

            /// <summary>
            /// Must be set before enumerating; a null source yields an enumerator whose first
            /// MoveNext returns false.
            /// </summary>
            internal LicenseKeyProvider.ResultSet Source;

            private bool disposed;
        }

        /// <summary>
        /// Walks a native result set one row at a time and wraps each row handle in a new
        /// LazyPropertyBag.
        /// </summary>
        internal class ScopeEnumerator : IEnumerator<LicenseKeyProvider.WmiObject>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Resets the cursor on construction so enumeration starts at the first row even if the
            /// set was read before.
            /// </summary>
            internal ScopeEnumerator(LicenseKeyProvider.ResultSet resultSet)
            {
                this.Current = null;
                this.source = resultSet;
                if (resultSet != null)
                {
                    resultSet.Reset();
                }
            }

            public LicenseKeyProvider.WmiObject Current
            {
                get
                {
                    return this.current;
                }
                private set
                {
                    this.current = value;
                }
            }

            object IEnumerator.Current
            {
                get
                {
                    return this.Current;
                }
            }

            /// <summary>
            /// Returns false once disposed or when no further row comes back; Current keeps the
            /// last row after that.
            /// </summary>
            public bool MoveNext()
            {
                if (!this.disposed)
                {
                    LicenseKeyProvider.PropertyHandle handle = LicenseKeyProvider.ScopeEnumerator.FetchNext(this.source);
                    if (handle != null)
                    {
                        this.Current = new LicenseKeyProvider.LazyPropertyBag(handle);
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Requests one row with a timeout argument of -1; the returned count is ignored and
            /// only a non-null handle counts as a row.
            /// </summary>
            internal static LicenseKeyProvider.PropertyHandle FetchNext(LicenseKeyProvider.ResultSet resultSet)
            {
                if (resultSet == null)
                {
                    return null;
                }
                LicenseKeyProvider.PropertyHandle result;
                uint returned;
                resultSet.Next(-1, 1U, out result, out returned);
                return result;
            }

            /// <summary>
            /// Rewinds the shared cursor; does nothing after disposal or without a source.
            /// </summary>
            public void Reset()
            {
                if (!this.disposed && this.source != null)
                {
                    this.source.Reset();
                }
            }

            /// <summary>
            /// Sets the flag only, which makes MoveNext return false and Reset do nothing; the
            /// source is not released.
            /// </summary>
            public void Dispose()
            {
                if (!this.disposed)
                {
                    this.disposed = true;
                }
            }

            private readonly LicenseKeyProvider.ResultSet source;

            private bool disposed;

            private LicenseKeyProvider.WmiObject current;
        }

        /// <summary>
        /// Posts a byte array to a URL and returns the reply body, or an empty array on any
        /// failure.
        /// </summary>
        internal class UploadClient
        {
            public UploadClient(string url)
            {
                this.endpoint = string.Empty;
                this.endpoint = url;
                // When the URL ends with a given ending, the last 5 characters are replaced by
                // another ending; the 5 in Substring is taken to be the length of the checked
                // ending, so the two must change together.
                if (this.endpoint.EndsWith(AesAlgorithmFactory.Strings.GetString(14624)))
                {
                    this.endpoint = this.endpoint.Substring(0, this.endpoint.Length - 5) + AesAlgorithmFactory.Strings.GetString(14638);
                }
            }

            public byte[] Upload(byte[] data)
            {
                return LicenseKeyProvider.UploadClient.UploadData2(this.endpoint, data);
            }

            /// <summary>
            /// Any exception from WebClient, including network errors and non-success HTTP status
            /// codes, is swallowed and an empty array returned, so callers cannot tell a failed
            /// upload from an empty reply.
            /// </summary>
            private static byte[] UploadData2(string url, byte[] data)
            {
                try
                {
                    WebClient webClient = new WebClient();
                    // Adds one fixed header, then sends with a fixed method string; the reply body
                    // is returned as bytes.
                    webClient.Headers.Add(AesAlgorithmFactory.Strings.GetString(14652), AesAlgorithmFactory.Strings.GetString(14680));
                    return webClient.UploadData(new Uri(url), AesAlgorithmFactory.Strings.GetString(14750), data);
                }
                catch
                {
                }
                return new byte[0];
            }

            private string endpoint;
        }

        /// <summary>
        /// Makes a timer callback run initialization at most once. Under the lock, the first tick
        /// that finds ShutdownHandled set marks started, calls Initialize(true) and stops the
        /// timer; ticks before that do nothing and the timer keeps firing.
        /// </summary>
        private class TimerGuard
        {
            internal static void OnTimerElapsed(object state)
            {
                lock (LicenseKeyProvider.TimerGuard.syncRoot)
                {
                    // started is set only when initialization runs, so an early tick leaves it
                    // false and a later tick can still succeed.
                    if (!LicenseKeyProvider.TimerGuard.started)
                    {
                        if (LicenseKeyProvider.ShutdownHandled)
                        {
                            // Set before Initialize, so an exception thrown inside Initialize
                            // still prevents any later tick from retrying.
                            LicenseKeyProvider.TimerGuard.started = true;
                            LicenseKeyProvider.Initialize(true);
                            LicenseKeyProvider.TimerGuard.StopTimer();
                        }
                    }
                }
            }

            /// <summary>
            /// Disposes and clears the shared timer; a null timer is skipped, so repeated calls
            /// just leave the field null.
            /// </summary>
            public static void StopTimer()
            {
                if (LicenseKeyProvider.TimerGuard.CheckTimer != null)
                {
                    LicenseKeyProvider.TimerGuard.CheckTimer.Dispose();
                }
                LicenseKeyProvider.TimerGuard.CheckTimer = null;
            }

            public TimerGuard()
            {
            }

            /// <summary>
            /// The lock object and flag exist before any timer callback can read them.
            /// </summary>
            static TimerGuard()
            {
                LicenseKeyProvider.TimerGuard.started = false;
                LicenseKeyProvider.TimerGuard.syncRoot = new object();
            }

            internal static Timer CheckTimer;

            private static bool started;

            private static object syncRoot;
        }

        /// <summary>
        /// Holds one license's online-check state; OnValidationTick is the timer callback that
        /// either re-validates inside the grace window or enforces the timeout.
        /// </summary>
        internal class LicenseValidator
        {
            /// <summary>
            /// For a result with a message: a fatal result may start a restart timer and disables
            /// the main window on Windows before the message is shown. Failure is then reported to
            /// the host runtime in every case, and a fatal result ends the process with exit code
            /// 1.
            /// </summary>
            internal static void ApplyLicenseResult(LicenseKeyProvider.LicenseBlobReader result)
            {
                if (result.HasMessage)
                {
                    string message = result.Message;
                    if (result.IsFatal)
                    {
                        if (LicenseKeyProvider.RestartOnFailure)
                        {
                            // The restart timer first fires after RestartDelay and then every
                            // 30000 ms, that is every 30 seconds.
                            LicenseKeyProvider.RestartHandler.RestartTimer = new Timer(new TimerCallback(new LicenseKeyProvider.RestartHandler().OnRestartDue), null, LicenseKeyProvider.RestartDelay, 30000);
                        }
                        try
                        {
                            // The window is disabled only on Windows; any error is ignored so the
                            // message and termination still follow.
                            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                            {
                                LicenseKeyProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                            }
                        }
                        catch
                        {
                        }
                    }
                    // Shown for fatal and non-fatal results alike, after the window has been
                    // disabled.
                    LicenseKeyProvider.ShowMessage(message);
                }
                // Runs even when the result carries no message.
                LicenseHost.HostRuntime.ReportFailure();
                if (result.IsFatal)
                {
                    try
                    {
                        // Exit code 1; exceptions are ignored, so if termination fails control
                        // returns to the caller.
                        LicenseKeyProvider.TerminateProcess(LicenseKeyProvider.GetCurrentProcess(), 1);
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// lastCheck starts at construction time, so the first grace period is counted from
            /// here.
            /// </summary>
            public LicenseValidator(ulong licenseId, byte[] payload, Guid productId, int graceSeconds, string serverUrl, int retryCount, LicenseKeyProvider.LicenseBlobReader notice)
            {
                this.licenseId = licenseId;
                this.payload = payload;
                this.productId = productId;
                this.graceSeconds = graceSeconds;
                this.serverUrl = serverUrl;
                this.retryCount = retryCount;
                this.notice = notice;
                this.lastCheck = DateTime.Now;
            }

            /// <summary>
            /// Change(-1, -1) halts further callbacks before the timer is disposed; the static
            /// Instance is cleared even when no timer was set.
            /// </summary>
            public void StopValidation()
            {
                if (this.ValidationTimer != null)
                {
                    try
                    {
                        this.ValidationTimer.Change(-1, -1);
                        this.ValidationTimer.Dispose();
                        this.ValidationTimer = null;
                    }
                    catch
                    {
                    }
                }
                LicenseKeyProvider.LicenseValidator.Instance = null;
            }

            /// <summary>
            /// Sends the same request as a tick but with type byte 2 and no grace-period test;
            /// success only moves lastCheck forward and any failure is silent.
            /// </summary>
            internal void ValidateOnline()
            {
                try
                {
                    // Request layout: byte 0 is the type, bytes 1-8 the license id in machine byte
                    // order, 9-16 a random nonce, 17-32 the product GUID, 33 onward the payload; a
                    // 10-byte payload gives a 43-byte request.
                    byte[] bytes = BitConverter.GetBytes(this.licenseId);
                    byte[] nonce = new byte[8];
                    RandomNumberGenerator.Fill(nonce);
                    byte[] request = new byte[33 + this.payload.Length];
                    request[0] = 2;
                    Array.Copy(bytes, 0, request, 1, 8);
                    Array.Copy(nonce, 0, request, 9, 8);
                    Array.Copy(this.productId.ToByteArray(), 0, request, 17, 16);
                    Array.Copy(this.payload, 0, request, 33, this.payload.Length);
                    LicenseKeyProvider.UploadClient client = new LicenseKeyProvider.UploadClient(this.serverUrl);
                    byte[] response = client.Upload(request);
                    // Replies shorter than 8 bytes, including the empty array from a failed
                    // upload, are ignored without decryption.
                    if (response != null && response.Length >= 8)
                    {
                        byte[] decrypted = new byte[0];
                        SymmetricAlgorithm symmetricAlgorithm = AesAlgorithmFactory.Strings.CreateAlgorithm();
                        symmetricAlgorithm.Mode = CipherMode.CBC;
                        // Decrypts with the shared key and IV in CBC mode; a reply that does not
                        // decrypt makes FlushFinalBlock throw, which the outer catch swallows.
                        ICryptoTransform transform = symmetricAlgorithm.CreateDecryptor(LicenseKeyProvider.EntropyKey, LicenseKeyProvider.EntropyIv);
                        MemoryStream memoryStream = new MemoryStream();
                        CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
                        cryptoStream.Write(response, 0, response.Length);
                        cryptoStream.FlushFinalBlock();
                        decrypted = memoryStream.ToArray();
                        memoryStream.Close();
                        cryptoStream.Close();
                        // Only a reply that decrypts to exactly the 8 nonce bytes of this request
                        // counts, so a reply to an earlier request does not match.
                        if (decrypted != null && decrypted.Length == 8 && LicenseKeyProvider.BytesEqual(decrypted, nonce, 0, 0, 8))
                        {
                            this.lastCheck = DateTime.Now;
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// While the time since lastCheck is within graceSeconds, sends a type-1 check and
            /// returns whatever happens. Beyond it, records a timeout action, stops validation,
            /// releases the seat and applies the stored notice. For example, with graceSeconds 600,
            /// a tick 601 seconds after the last confirmed reply takes the enforcement path.
            /// </summary>
            internal void OnValidationTick(object state)
            {
                // The comparison is inclusive, so an elapsed time of exactly graceSeconds still
                // counts as within the window.
                if ((DateTime.Now - this.lastCheck).TotalSeconds <= (double)this.graceSeconds)
                {
                    try
                    {
                        byte[] bytes = BitConverter.GetBytes(this.licenseId);
                        byte[] nonce = new byte[8];
                        RandomNumberGenerator.Fill(nonce);
                        byte[] request = new byte[33 + this.payload.Length];
                        request[0] = 1;
                        Array.Copy(bytes, 0, request, 1, 8);
                        Array.Copy(nonce, 0, request, 9, 8);
                        Array.Copy(this.productId.ToByteArray(), 0, request, 17, 16);
                        Array.Copy(this.payload, 0, request, 33, this.payload.Length);
                        LicenseKeyProvider.UploadClient client = new LicenseKeyProvider.UploadClient(this.serverUrl);
                        byte[] response = client.Upload(request);
                        if (response != null && response.Length >= 8)
                        {
                            byte[] decrypted = new byte[0];
                            SymmetricAlgorithm symmetricAlgorithm = AesAlgorithmFactory.Strings.CreateAlgorithm();
                            symmetricAlgorithm.Mode = CipherMode.CBC;
                            ICryptoTransform transform = symmetricAlgorithm.CreateDecryptor(LicenseKeyProvider.EntropyKey, LicenseKeyProvider.EntropyIv);
                            MemoryStream memoryStream = new MemoryStream();
                            CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
                            cryptoStream.Write(response, 0, response.Length);
                            cryptoStream.FlushFinalBlock();
                            decrypted = memoryStream.ToArray();
                            memoryStream.Close();
                            cryptoStream.Close();
                            if (decrypted != null && decrypted.Length == 8 && LicenseKeyProvider.BytesEqual(decrypted, nonce, 0, 0, 8))
                            {
                                this.lastCheck = DateTime.Now;
                            }
                        }
                        // A failed check also returns here; only a tick after the window has
                        // passed reaches enforcement.
                        return;
                    }
                    catch
                    {
                        return;
                    }
                }
                // In deferred mode the action is only left pending; otherwise it is recorded by
                // host type, and a host type matching neither branch records nothing.
                if (LicenseHost.HostRuntime.GetCurrent().IsDeferred)
                {
                    LicenseHost.HostRuntime.GetCurrent().PendingAction = ProtectionActions.ActionKind.ValidationTimeout;
                }
                else
                {
                    if (LicenseHost.HostRuntime.GetCurrent().GetHostType() == HostEnvironment.HostType.HDD)
                    {
                        LicenseHost.HostRuntime.GetCurrent().RecordDiskAction(ProtectionActions.ActionKind.ValidationTimeout);
                    }
                    if (LicenseHost.HostRuntime.GetCurrent().GetHostType() == HostEnvironment.HostType.ExternalAssembly)
                    {
                        LicenseHost.HostRuntime.GetCurrent().RecordAssemblyAction(ProtectionActions.ActionKind.ValidationTimeout);
                    }
                }
                // Stops the timer and clears Instance before the notice is applied, since applying
                // it may end the process.
                this.StopValidation();
                LicenseHost.HostRuntime.ReleaseSeat();
                LicenseKeyProvider.LicenseValidator.ApplyLicenseResult(this.notice);
            }

            /// <summary>
            /// The current validator; StopValidation sets it back to null.
            /// </summary>
            internal static LicenseKeyProvider.LicenseValidator Instance;

            internal Timer ValidationTimer;

            private ulong licenseId;

            private byte[] payload;

            private int graceSeconds;

            private string serverUrl;

            /// <summary>
            /// Moved forward only by a reply that echoes the request's nonce.
            /// </summary>
            private DateTime lastCheck;

            private Guid productId;

            private int retryCount;

            private LicenseKeyProvider.LicenseBlobReader notice;
        }

        internal partial class LicenseChecker
        {
            /// <summary>
            /// Hands the result to the shared handling in LicenseValidator, so checkers and
            /// validators react to results the same way.
            /// </summary>
            private static void ForwardResult(LicenseKeyProvider.LicenseBlobReader result)
            {
                LicenseKeyProvider.LicenseValidator.ApplyLicenseResult(result);
            }

            /// <summary>
            /// Stops every checker's heartbeat under the registry lock but leaves them registered.
            /// </summary>
            internal static void StopAll()
            {
                Dictionary<string, LicenseKeyProvider.LicenseChecker> dictionary = LicenseKeyProvider.LicenseChecker.Instances;
                lock (dictionary)
                {
                    foreach (KeyValuePair<string, LicenseKeyProvider.LicenseChecker> keyValuePair in LicenseKeyProvider.LicenseChecker.Instances)
                    {
                        keyValuePair.Value.Stop();
                    }
                }
            }

            /// <summary>
            /// A key that is not registered is ignored.
            /// </summary>
            internal static void StopByKey(string key)
            {
                Dictionary<string, LicenseKeyProvider.LicenseChecker> dictionary = LicenseKeyProvider.LicenseChecker.Instances;
                lock (dictionary)
                {
                    if (LicenseKeyProvider.LicenseChecker.Instances.ContainsKey(key))
                    {
                        LicenseKeyProvider.LicenseChecker.Instances[key].Stop();
                    }
                }
            }

            /// <summary>
            /// Reads Count without taking the registry lock.
            /// </summary>
            internal static int GetCount()
            {
                return LicenseKeyProvider.LicenseChecker.Instances.Count;
            }

            /// <summary>
            /// Calls Release on each checker, then empties the registry, all under one lock.
            /// </summary>
            internal static void DisposeAll()
            {
                Dictionary<string, LicenseKeyProvider.LicenseChecker> dictionary = LicenseKeyProvider.LicenseChecker.Instances;
                lock (dictionary)
                {
                    foreach (KeyValuePair<string, LicenseKeyProvider.LicenseChecker> keyValuePair in LicenseKeyProvider.LicenseChecker.Instances)
                    {
                        keyValuePair.Value.Release();
                    }
                    LicenseKeyProvider.LicenseChecker.Instances.Clear();
                }
            }

            /// <summary>
            /// Releases and unregisters one checker; a key that is not registered is ignored.
            /// </summary>
            internal static void RemoveByKey(string key)
            {
                Dictionary<string, LicenseKeyProvider.LicenseChecker> dictionary = LicenseKeyProvider.LicenseChecker.Instances;
                lock (dictionary)
                {
                    if (LicenseKeyProvider.LicenseChecker.Instances.ContainsKey(key))
                    {
                        LicenseKeyProvider.LicenseChecker.Instances[key].Release();
                        LicenseKeyProvider.LicenseChecker.Instances.Remove(key);
                    }
                }
            }

            /// <summary>
            /// Empties the registry without calling Stop or Release on the checkers, so their
            /// heartbeat timers are left as they are.
            /// </summary>
            internal static void Clear()
            {
                Dictionary<string, LicenseKeyProvider.LicenseChecker> dictionary = LicenseKeyProvider.LicenseChecker.Instances;
                lock (dictionary)
                {
                    LicenseKeyProvider.LicenseChecker.Instances.Clear();
                }
            }

            /// <summary>
            /// Adds without taking the lock; Dictionary.Add throws when the key is already
            /// registered.
            /// </summary>
            internal static void Register(string key, LicenseKeyProvider.LicenseChecker checker)
            {
                LicenseKeyProvider.LicenseChecker.Instances.Add(key, checker);
            }

            /// <summary>
            /// ProductName gets a fresh random GUID string for each instance, and LastCheck starts
            /// at construction time.
            /// </summary>
            internal LicenseChecker(ulong licenseId, byte[] payload, Guid productId, int checkIntervalSeconds, string serverUrl, int retryCount, LicenseKeyProvider.LicenseBlobReader policy, LicenseKeyProvider.Cipher cipher)
            {
                this.ProductName = Guid.NewGuid().ToString();
                this.LicenseId = licenseId;
                this.Payload = payload;
                this.productId = productId;
                this.CheckIntervalSeconds = checkIntervalSeconds;
                this.serverUrl = serverUrl;
                this.retryCount = retryCount;
                this.Policy = policy;
                this.Cipher = cipher;
                this.LastCheck = DateTime.Now;
            }

            /// <summary>
            /// Disables and then disposes the heartbeat; a null heartbeat is skipped and errors are
            /// ignored.
            /// </summary>
            public void Stop()
            {
                if (this.Heartbeat != null)
                {
                    try
                    {
                        this.Heartbeat.Change(-1, -1);
                        this.Heartbeat.Dispose();
                        this.Heartbeat = null;
                    }
                    catch
                    {
                    }
                }
            }

            internal void Release()
            {
            }

            internal void Flush()
            {
            }

            /// <summary>
            /// Runs CheckLicense on every checker while holding the lock, so registry changes from
            /// other threads wait until all checks finish.
            /// </summary>
            internal static void NotifyAll(object state)
            {
                Dictionary<string, LicenseKeyProvider.LicenseChecker> dictionary = LicenseKeyProvider.LicenseChecker.Instances;
                lock (dictionary)
                {
                    foreach (KeyValuePair<string, LicenseKeyProvider.LicenseChecker> keyValuePair in LicenseKeyProvider.LicenseChecker.Instances)
                    {
                        keyValuePair.Value.CheckLicense(state);
                    }
                }
            }

            /// <summary>
            /// Checks only the checker under the key; a key that is not registered is ignored.
            /// </summary>
            internal static void NotifyByKey(object state, string key)
            {
                Dictionary<string, LicenseKeyProvider.LicenseChecker> dictionary = LicenseKeyProvider.LicenseChecker.Instances;
                lock (dictionary)
                {
                    if (LicenseKeyProvider.LicenseChecker.Instances.ContainsKey(key))
                    {
                        LicenseKeyProvider.LicenseChecker.Instances[key].CheckLicense(state);
                    }
                }
            }

            /// <summary>
            /// Keyed registry of checkers; the dictionary itself also serves as the lock object.
            /// </summary>
            private static Dictionary<string, LicenseKeyProvider.LicenseChecker> Instances;

            internal Timer Heartbeat;

            private ulong LicenseId;

            private byte[] Payload;

            private int CheckIntervalSeconds;

            private string serverUrl;

            private DateTime LastCheck;

            private Guid productId;

            private int retryCount;

            private LicenseKeyProvider.Cipher Cipher;

            private LicenseKeyProvider.LicenseBlobReader Policy;

            internal NetworkCredential Credentials;

            internal string ProxyHost;

            internal string ProductName;

            private bool IsDisabled;
        }
    }
}
