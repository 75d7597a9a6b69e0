namespace IntelliLock
{
    using Resources = Allavan.WebManagement.Core.Properties.Resources;
    using System.Security.Cryptography;

    internal class Secrets
    {
        internal static string PepperFile = "~/App_Data/hash.pepper";
    }
}
