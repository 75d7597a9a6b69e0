/// <summary>
/// Three database storage formats: ChaCha20-Poly1305, legacy RC4, or unencrypted.
/// </summary>
public enum DatabaseEncryptionFormat
{
    ModernChaCha20Poly1305,
    LegacySystemDataSQLiteRc4,
    Plaintext
}
