// Stand-in for the token middleware, which on Windows shows a token's certificates, with their
// keys, in the user's store (CurrentUser\My). Here a PFX's certificate and RSA key are put into
// Mono's CurrentUser\My: the certificate into the store, the key into the key container Mono
// looks up for it (named after the Mono hash of the certificate). The store's certificate then
// has HasPrivateKey, and PrivateKey / GetRSAPrivateKey() sign.
//   mono CertStore.exe add <file.pfx> <password>    prints the thumbprint
//   mono CertStore.exe remove <thumbprint>
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertStore
{
    public static class UserStore
    {
        /// <summary>Puts the PFX's certificate and key into CurrentUser\My; returns the store's certificate.</summary>
        public static X509Certificate2 Add(byte[] pfx, string password)
        {
            var loaded = new X509Certificate2(pfx, password, X509KeyStorageFlags.Exportable);
            RSAParameters key = ((RSA)loaded.PrivateKey).ExportParameters(true);
            var cert = new X509Certificate2(loaded.RawData);

            using (var rsa = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = ContainerName(cert) }))
            {
                rsa.ImportParameters(key);
                rsa.PersistKeyInCsp = true;
            }

            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(cert);
                return store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false)[0];
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>Takes the certificate and its key container out again.</summary>
        public static void Remove(X509Certificate2 cert)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Remove(cert);
            }
            finally
            {
                store.Close();
            }

            using (var rsa = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = ContainerName(cert) }))
            {
                rsa.PersistKeyInCsp = false;
                rsa.Clear();
            }
        }

        private static string ContainerName(X509Certificate2 cert)
        {
            return BitConverter.ToString(new Mono.Security.X509.X509Certificate(cert.RawData).Hash).Replace("-", "");
        }

        private static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "add")
            {
                Console.WriteLine(Add(File.ReadAllBytes(args[1]), args[2]).Thumbprint);
                return 0;
            }

            if (args.Length == 2 && args[0] == "remove")
            {
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, args[1], false);
                store.Close();
                foreach (var cert in found)
                {
                    Remove(cert);
                }
                return found.Count == 0 ? 1 : 0;
            }

            Console.Error.WriteLine("usage: CertStore.exe add <file.pfx> <password> | remove <thumbprint>");
            return 2;
        }
    }
}
