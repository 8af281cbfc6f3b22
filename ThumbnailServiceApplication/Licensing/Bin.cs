using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace ThumbnailServiceApplication.Licensing
{
    /// <summary>
    /// A class for working with license bin files.
    /// </summary>
    class Bin
    {
        /// <summary>
        /// Hashes of allowed keys.
        /// </summary>
        readonly List<byte[]> m_hashes;


        public string KeysType { get; private set; }

        #region Constructor

        /// <summary>
        /// Create a new instance of Bin class.
        /// </summary>
        /// <param name="asm">Assembly where to look for a file with given name.</param>
        /// <param name="resourceName">Name of a file which stores hashes of allowed keys.</param>
        /// <exception cref="ArgumentNullException">asm is null.</exception>
        /// <exception cref="ArgumentException">resourceName is null or empty.</exception>
        /// <exception cref="SecurityException">Failed to verify the *.bin file using asymmetric encryption.</exception>
        public Bin(Assembly asm, string resourceName)
        {
            // The signature is checked before any hash is read, so a bin that fails verification
            // throws and yields no instance.
            VerifyBin(asm, resourceName);
            KeysType = GetKeysType(asm, resourceName);

            m_hashes = new List<byte[]>();
            Stream resourceStream = asm.GetManifestResourceStream(resourceName);
            while (true)
            {
                
                // The resource is a flat run of 16-byte hash records; a trailing partial record is
                // ignored. For example, 50 bytes give 3 hashes and 2 leftover bytes.
                byte[] hash = new byte[16];
                if (resourceStream.Read(hash, 0, 16) != 16)
                {
                    break;
                }
                m_hashes.Add(hash);
            }
        }
        #endregion

        #region Service

        /// <summary>
        /// Verify the *.bin file using asymmetric encryption.
        /// </summary>
        /// <param name="asm">Assembly where to look for a file with given name.</param>
        /// <param name="resourceName">Name of a file which stores hashes of allowed keys.</param>
        /// <exception cref="ArgumentNullException">asm is null.</exception>
        /// <exception cref="SecurityException">Failed to find *.bin file or digital signature. Failed to verify the *.bin file using public key.</exception>
        /// <exception cref="ArgumentException">resourceName is null or empty.</exception>
        private void VerifyBin(Assembly asm, string resourceName)
        {
            if (asm == null)
            {
                throw new ArgumentNullException("asm");
            }
            if (string.IsNullOrEmpty(resourceName))
            {
                throw new ArgumentException("recourceName is null or empty");
            }

            // The signature resource shares the bin's name with the extension swapped, so
            // "X.Trial.bin" pairs with "X.Trial.sign".
            string binSignatureName = Path.GetFileNameWithoutExtension(resourceName) + ".sign";
            var binStream = asm.GetManifestResourceStream(resourceName);

            byte[] receivedSignature = asm.GetManifestResourceStream(binSignatureName).ReadAsByteArray();
            string publicKeyXmlString = asm.GetManifestResourceStream(asm.GetName().Name + ".Resources.public.key").ReadAsString();
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(publicKeyXmlString);
            RSAPKCS1SignatureDeformatter rsaDeformatter = new RSAPKCS1SignatureDeformatter(rsa);
            // The hash algorithm set here must match the one computed over the bin below, or
            // VerifySignature fails.
            rsaDeformatter.SetHashAlgorithm("MD5");

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] binHash = md5.ComputeHash(binStream);

            if (!rsaDeformatter.VerifySignature(binHash, receivedSignature))
            {
                throw new SecurityException(string.Format("Unable to verify signature of {0}", resourceName));
            }
        }

        private string GetKeysType(Assembly asm, string resourceName)
        {
            var allResourcesNames = asm.GetManifestResourceNames();
            // The type is what follows the shortest common prefix with any bin resource. Its own
            // length caps the result. For example, "A.Res.Trial.bin" against "A.Res.Server.bin"
            // shares "A.Res." (6 chars), which leaves "Trial".
            int commonResourceLength = (from otherResourceName in allResourcesNames 
                                         where otherResourceName.EndsWith(".bin") 
                                         select GreaterCommonPrefixLength(resourceName, otherResourceName))
                                             .Concat(new[]{resourceName.Length}).Min();
            var typePart = resourceName.Substring(commonResourceLength);
            typePart = typePart.Substring(0, typePart.LastIndexOf(".bin", StringComparison.Ordinal));
            return typePart;
        }

        /// <summary>
        /// Calculate and return a greater prefix length for 2 strings.
        /// </summary>
        /// <param name="s">First string.</param>
        /// <param name="t">Second string.</param>
        private int GreaterCommonPrefixLength(string s, string t)
        {
            int i = 0;
            for (; i < s.Length && i < t.Length; i++)
                if (s[i] != t[i]) break;
            return i;
        }

        /// <summary>
        /// Check if the bin file contains hash of the given key.
        /// </summary>
        /// <param name="searchKey">Key to check.</param>
        public bool ContainsKey(string searchKey)
        {
            byte[] searchHash;

            using (MD5 md5 = new MD5CryptoServiceProvider())
            {
                // Keys are hashed as ASCII bytes and compared exactly, so case and spacing must
                // match the listed key.
                searchHash = md5.ComputeHash(Encoding.ASCII.GetBytes(searchKey));
            }                               

            return m_hashes.Any(hash => hash.SequenceEqual(searchHash));
        }

        /// <summary>
        /// Returns all valid bins that lie in the given assembly
        /// </summary>
        /// <param name="asm">Assembly to look for.</param>
        public static List<Bin> GetAllBins(Assembly asm)
        {
            var retVal = new List<Bin>();
            var resourceNames = asm.GetManifestResourceNames();
            // Each bin loads on its own; a failing one is logged and skipped. With no loadable
            // bins every key is reported as "Incorrect".
            foreach (var binResourceName in from resourceName in resourceNames 
                                            where resourceName.EndsWith(".bin") 
                                            select resourceName)
            {
                try
                {
                    retVal.Add(new Bin(asm, binResourceName));
                }
                catch (Exception e)
                {
                    ULS.Medium(ULS.LogCategory.Licensing, 
                        string.Format("Unable to load license bin: {0}. Error: {1}", 
                                        binResourceName, 
                                        e.Message));
                }
            }
            return retVal;
        }
        #endregion
    }
}
