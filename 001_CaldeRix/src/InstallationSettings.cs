/*
 * Keeps the installation's file names, database password and creation time in one encrypted
 * settings file in the app data directory, with a manifest beside it that holds the same data
 * except the password and is not encrypted. Saving serializes the settings and encrypts them
 * either with machine-scoped DPAPI or with a random 64-byte key stored in its own key file. It
 * then writes the manifest and the settings through temporary files and deletes the files it
 * created if any step fails. Loading picks the decryption by the envelope prefix, then
 * deserializes, validates and caches the result in a static field; every path that reads or writes
 * files takes one shared lock. When the settings cannot be read, recovery rebuilds the file names
 * from the manifest, or else by finding exactly one file of each kind.
 */
using System;
using IntelliLock;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Protected installation settings stored in the application's data directory.
/// </summary>
public sealed class InstallationSettings
{
    /// <summary>
    /// Magic and version are written first so DeserializeSettings can reject any other content
    /// before it reads fields.
    /// </summary>
    private const string SettingsMagic = "INTELLILOCK-WEB-SETTINGS";
    private const int SettingsVersion = 1;
    private const string SettingsFileName = "intellilock.settings";
    private const string ManifestMagic = "INTELLILOCK-WEB-INSTALLATION";
    private const int ManifestVersion = 1;
    private const string ManifestFileName = "intellilock.installation";
    /// <summary>
    /// The portable key is 64 bytes. The first 32 are the AES-256 key and the last 32 are the
    /// HMAC-SHA256 key, and the MAC length equals the SHA-256 output size.
    /// </summary>
    private const int PortableEnvelopeVersion = 1;
    private const int PortableKeyLength = 64;
    private const int PortableEncryptionKeyLength = 32;
    private const int PortableMacLength = 32;
    /// <summary>
    /// Matches the key names that SaveInternal generates, so CleanupPortableKeys finds every
    /// earlier portable key.
    /// </summary>
    private const string PortableKeySearchPattern = "intellilock_*.portable.key";
    /// <summary>
    /// Written raw, with no length prefix, at the start of portable envelopes; TryLoad checks for
    /// these bytes to tell an envelope from a DPAPI blob.
    /// </summary>
    private static readonly byte[] PortableEnvelopeMagic = Encoding.ASCII.GetBytes("ILWMPRT1");
    /// <summary>
    /// A single lock covers loading, saving and recovery, so the cache and the files on disk change
    /// together.
    /// </summary>
    private static readonly object SyncRoot = new object();
    /// <summary>
    /// Passed to both Protect and Unprotect, and the two values must match or DPAPI decryption
    /// fails.
    /// </summary>
    private static readonly byte[] OptionalEntropy =
        Encoding.UTF8.GetBytes("Allavan.IntelliLock.WebManagement.Settings.v1");
    /// <summary>
    /// Once this is set, TryLoad returns it without reading the disk. It is set only after a
    /// successful load or save and is never cleared here.
    /// </summary>
    private static InstallationSettings _cached;

    public string DatabaseFileName { get; private set; }
    public string DatabasePassword { get; private set; }
    public string ProjectFileName { get; private set; }
    public string PepperFileName { get; private set; }
    public DateTime CreatedUtc { get; private set; }
    /// <summary>
    /// This is not serialized. It is set from the envelope type on load, or from the argument given
    /// to Save.
    /// </summary>
    public InstallationProtectionMode ProtectionMode { get; private set; }

    /// <summary>
    /// A missing file and an unreadable file both give false, so this cannot tell the two apart.
    /// </summary>
    public static bool IsInstalled
    {
        get
        {
            InstallationSettings settings;
            string error;
            return TryLoad(out settings, out error);
        }
    }

