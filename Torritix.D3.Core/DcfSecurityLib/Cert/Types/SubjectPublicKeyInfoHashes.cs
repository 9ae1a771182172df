/*
 * Set of SHA-256 hashes (hex) of certificates' DER-encoded SubjectPublicKeyInfo. Certificates
 * added, removed or looked up are reduced to that hash, so a pin survives re-issuing a
 * certificate with the same key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Torritix.D3.Core.DcfSecurityLib.Interfaces;

namespace Torritix.D3.Core.DcfSecurityLib.Cert.Types
{
    public class SubjectPublicKeyInfoHashes : StringSet, ICertHashes
    {
        public CertHashType HashType => CertHashType.Sha256;

        public void Add(X509Certificate2 cert)
        {
            Add(GetHash(cert));
        }

        public void Add(IEnumerable<X509Certificate2> certs)
        {
            Add(certs?.Select(GetHash));
        }

        public void Add(X509Certificate2Collection certs)
        {
            Add(certs?.Cast<X509Certificate2>());
        }

        public void Remove(X509Certificate2 cert)
        {
            Remove(GetHash(cert));
        }

        public void Remove(IEnumerable<X509Certificate2> certs)
        {
            Remove(certs?.Select(GetHash));
        }

        public void Remove(X509Certificate2Collection certs)
        {
            Remove(certs?.Cast<X509Certificate2>());
        }

        public bool Contains(X509Certificate2 cert)
        {
            return Contains(GetHash(cert));
        }

        /// <summary>
        /// Lower-case hex SHA-256 of the certificate's SubjectPublicKeyInfo.
        /// </summary>
        public static string GetHash(X509Certificate2 cert)
        {
            if (cert == null)
            {
                throw new ArgumentNullException(nameof(cert));
            }

            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(GetSubjectPublicKeyInfo(cert.RawData));
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Walks Certificate / TBSCertificate (RFC 5280) to the subjectPublicKeyInfo element and returns its DER bytes.
        /// </summary>
        private static byte[] GetSubjectPublicKeyInfo(byte[] der)
        {
            int pos = 0;
            ReadHeader(der, ref pos); // Certificate
            ReadHeader(der, ref pos); // TBSCertificate
            if (der[pos] == 0xA0)
            {
                Skip(der, ref pos); // [0] version
            }

            // serialNumber, signature, issuer, validity, subject
            for (int i = 0; i < 5; i++)
            {
                Skip(der, ref pos);
            }

            int start = pos;
            Skip(der, ref pos);
            var spki = new byte[pos - start];
            Buffer.BlockCopy(der, start, spki, 0, spki.Length);
            return spki;
        }

        /// <summary>
        /// Reads a single-byte tag and the length, leaving pos at the content; returns the content length.
        /// </summary>
        private static int ReadHeader(byte[] der, ref int pos)
        {
            pos++;
            int length = der[pos++];
            if (length > 0x7F)
            {
                int count = length & 0x7F;
                length = 0;
                for (int i = 0; i < count; i++)
                {
                    length = (length << 8) | der[pos++];
                }
            }

            return length;
        }

        private static void Skip(byte[] der, ref int pos)
        {
            int length = ReadHeader(der, ref pos);
            pos += length;
        }
    }
}
