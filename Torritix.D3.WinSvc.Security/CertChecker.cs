/*
 * Decides whether a file counts as signed by the expected publisher by fetching every signing
 * entry for the path and requiring each certificate subject to match an accepted name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Torritix.D3.WinSvc.Security
{
    public static class CertChecker
    {
        public static bool IsSignedByTorritix(string filePath)
        {
            try
            {
                List<SigningHelper.SigningInfo> signingInfos = SigningHelper.GetSigningInfo(filePath);
                // A null or empty result is treated as unsigned.
                if (signingInfos == null || signingInfos.Count == 0)
                {
                    return false;
                }

                foreach (var signingInfo in signingInfos)
                {
                    // Only the first comma-separated part of the subject, normally its CN, is
                    // compared, case-insensitively.
                    string signer = signingInfo.Certificate.Subject.Split(',')[0];
                    if (!signer.ToLower(CultureInfo.InvariantCulture).Equals("cn=torritix inc") 
                        && !signer.ToLower(CultureInfo.InvariantCulture).Equals("cn=torritix inc.") 
                        && !signer.ToLower(CultureInfo.InvariantCulture).Equals("cn=torritix"))
                    {
                        // A single non-matching signer rejects the whole file.
                        return false;
                    }

                }
            }
            catch (Exception)
            {
                // Any exception, including one from the lookup, yields false instead of
                // propagating.
                return false;
            }

            return true;
        }
    }
}