    public static InstallationSettings Current
    {
        get
        {
            InstallationSettings settings;
            string error;
            // A null error means the settings file is absent, so the generic message applies;
            // otherwise the read failure is reported.
            if (!TryLoad(out settings, out error))
            {
                throw new InvalidOperationException(string.IsNullOrEmpty(error)
                    ? "The IntelliLock License Server has not been configured yet."
                    : error);
            }

            return settings;
        }
    }

    internal static InstallationSettings Create(string databaseFileName,
                                                string databasePassword,
                                                string projectFileName,
                                                string pepperFileName)
    {
        return Create(databaseFileName, databasePassword, projectFileName,
                      pepperFileName, DateTime.UtcNow);
    }

    /// <summary>
    /// Local and Unspecified times are converted with ToUniversalTime, which treats Unspecified as
    /// local time. ProtectionMode keeps its default until a save sets it.
    /// </summary>
    internal static InstallationSettings Create(string databaseFileName,
                                                string databasePassword,
                                                string projectFileName,
                                                string pepperFileName,
                                                DateTime createdUtc)
    {
        return new InstallationSettings
        {
            DatabaseFileName = databaseFileName,
            DatabasePassword = databasePassword,
            ProjectFileName = projectFileName,
            PepperFileName = pepperFileName,
            CreatedUtc = createdUtc.Kind == DateTimeKind.Utc
                ? createdUtc
                : createdUtc.ToUniversalTime()
        };
    }

    /// <summary>
    /// Returns false with a null error when no settings file exists, and false with a message when
    /// any read, decrypt, parse or validation step throws. It returns true only after Validate
    /// passes.
    /// </summary>
    public static bool TryLoad(out InstallationSettings settings, out string error)
    {
        lock (SyncRoot)
        {
            if (_cached != null)
            {
                settings = _cached;
                error = null;
                return true;
            }

            string path = GetSettingsPath();
            if (!File.Exists(path))
            {
                settings = null;
                error = null;
                return false;
            }

            byte[] storedBytes = null;
            byte[] clearBytes = null;
            try
            {
                storedBytes = File.ReadAllBytes(path);
                InstallationProtectionMode protectionMode;
                // Anything that lacks the portable magic is assumed to be a DPAPI blob. A blob
                // protected on another machine makes Unprotect throw, and the catch below turns
                // that into the reconnect message.
                if (HasPrefix(storedBytes, PortableEnvelopeMagic))
                {
                    clearBytes = UnprotectPortable(storedBytes);
                    protectionMode = InstallationProtectionMode.Portable;
                }
                else
                {
                    clearBytes = ProtectedData.Unprotect(storedBytes, OptionalEntropy,
                                                         DataProtectionScope.LocalMachine);
                    protectionMode = InstallationProtectionMode.ServerBound;
                }

                InstallationSettings result = DeserializeSettings(clearBytes);
                result.ProtectionMode = protectionMode;
                result.Validate();
                // The cache is filled only after validation, so a bad file is read again on every
                // call and never cached.
                _cached = result;
                settings = result;
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                settings = null;
                error = "The protected installation settings could not be read on this "
                     + "server. If this site was copied from another server, reconnect it "
                     + "with the database password. Details: " + ex.Message;
                return false;
            }
            finally
            {
                // The finally block zeroes the decrypted plaintext and the raw file bytes even on
                // failure, but the strings copied into the result stay in memory.
                Clear(clearBytes);
                Clear(storedBytes);
            }
        }
    }

