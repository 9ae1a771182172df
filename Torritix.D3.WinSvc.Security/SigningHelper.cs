/*
 * Asks the Windows WinTrust verifier to check a file's Authenticode signatures. For each signer it
 * reports, it reads back the signing certificate, the time the signature was verified as of, and
 * the hash algorithm name. GetSigningInfo first copies a file-info block, optional signature
 * settings, the action GUID and a WINTRUST_DATA block into unmanaged memory, then makes one call
 * to learn how many secondary signatures exist. It then loops over each signature index: it opens
 * a verifier session, walks the session's signers through the WTHelper functions, and always
 * closes the session before moving on. All unmanaged blocks are freed in one outer finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torritix.D3.WinSvc.Security
{
    /// <summary>
    /// Wrapper for windows code signing functions.
    /// </summary>
    public static class SigningHelper
    {
        #region Constants for Win32 APIs
        /// <summary>
        /// Action GUID passed to every WinVerifyTrust call; it is parsed into a Guid and copied to
        /// unmanaged memory once per GetSigningInfo call.
        /// </summary>
        private const string WINTRUST_ACTION_GENERIC_VERIFY_V2 = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";
        /// <summary>
        /// Used here as the WINTRUST_DATA.dwProvFlags value, not compared against any signer's
        /// dwSignerType.
        /// </summary>
        private const int SGNR_TYPE_TIMESTAMP = 0x00000010;

        /// <summary>
        /// Values for the dwUIChoice, fdwRevocationChecks, dwUnionChoice, dwStateAction and
        /// dwUIContext fields of WINTRUST_DATA; the IGNORE, VERIFY and CLOSE state actions drive
        /// the session lifecycle in GetSigningInfo.
        /// </summary>
        private const int WTD_UI_NONE = 2;
        private const int WTD_CHOICE_FILE = 1;
        private const int WTD_REVOKE_NONE = 0x00000000;
        private const int WTD_REVOKE_WHOLECHAIN = 0x00000001;
        private const int WTD_STATEACTION_IGNORE = 0x00000000;
        private const int WTD_STATEACTION_VERIFY = 0x00000001;
        private const int WTD_STATEACTION_CLOSE = 0x00000002;
        private const int WTD_REVOCATION_CHECK_NONE = 0x00000010;
        private const int WTD_REVOCATION_CHECK_CHAIN = 0x00000040;
        private const int WTD_UICONTEXT_EXECUTE = 0x00000000;
        /// <summary>
        /// Flags for WINTRUST_SIGNATURE_SETTINGS.dwFlags: the count flag is used on the first call
        /// so the verifier fills cSecondarySigs, the specific flag on each later call to select
        /// dwIndex.
        /// </summary>
        private const int WSS_VERIFY_SPECIFIC = 0x00000001;
        private const int WSS_GET_SECONDARY_SIG_COUNT = 0x00000002;
        #endregion

        #region Structures required for calling Win32 APIs
        /// <summary>
        /// Field order and types in these structs must match the native layouts, because
        /// StructureToPtr and PtrToStructure copy them by position and cbStruct comes from
        /// Marshal.SizeOf.
        /// </summary>
        private struct WINTRUST_FILE_INFO
        {
            internal int cbStruct;
            internal IntPtr pcwszFilePath;
            internal IntPtr hFile;
            internal IntPtr pgKnownSubject;
        }

        /// <summary>
        /// cSecondarySigs is written back by the verifier on the count call; dwIndex chooses which
        /// signature a WSS_VERIFY_SPECIFIC call checks, with 0 being the primary one.
        /// </summary>
        private struct WINTRUST_SIGNATURE_SETTINGS
        {
            internal int cbStruct;
            internal int dwIndex;
            internal int dwFlags;
            internal int cSecondarySigs;
            internal int dwVerifiedSigIndex;
            internal IntPtr pCryptoPolicy;
        }

        /// <summary>
        /// hWVTStateData receives the session handle on a VERIFY call; it must be read back from
        /// unmanaged memory before WTHelperProvDataFromStateData and still be present when CLOSE is
        /// sent.
        /// </summary>
        private struct WINTRUST_DATA
        {
            internal int cbStruct;
            internal IntPtr pPolicyCallbackData;
            internal IntPtr pSIPClientData;
            internal int dwUIChoice;
            internal int fdwRevocationChecks;
            internal int dwUnionChoice;
            internal IntPtr pFile;
            internal int dwStateAction;
            internal IntPtr hWVTStateData;
            internal IntPtr pwszURLReference;
            internal int dwProvFlags;
            internal int dwUIContext;
            internal IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Reached through CRYPT_PROVIDER_SGNR.psSigner; only HashAlgorithm.pszObjId is read, and
        /// the fields before it exist to place it at the right offset.
        /// </summary>
        private struct CMSG_SIGNER_INFO
        {
            internal int dwVersion;
            internal CRYPT_INTEGER_BLOB Issuer;
            internal CRYPT_INTEGER_BLOB SerialNumber;
            internal CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            internal CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
            internal CRYPT_INTEGER_BLOB EncryptedHash;
            internal CRYPT_ATTRIBUTES AuthAttrs;
            internal CRYPT_ATTRIBUTES UnauthAttrs;
        }

        private struct CRYPT_ALGORITHM_IDENTIFIER
        {
            internal IntPtr pszObjId;
            internal CRYPT_INTEGER_BLOB Parameters;
        }

        private struct CRYPT_INTEGER_BLOB
        {
            internal Int32 cbData;
            internal IntPtr pbData;
        }

        private struct CRYPT_ATTRIBUTES
        {
            internal Int32 cAttr;
            internal IntPtr rgAttr;
        }

        /// <summary>
        /// Only csSigners and sftSystemTime are read; the bool fields marshal as 4-byte Win32 BOOL
        /// by default, which keeps later offsets aligned with the native struct.
        /// </summary>
        private struct CRYPT_PROVIDER_DATA
        {
            internal int cbStruct;
            internal IntPtr pWintrustData;
            internal bool fOpenedFile;
            internal IntPtr hWndParent;
            internal IntPtr pgActionID;
            internal IntPtr hProv;
            internal int dwError;
            internal int dwRegSecuritySettings;
            internal int dwRegPolicySettings;
            internal IntPtr psPfns;
            internal int cdwTrustStepErrors;
            internal IntPtr padwTrustStepErrors;
            internal int chStores;
            internal IntPtr pahStores;
            internal int dwEncoding;
            internal IntPtr hMsg;
            internal int csSigners;
            internal IntPtr pasSigners;
            internal int csProvPrivData;
            internal IntPtr pasProvPrivData;
            internal int dwSubjectChoice;
            internal IntPtr pPDSip;
            internal IntPtr pszUsageOID;
            internal bool fRecallWithState;
            internal System.Runtime.InteropServices.ComTypes.FILETIME sftSystemTime;
            internal IntPtr pszCTLSignerUsageOID;
            internal int dwProvFlags;
            internal int dwFinalError;
            internal IntPtr pRequestUsage;
            internal int dwTrustPubSettings;
            internal int dwUIStateFlags;
        }

        /// <summary>
        /// sftVerifyAsOf is compared with the provider's sftSystemTime to decide whether a
        /// timestamp time should be reported.
        /// </summary>
        private struct CRYPT_PROVIDER_SGNR
        {
            internal int cbStruct;
            internal System.Runtime.InteropServices.ComTypes.FILETIME sftVerifyAsOf;
            internal int csCertChain;
            internal IntPtr pasCertChain;
            internal int dwSignerType;
            internal IntPtr psSigner;
            internal int dwError;
            internal int csCounterSigners;
            internal IntPtr pasCounterSigners;
            internal IntPtr pChainContext;
        }

        /// <summary>
        /// Only cbStruct and pCert are read; pCert is the certificate context handed to
        /// X509Certificate2.
        /// </summary>
        private struct CRYPT_PROVIDER_CERT
        {
            internal int cbStruct;
            internal IntPtr pCert;
            internal bool fCommercial;
            internal bool fTrustedRoot;
            internal bool fSelfSigned;
            internal bool fTestCert;
            internal int dwRevokedReason;
            internal int dwConfidence;
            internal int dwError;
            internal IntPtr pTrustListContext;
            internal bool fTrustListSignerCert;
            internal IntPtr pCtlContext;
            internal int dwCtlError;
            internal bool fIsCyclic;
            internal IntPtr pChainElement;
        }
        #endregion

        #region Functions required to call Win32 APIs

        /// <summary>
        /// Any nonzero return is treated as failure; every call here passes INVALID_HANDLE_VALUE as
        /// hWnd together with WTD_UI_NONE.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWVTData);
        /// <summary>
        /// Maps the session handle to its CRYPT_PROVIDER_DATA pointer, which is read only while the
        /// session is still open.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = true)]
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);
        /// <summary>
        /// Always called with fCounterSigner false, so it returns the j-th signer itself rather
        /// than one of its countersigners.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData,
            int idxSigner, bool fCounterSigner, int idxCounterSigner);
        /// <summary>
        /// Index 0 selects the first certificate in the signer's chain, the signing certificate.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = false, ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, int idxCert);
        #endregion
   
        /// <summary>
        /// One entry per signer found; TimeStamp stays default(DateTime) when no distinct verify
        /// time exists, and HashAlgorithm stays null when no OID pointer is present.
        /// </summary>
        public struct SigningInfo
        {
            public X509Certificate2 Certificate;
            public DateTime TimeStamp;
            public string HashAlgorithm;
        }

        /// <summary>
        /// Returns signers gathered from every signature index; any nonzero WinVerifyTrust result
        /// throws, so a file that fails verification yields an exception instead of a partial or
        /// empty list.
        /// </summary>
        public static List<SigningInfo> GetSigningInfo(string fileName)
        {
            List<SigningInfo> results = new List<SigningInfo>();
            // Every pointer starts at zero, so the outer finally frees only what was actually
            // allocated, even when an exception occurs partway through.
            IntPtr pszFileName = IntPtr.Zero;
            IntPtr pFileInfo = IntPtr.Zero;
            IntPtr pSigSettings = IntPtr.Zero;
            IntPtr pGuidAction = IntPtr.Zero;
            IntPtr pWintrustData = IntPtr.Zero;

            try
            {
                // StringToHGlobalAuto produces UTF-16 on Windows, matching the wide-character path
                // that WINTRUST_FILE_INFO expects.
                pszFileName = Marshal.StringToHGlobalAuto(fileName);
                var fileInfo = new WINTRUST_FILE_INFO()
                {
                    cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = pszFileName,
                    hFile = IntPtr.Zero,
                    pgKnownSubject = IntPtr.Zero
                };
                // cbStruct doubles as the allocation size, so the block is exactly the marshaled
                // size of the struct.
                pFileInfo = Marshal.AllocHGlobal(fileInfo.cbStruct);
                Marshal.StructureToPtr(fileInfo, pFileInfo, false);

                // Starts with WTD_STATEACTION_IGNORE so the first, counting call leaves no session
                // behind that would need closing.
                var winTrustData = new WINTRUST_DATA()
                {
                    cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    pPolicyCallbackData = IntPtr.Zero,
                    pSIPClientData = IntPtr.Zero,
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFileInfo,
                    dwStateAction = WTD_STATEACTION_IGNORE,
                    hWVTStateData = IntPtr.Zero,
                    pwszURLReference = IntPtr.Zero,
                    dwProvFlags = SGNR_TYPE_TIMESTAMP,
                    dwUIContext = WTD_UICONTEXT_EXECUTE,
                    pSignatureSettings = IntPtr.Zero
                };

                //WINTRUST_SIGNATURE_SETTINGS is only used on Windows 8.1 or greater
                WINTRUST_SIGNATURE_SETTINGS sigSettings = new WINTRUST_SIGNATURE_SETTINGS();
                // When this check fails, pSigSettings stays zero, no settings block is attached,
                // and the all-zero sigSettings gives cSecondarySigs 0, so the loop below runs
                // exactly once.
                if (Environment.OSVersion.Version > new Version(6, 2, 0, 0))
                {
                    sigSettings = new WINTRUST_SIGNATURE_SETTINGS()
                    {
                        cbStruct = Marshal.SizeOf(typeof(WINTRUST_SIGNATURE_SETTINGS)),
                        dwIndex = 0,
                        dwFlags = WSS_GET_SECONDARY_SIG_COUNT,
                        cSecondarySigs = 0,
                        dwVerifiedSigIndex = 0,
                        pCryptoPolicy = IntPtr.Zero
                    };
                    // Only allocated here; the contents are written below once it is known the
                    // block exists.
                    pSigSettings = Marshal.AllocHGlobal(sigSettings.cbStruct);
                }

                if (pSigSettings != IntPtr.Zero)
                {
                    Marshal.StructureToPtr(sigSettings, pSigSettings, false);
                    winTrustData.pSignatureSettings = pSigSettings;
                }

                // WinVerifyTrust takes the GUID by pointer, so its 16-byte layout is copied into
                // unmanaged memory.
                byte[] guidBytes = new Guid(WINTRUST_ACTION_GENERIC_VERIFY_V2).ToByteArray();
                pGuidAction = Marshal.AllocHGlobal(guidBytes.Length);
                Marshal.Copy(guidBytes, 0, pGuidAction, guidBytes.Length);

                // winTrustData is copied in only after pSignatureSettings has been set, and it is
                // rewritten before every later call because the verifier reads only this unmanaged
                // copy.
                pWintrustData = Marshal.AllocHGlobal(winTrustData.cbStruct);
                Marshal.StructureToPtr(winTrustData, pWintrustData, false);
                // Passed as hWnd, together with WTD_UI_NONE, on every call.
                IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

                //Get the total number of signatures on the file
                int hr = SigningHelper.WinVerifyTrust(INVALID_HANDLE_VALUE, pGuidAction, pWintrustData);
                // A failure here throws before any session exists, so no CLOSE call is needed.
                if (hr != 0)
                {
                    throw new Exception(string.Format("WinVerifyTrust returned 0x{0:x8}", hr));
                }

                // Reads the block back so cSecondarySigs holds the value the verifier wrote during
                // the counting call.
                if (pSigSettings != IntPtr.Zero)
                {
                    sigSettings = (WINTRUST_SIGNATURE_SETTINGS)Marshal.PtrToStructure(pSigSettings, typeof(WINTRUST_SIGNATURE_SETTINGS));
                }

                //there may be more than one timestamp/signer, see https://social.msdn.microsoft.com/Forums/vstudio/en-US/62c5112c-aae3-469f-bb3c-6dbb48fdf2ef/getting-timestamp-details-for-pe?forum=winforms
                //loop through them after telling WinVerifyTrust which signature to look at

                //NOTE: we're going to treat both timestamps and regular certs as "signers" - SGNR_TYPE_TIMESTAMP flag above tells API to consider both
                //both the main file signature and all the timestamp signatures
                int totalSigners = sigSettings.cSecondarySigs + 1;
                // With cSecondarySigs equal to 2, the loop runs for indices 0, 1 and 2, where 0 is
                // the primary signature.
                for (int i = 0; i < totalSigners; i++)
                {
                    //set up arguments to get each signer
                    if (pSigSettings != IntPtr.Zero)
                    {
                        // WINTRUST_DATA holds only a pointer to this block, so the unmanaged copy
                        // must be updated before each call for the new index to take effect.
                        sigSettings.dwIndex = i;
                        sigSettings.dwFlags = WSS_VERIFY_SPECIFIC; //from now on, we'll be asking about a specific sig index
                        Marshal.StructureToPtr(sigSettings, pSigSettings, false);
                    }

                    // Each VERIFY session is kept open so its provider data can be read, and it is
                    // paired with the CLOSE call in the finally block below.
                    winTrustData.dwStateAction = WTD_STATEACTION_VERIFY;
                    winTrustData.hWVTStateData = IntPtr.Zero; //forces new session
                    Marshal.StructureToPtr(winTrustData, pWintrustData, false);

                    //verify this signature to fill in state data
                    hr = SigningHelper.WinVerifyTrust(INVALID_HANDLE_VALUE, pGuidAction, pWintrustData);
                    // The try starts right after the call, so even a failed verify still reaches
                    // the CLOSE call.
                    try
                    {
                        // Re-reads the unmanaged block to pick up the hWVTStateData handle the
                        // verifier stored there, also for a failed verify, so CLOSE releases it.
                        winTrustData = (WINTRUST_DATA)Marshal.PtrToStructure(pWintrustData, typeof(WINTRUST_DATA));
                        if (hr != 0)
                        {
                            throw new Exception(string.Format("WinVerifyTrust returned 0x{0:x8} for signature index {1}", hr, i));
                        }

                        var provData = WTHelperProvDataFromStateData(winTrustData.hWVTStateData);

                        // Provider data for the signature at index i; csSigners bounds the inner
                        // loop over its signers.
                        var data = (CRYPT_PROVIDER_DATA)Marshal.PtrToStructure(provData, typeof(CRYPT_PROVIDER_DATA));
                        for (int j = 0; j < data.csSigners; j++)
                        {
                            SigningInfo st = new SigningInfo();

                            // Returns a pointer into session-owned memory, so provSigner and
                            // signerInfo are read before the session closes.
                            var provSignerPtr = WTHelperGetProvSignerFromChain(provData, j, false, 0);
                            CRYPT_PROVIDER_SGNR provSigner = (CRYPT_PROVIDER_SGNR)Marshal.PtrToStructure(provSignerPtr, typeof(CRYPT_PROVIDER_SGNR));
                            CMSG_SIGNER_INFO signerInfo = (CMSG_SIGNER_INFO)Marshal.PtrToStructure(provSigner.psSigner, typeof(CMSG_SIGNER_INFO));

                            //extract HashAlgorithm            
                            if (signerInfo.HashAlgorithm.pszObjId != IntPtr.Zero)
                            {
                                // The identifier is an ANSI dotted OID string, which
                                // Oid.FromOidValue maps to a friendly name by searching all OID
                                // groups.
                                string pszObjIdString = Marshal.PtrToStringAnsi(signerInfo.HashAlgorithm.pszObjId);
                                if (pszObjIdString != null)
                                    st.HashAlgorithm = Oid.FromOidValue(pszObjIdString, OidGroup.All).FriendlyName;
                            }

                            //TimeStampDate
                            if ((provSigner.sftVerifyAsOf.dwHighDateTime != data.sftSystemTime.dwHighDateTime) ||
                                (provSigner.sftVerifyAsOf.dwLowDateTime != data.sftSystemTime.dwLowDateTime))
                            {
                                // Joins the two 32-bit halves into FILETIME ticks. For example,
                                // high 1 and low 0xFFFFFFFF give 8589934591; the uint cast stops a
                                // negative low half from sign-extending over the high bits.
                                st.TimeStamp = DateTime.FromFileTime((((long)provSigner.sftVerifyAsOf.dwHighDateTime) << 32) | ((uint)provSigner.sftVerifyAsOf.dwLowDateTime));
                            }

                            //Certificate
                            var chainPtr = WTHelperGetProvCertFromChain(provSignerPtr, 0);
                            // Read from session memory while the session is still open, before the
                            // CLOSE call in the finally block.
                            var chain = (CRYPT_PROVIDER_CERT)Marshal.PtrToStructure(chainPtr, typeof(CRYPT_PROVIDER_CERT));
                            // A signer whose entry has zero cbStruct is left out of results
                            // entirely, even though its hash algorithm and time were already read.
                            if (chain.cbStruct > 0)
                            {
                                // Built from the chain element's certificate context while the
                                // session is still open.
                                st.Certificate = new X509Certificate2(chain.pCert);
                                results.Add(st);
                            }
                        }
                    }
                    finally
                    {
                        // The CLOSE action reuses the same hWVTStateData read back above, so the
                        // verifier releases the session for index i before the next one opens.
                        winTrustData.dwStateAction = WTD_STATEACTION_CLOSE;
                        Marshal.StructureToPtr(winTrustData, pWintrustData, false);
                        //NOTE: always tell verifier this session is done no matter if we have failures in inner loop
                        SigningHelper.WinVerifyTrust(INVALID_HANDLE_VALUE, pGuidAction, pWintrustData);
                    }
                }


            }
            finally
            {
                //Free memory
                if (pWintrustData != IntPtr.Zero)
                {
                    // Each block is freed only if it was allocated; the marshaled structs contain
                    // only plain values and pointers, so freeing each outer block is enough.
                    Marshal.FreeHGlobal(pWintrustData);
                }
                if (pGuidAction != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pGuidAction);
                }
                if (pSigSettings != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pSigSettings);
                }
                if (pFileInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pFileInfo);
                }
                if (pszFileName != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pszFileName);
                }
            }

            // May contain several entries per index, one for each signer that had a certificate
            // entry.
            return results;
        }
    }
}
