/*
 * Keeps the app-relative path of the pepper file in a mutable static field.
 */
namespace IntelliLock
{
    using System.Security.Cryptography;

    internal class Secrets
    {
        internal static string PepperFile = "~/App_Data/hash.pepper";
    }
}