    /// <summary>
    /// The manifest takes priority. Inference from directory contents happens only when a settings
    /// file exists without a manifest. If neither file exists, the method returns false with a null
    /// error because there is nothing to recover.
    /// </summary>
    public static bool TryGetRecoveryInfo(out InstallationRecoveryInfo recoveryInfo, out string error)
    {
        lock (SyncRoot)
        {
            recoveryInfo = null;
            error = null;

            string manifestPath = GetManifestPath();
            string settingsPath = GetSettingsPath();
            try
            {
                if (File.Exists(manifestPath))
                {
                    recoveryInfo = ReadManifest(manifestPath);
                }
                else if (File.Exists(settingsPath))
                {
                    recoveryInfo = InferRecoveryInfoFromFiles();
                    if (recoveryInfo == null)
                    {
                        error = "The installation settings are unreadable and the "
                              + "installation files could not be identified unambiguously.";
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                // Both the manifest path and the inferred path must still point at three existing
                // files, or an exception lands in the catch.
                ValidateRecoveryFiles(recoveryInfo);
                return true;
            }
            catch (Exception ex)
            {
                recoveryInfo = null;
                error = "The copied installation could not be prepared for reconnection. "
                      + ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// First-time setup refuses to run if either the settings file or the manifest already exists.
    /// </summary>
    internal static void Save(InstallationSettings settings,
                              InstallationProtectionMode protectionMode)
    {
        SaveInternal(settings, protectionMode, overwrite: false);
    }

    /// <summary>
    /// Recovery replaces the existing files through File.Replace inside WriteFileAtomically.
    /// </summary>
    internal static void SaveRecovered(InstallationSettings settings,
                                       InstallationProtectionMode protectionMode)
    {
        SaveInternal(settings, protectionMode, overwrite: true);
    }

    /// <summary>
    /// The steps run in this order: validate, check for existing files, serialize, protect, write
    /// the manifest, write the settings, then cache and clean up. The settings file is written
    /// last, so a failure before it never leaves new settings in place.
    /// </summary>
    private static void SaveInternal(InstallationSettings settings,
                                    InstallationProtectionMode protectionMode,
                                    bool overwrite)
    {
        if (settings == null) throw new ArgumentNullException("settings");
        if (protectionMode != InstallationProtectionMode.ServerBound
            && protectionMode != InstallationProtectionMode.Portable)
        {
            throw new ArgumentOutOfRangeException("protectionMode");
        }
        settings.Validate();

        lock (SyncRoot)
        {
            string settingsPath = GetSettingsPath();
            string manifestPath = GetManifestPath();
            bool settingsFileExisted = File.Exists(settingsPath);
            bool manifestFileExisted = File.Exists(manifestPath);
            if (!overwrite && (settingsFileExisted || manifestFileExisted))
            {
                throw new InvalidOperationException(
                    "Installation settings already exist. Setup cannot overwrite them.");
            }

            byte[] clearBytes = null;
            byte[] storedBytes = null;
            byte[] portableKey = null;
            string portableKeyFileName = null;
            string portableKeyPath = null;
            bool committed = false;

            try
            {
                clearBytes = SerializeSettings(settings);
                if (protectionMode == InstallationProtectionMode.Portable)
                {
                    // A fresh key is made on every portable save, so older key files go stale;
                    // they are removed only after the save is committed.
                    portableKey = new byte[PortableKeyLength];
                    using (var rng = RandomNumberGenerator.Create())
                    {
                        rng.GetBytes(portableKey);
                    }

                    // The name uses the first 12 hex characters of a new GUID. It is stored inside
                    // the envelope so that loading can find this key again.
                    portableKeyFileName = "intellilock_" + Guid.NewGuid().ToString("N").Substring(0, 12)
                                        + ".portable.key";
                    portableKeyPath = Path.Combine(GetAppDataDirectory(), portableKeyFileName);
                    // The key is written before the envelope that refers to it. If a later step
                    // fails, the catch deletes this key file.
                    WriteFileAtomically(portableKeyPath, portableKey, overwrite: false);
                    storedBytes = ProtectPortable(clearBytes, portableKey, portableKeyFileName);
                }
                else
                {
                    storedBytes = ProtectedData.Protect(clearBytes, OptionalEntropy,
                                                        DataProtectionScope.LocalMachine);
                }

                // The manifest is written before the settings. If the settings write fails, a
                // manifest that this attempt created is removed.
                byte[] manifestBytes = SerializeManifest(settings, protectionMode);
                try
                {
                    WriteFileAtomically(manifestPath, manifestBytes, overwrite);
                }
                finally
                {
                    Clear(manifestBytes);
                }

                WriteFileAtomically(settingsPath, storedBytes, overwrite);
                // Once this flag is set, the catch no longer deletes anything, because the new
                // settings file is already in place.
                committed = true;
                settings.ProtectionMode = protectionMode;
                _cached = settings;
                // A server-bound save passes null here, so every portable key file is deleted. A
                // portable save keeps only the key it just wrote.
                CleanupPortableKeys(portableKeyFileName);
            }
            catch
            {
                if (!committed)
                {
                    /* Roll back only files created by this failed attempt. Existing settings are kept. */
                    if (!settingsFileExisted && File.Exists(settingsPath)) TryDelete(settingsPath);
                    if (!manifestFileExisted && File.Exists(manifestPath)) TryDelete(manifestPath);
                    // The key path is set only in portable mode, and a key this attempt created is
                    // always deleted on failure.
                    if (!string.IsNullOrEmpty(portableKeyPath)) TryDelete(portableKeyPath);
                }
                throw;
            }
            finally
            {
                // Plaintext, ciphertext and key buffers are zeroed whether the save succeeds or
                // fails.
                Clear(clearBytes);
                Clear(storedBytes);
                Clear(portableKey);
            }
        }
    }

    /// <summary>
    /// The directory comes from the app domain's DataDirectory value set by the host. GetFullPath
    /// normalizes it so the combined file paths are absolute.
    /// </summary>
    public static string GetAppDataDirectory()
    {
        string dir = AppDomain.CurrentDomain.GetData("DataDirectory") as string;
        if (string.IsNullOrEmpty(dir))
        {
            throw new InvalidOperationException("ASP.NET DataDirectory is not available.");
        }

        return Path.GetFullPath(dir);
    }

    /// <summary>
    /// BinaryWriter prefixes each string with its UTF-8 byte length, and the time is stored as raw
    /// ticks. Validate runs before this, so none of the strings is null.
    /// </summary>
    private static byte[] SerializeSettings(InstallationSettings settings)
    {
        using (var ms = new MemoryStream())
        using (var bw = new BinaryWriter(ms, Encoding.UTF8))
        {
            bw.Write(SettingsMagic);
            bw.Write(SettingsVersion);
            bw.Write(settings.DatabaseFileName);
            bw.Write(settings.DatabasePassword);
            bw.Write(settings.ProjectFileName);
            bw.Write(settings.PepperFileName);
            bw.Write(settings.CreatedUtc.Ticks);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Fields are read in the same order SerializeSettings writes them. The final position check
    /// rejects any trailing bytes, and ticks are always read back as UTC.
    /// </summary>
    private static InstallationSettings DeserializeSettings(byte[] clearBytes)
    {
        using (var ms = new MemoryStream(clearBytes, false))
        using (var br = new BinaryReader(ms, Encoding.UTF8))
        {
            string magic = br.ReadString();
            if (magic != SettingsMagic)
            {
                throw new InvalidDataException("Unknown settings file format.");
            }
            int version = br.ReadInt32();
            if (version != SettingsVersion)
            {
                throw new InvalidDataException("Unsupported settings file version.");
            }

            var settings = new InstallationSettings();
            settings.DatabaseFileName = br.ReadString();
            settings.DatabasePassword = br.ReadString();
            settings.ProjectFileName = br.ReadString();
            settings.PepperFileName = br.ReadString();
            settings.CreatedUtc = new DateTime(br.ReadInt64(), DateTimeKind.Utc);
            if (ms.Position != ms.Length)
            {
                throw new InvalidDataException("Unexpected data in the settings file.");
            }

            return settings;
        }
    }

    /// <summary>
    /// Uses the same layout as the settings, except that the protection mode comes after the
    /// version and the password is left out. That is why the manifest can be stored unencrypted.
    /// </summary>
    private static byte[] SerializeManifest(InstallationSettings settings,
                                            InstallationProtectionMode protectionMode)
    {
        using (var ms = new MemoryStream())
        using (var bw = new BinaryWriter(ms, Encoding.UTF8))
        {
            bw.Write(ManifestMagic);
            bw.Write(ManifestVersion);
            bw.Write((int)protectionMode);
            bw.Write(settings.DatabaseFileName);
            bw.Write(settings.ProjectFileName);
            bw.Write(settings.PepperFileName);
            bw.Write(settings.CreatedUtc.Ticks);
            return ms.ToArray();
        }
    }

    private static InstallationRecoveryInfo ReadManifest(string path)
    {
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var br = new BinaryReader(fs, Encoding.UTF8))
        {
            string magic = br.ReadString();
            if (magic != ManifestMagic)
            {
                throw new InvalidDataException("Unknown installation manifest format.");
            }
            int version = br.ReadInt32();
            if (version != ManifestVersion)
            {
                throw new InvalidDataException("Unsupported installation manifest version.");
            }

            // The raw integer is checked with Enum.IsDefined before the cast, so an unknown mode
            // value fails here.
            int rawMode = br.ReadInt32();
            if (!Enum.IsDefined(typeof(InstallationProtectionMode), rawMode))
            {
                throw new InvalidDataException("Unknown installation protection mode.");
            }

            var info = new InstallationRecoveryInfo();
            info.PreviousProtectionMode = (InstallationProtectionMode)rawMode;
            info.DatabaseFileName = br.ReadString();
            info.ProjectFileName = br.ReadString();
            info.PepperFileName = br.ReadString();
            info.CreatedUtc = new DateTime(br.ReadInt64(), DateTimeKind.Utc);
            if (fs.Position != fs.Length)
            {
                throw new InvalidDataException("Unexpected data in the installation manifest.");
            }

            return info;
        }
    }

    /// <summary>
    /// Each pattern must match exactly one file; for example, two database files give null. The
    /// creation time is taken from the database file, and server-bound protection is assumed.
    /// </summary>
    private static InstallationRecoveryInfo InferRecoveryInfoFromFiles()
    {
        string dir = GetAppDataDirectory();
        string[] databaseFiles = Directory.GetFiles(dir, "IntelliLockDB_*.ildb",
                                                    SearchOption.TopDirectoryOnly);
        string[] projectFiles = Directory.GetFiles(dir, "IntelliLockProject_*.ilproj",
                                                   SearchOption.TopDirectoryOnly);
        string[] pepperFiles = Directory.GetFiles(dir, "hash_*.pepper",
                                                  SearchOption.TopDirectoryOnly);
        if (databaseFiles.Length != 1 || projectFiles.Length != 1 || pepperFiles.Length != 1)
        {
            return null;
        }

        return new InstallationRecoveryInfo
        {
            DatabaseFileName = Path.GetFileName(databaseFiles[0]),
            ProjectFileName = Path.GetFileName(projectFiles[0]),
            PepperFileName = Path.GetFileName(pepperFiles[0]),
            CreatedUtc = File.GetCreationTimeUtc(databaseFiles[0]),
            PreviousProtectionMode = InstallationProtectionMode.ServerBound
        };
    }

    /// <summary>
    /// The name checks run first, so each name has no directory part and every combined path stays
    /// in the data directory.
    /// </summary>
    private static void ValidateRecoveryFiles(InstallationRecoveryInfo info)
    {
        if (info == null) throw new InvalidDataException("Installation recovery information is missing.");
        ValidateFileName(info.DatabaseFileName, "database");
        ValidateFileName(info.ProjectFileName, "project");
        ValidateFileName(info.PepperFileName, "pepper");
        string dir = GetAppDataDirectory();
        RequireFile(Path.Combine(dir, info.DatabaseFileName), "database");
        RequireFile(Path.Combine(dir, info.ProjectFileName), "project");
        RequireFile(Path.Combine(dir, info.PepperFileName), "pepper");
    }

    private static void RequireFile(string path, string description)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The " + description + " file is missing.", path);
        }
    }

    /// <summary>
    /// The envelope is laid out as magic, version, key file name, IV length and IV, ciphertext
    /// length and ciphertext. An HMAC over all of those bytes is then appended. For example, 100
    /// plaintext bytes pad to 112 bytes of ciphertext.
    /// </summary>
    private static byte[] ProtectPortable(byte[] clearBytes, byte[] portableKey, string portableKeyFileName)
    {
        byte[] iv = new byte[16];
        byte[] cipherText = null;
        byte[] payload = null;
        byte[] mac = null;
        byte[] encryptionKey = null;
        byte[] authenticationKey = null;

        try
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(iv);
            }

            // The first 32 key bytes become the AES key, so the cipher is AES-256 in CBC mode.
            encryptionKey = Slice(portableKey, 0, PortableEncryptionKeyLength);
            using (var aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    cipherText = encryptor.TransformFinalBlock(clearBytes, 0, clearBytes.Length);
                }
            }

            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms, Encoding.UTF8))
            {
                bw.Write(PortableEnvelopeMagic);
                bw.Write(PortableEnvelopeVersion);
                bw.Write(portableKeyFileName);
                bw.Write(iv.Length);
                bw.Write(iv);
                bw.Write(cipherText.Length);
                bw.Write(cipherText);
                payload = ms.ToArray();
            }

            // The MAC uses the last 32 key bytes, so encryption and authentication never share key
            // material.
            authenticationKey = Slice(portableKey, PortableEncryptionKeyLength,
                                      PortableMacLength);
            using (var hmac = new HMACSHA256(authenticationKey))
            {
                mac = hmac.ComputeHash(payload);
            }

            // The MAC is appended without a length prefix; UnprotectPortable expects exactly 32
            // bytes after the ciphertext.
            byte[] result = new byte[payload.Length + mac.Length];
            Buffer.BlockCopy(payload, 0, result, 0, payload.Length);
            Buffer.BlockCopy(mac, 0, result, payload.Length, mac.Length);
            return result;
        }
        finally
        {
            Clear(iv);
            Clear(cipherText);
            Clear(payload);
            Clear(mac);
            Clear(encryptionKey);
            Clear(authenticationKey);
        }
    }

    /// <summary>
    /// The whole envelope is parsed and the key file is loaded, and the MAC is checked before any
    /// decryption. A tampered file therefore fails with "authentication failed" rather than a
    /// padding error.
    /// </summary>
    private static byte[] UnprotectPortable(byte[] storedBytes)
    {
        byte[] portableKey = null;
        byte[] iv = null;
        byte[] expectedMac = null;
        byte[] actualMac = null;
        byte[] cipherText = null;
        byte[] encryptionKey = null;
        byte[] authenticationKey = null;

        try
        {
            int payloadLength;
            string portableKeyFileName;
            using (var ms = new MemoryStream(storedBytes, false))
            using (var br = new BinaryReader(ms, Encoding.UTF8))
            {
                // Reads 8 bytes. If the file is shorter, ReadBytes returns fewer bytes and
                // HasPrefix reports false.
                if (!HasPrefix(br.ReadBytes(PortableEnvelopeMagic.Length), PortableEnvelopeMagic))
                {
                    throw new InvalidDataException("Unknown portable settings format.");
                }
                int version = br.ReadInt32();
                if (version != PortableEnvelopeVersion)
                {
                    throw new InvalidDataException("Unsupported portable settings version.");
                }

                portableKeyFileName = br.ReadString();
                // The stored key name is checked before it is combined with the directory, so an
                // envelope can only name a key in the data directory with the expected prefix and
                // suffix.
                ValidatePortableKeyFileName(portableKeyFileName);
                int ivLength = br.ReadInt32();
                if (ivLength != 16)
                {
                    throw new InvalidDataException("Invalid portable settings initialization vector.");
                }
                iv = br.ReadBytes(ivLength);
                if (iv.Length != ivLength) throw new EndOfStreamException();

                int cipherLength = br.ReadInt32();
                // The length is bounded by the file size. A length that is still too long makes
                // ReadBytes return fewer bytes, and the next check turns that into
                // EndOfStreamException.
                if (cipherLength <= 0 || cipherLength > storedBytes.Length)
                {
                    throw new InvalidDataException("Invalid portable settings payload length.");
                }
                cipherText = br.ReadBytes(cipherLength);
                if (cipherText.Length != cipherLength) throw new EndOfStreamException();

                // The position after the ciphertext is the number of leading bytes that the MAC
                // covers.
                payloadLength = checked((int)ms.Position);
                expectedMac = br.ReadBytes(PortableMacLength);
                // Exactly 32 bytes must remain; any extra or missing byte is rejected.
                if (expectedMac.Length != PortableMacLength || ms.Position != ms.Length)
                {
                    throw new InvalidDataException("Invalid portable settings authentication data.");
                }
            }

            string portableKeyPath = Path.Combine(GetAppDataDirectory(), portableKeyFileName);
            portableKey = File.ReadAllBytes(portableKeyPath);
            // The key file must be exactly 64 bytes, matching what SaveInternal writes.
            if (portableKey.Length != PortableKeyLength)
            {
                throw new InvalidDataException("The portable settings key is invalid.");
            }

            authenticationKey = Slice(portableKey, PortableEncryptionKeyLength, PortableMacLength);
            using (var hmac = new HMACSHA256(authenticationKey))
            {
                actualMac = hmac.ComputeHash(storedBytes, 0, payloadLength);
            }
            // Compares the two MACs in constant time so timing does not reveal how many bytes
            // match.
            if (!FixedTimeEquals(actualMac, expectedMac))
            {
                throw new CryptographicException("Portable settings authentication failed.");
            }

            encryptionKey = Slice(portableKey, 0, PortableEncryptionKeyLength);
            using (var aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // The finally block still clears the key material and buffers after the
                    // decrypted array is returned to TryLoad, which clears it in turn.
                    return decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
                }
            }
        }
        finally
        {
            Clear(portableKey);
            Clear(iv);
            Clear(expectedMac);
            Clear(actualMac);
            Clear(cipherText);
            Clear(encryptionKey);
            Clear(authenticationKey);
        }
    }

    private static void ValidatePortableKeyFileName(string fileName)
    {
        ValidateFileName(fileName, "portable settings key");
        // The checks use the same prefix and suffix as the generated names, compared
        // case-insensitively.
        if (!fileName.StartsWith("intellilock_", StringComparison.OrdinalIgnoreCase)
            || !fileName.EndsWith(".portable.key", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The portable settings key file name is invalid.");
        }
    }

    /// <summary>
    /// Writes a temporary file beside the target, then moves it into place, or replaces the target
    /// if it exists. The finally block deletes the temporary file, which does nothing after a
    /// successful move or replace.
    /// </summary>
    private static void WriteFileAtomically(string path, byte[] data, bool overwrite)
    {
        string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        string backupPath = null;
        try
        {
            File.WriteAllBytes(temporaryPath, data);
            if (File.Exists(path))
            {
                // When overwrite is false and the target exists, this throws after the temporary
                // file is written, and the finally block removes that file.
                if (!overwrite)
                {
                    throw new InvalidOperationException("The file '" + Path.GetFileName(path)
                                                      + "' already exists.");
                }

                backupPath = path + "." + Guid.NewGuid().ToString("N") + ".bak";
                // File.Replace keeps the old content in a uniquely named backup, and the backup is
                // deleted as soon as the replace succeeds.
                File.Replace(temporaryPath, path, backupPath, ignoreMetadataErrors: true);
                TryDelete(backupPath);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }
        finally
        {
            TryDelete(temporaryPath);
        }
    }

    /// <summary>
    /// Errors are swallowed because the settings are already committed when this runs, and a
    /// leftover key file does not affect loading.
    /// </summary>
    private static void CleanupPortableKeys(string keepFileName)
    {
        try
        {
            foreach (string path in Directory.GetFiles(GetAppDataDirectory(), PortableKeySearchPattern,
                                                       SearchOption.TopDirectoryOnly))
            {
                if (string.IsNullOrEmpty(keepFileName)
                    || !string.Equals(Path.GetFileName(path), keepFileName,
                                      StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(path);
                }
            }
        }
        catch { }
    }

    private static string GetSettingsPath()
    {
        return Path.Combine(GetAppDataDirectory(), SettingsFileName);
    }

    private static string GetManifestPath()
    {
        return Path.Combine(GetAppDataDirectory(), ManifestFileName);
    }

    /// <summary>
    /// Runs before every save and after every load, so stored and cached settings always have bare
    /// file names and a non-empty password.
    /// </summary>
    private void Validate()
    {
        ValidateFileName(DatabaseFileName, "database");
        ValidateFileName(ProjectFileName, "project");
        ValidateFileName(PepperFileName, "pepper");
        if (string.IsNullOrEmpty(DatabasePassword))
        {
            throw new InvalidDataException("The protected database password is missing.");
        }
    }

    /// <summary>
    /// For example, "sub\db.ildb" has the file name "db.ildb", which differs from the input, so it
    /// is rejected. Null and empty names are rejected too.
    /// </summary>
    private static void ValidateFileName(string fileName, string description)
    {
        if (string.IsNullOrEmpty(fileName)
            || !string.Equals(fileName, Path.GetFileName(fileName),
                              StringComparison.Ordinal))
        {
            throw new InvalidDataException("The " + description + " file name is invalid.");
        }
    }

    /// <summary>
    /// Returns false for null arrays or a value shorter than the prefix, so a short file is never
    /// treated as a portable envelope.
    /// </summary>
    private static bool HasPrefix(byte[] value, byte[] prefix)
    {
        if (value == null || prefix == null || value.Length < prefix.Length) return false;
        for (int i = 0; i < prefix.Length; i++)
        {
            if (value[i] != prefix[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns a new array, and the caller must clear it.
    /// </summary>
    private static byte[] Slice(byte[] value, int offset, int count)
    {
        byte[] result = new byte[count];
        Buffer.BlockCopy(value, offset, result, 0, count);
        return result;
    }

    /// <summary>
    /// Loops to the longer length and ORs together every byte difference, so the loop time does not
    /// depend on where the bytes differ. A length mismatch, such as 32 against 31, sets difference
    /// to 63 and always fails.
    /// </summary>
    private static bool FixedTimeEquals(byte[] left, byte[] right)
    {
        if (left == null || right == null) return false;
        int difference = left.Length ^ right.Length;
        int maximum = Math.Max(left.Length, right.Length);
        for (int i = 0; i < maximum; i++)
        {
            byte lhs = i < left.Length ? left[i] : (byte)0;
            byte rhs = i < right.Length ? right[i] : (byte)0;
            difference |= lhs ^ rhs;
        }
        return difference == 0;
    }

    /// <summary>
    /// Errors are ignored because this only serves cleanup and rollback, where a failed delete must
    /// not hide the original exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    /// <summary>
    /// Zeroes the array in place; null is ignored so that finally blocks can pass buffers that were
    /// never allocated.
    /// </summary>
    private static void Clear(byte[] value)
    {
        if (value == null) return;
        for (int i = 0; i < value.Length; i++) value[i] = 0;
    }
}
