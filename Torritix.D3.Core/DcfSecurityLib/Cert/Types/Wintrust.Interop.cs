using Torritix.D3.Core.DcfSecurityLib;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using static Torritix.D3.Core.DcfSecurityLib.Cert.Types.Interop;
using static Torritix.D3.Core.DcfSecurityLib.Cert.Types.Interop.WinTrust;

namespace Torritix.D3.Core.DcfSecurityLib.Cert.Types
{
    /// <summary>
    /// This class represents a collection of interop structures etc for accessing the native WinTrust API.
    /// </summary>
    /// <remarks>
    /// 
    /// http://msdn.microsoft.com/en-us/library/bb736357(v=vs.85).aspx
    /// 
    /// WinTrust.dll has historically been available to officially confirm a file's Authenticode signature and root of trust.
    /// 
    /// The <see cref="WinTrust"/> class utilizes this API through P/Invoke.
    /// 
    /// </remarks>
    /// <seealso cref="http://msdn.microsoft.com/en-us/library/windows/desktop/aa388199(v=vs.85).aspx"/>
    /// <seealso cref="http://stackoverflow.com/questions/6384637/get-publisher-name-cert-common-name"/>
    /// <seealso cref="http://stackoverflow.com/questions/5212746/get-publisher-from-signed-file-before-executing-it/"/>
    internal class Interop
    {
        /// <summary>
        /// Passed as the window handle to WinVerifyTrust in place of a real window, since only a
        /// null window is accepted by the helper below.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Provides a stripped-down implementation of the native WinTrust API.
        /// </summary>
        internal class WinTrust
        {
            #region WinVerifyTrust Action ID Constants

            /// <summary>
            /// This action ID is used for calling WinVerifyTrust to verify signatures on a generic file.
            /// </summary>
            /// <seealso cref="https://msdn.microsoft.com/en-us/library/windows/desktop/bb250458(v=vs.85).aspx"/>
            public static readonly Guid ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

            #endregion

            #region Managed Union

            /// <summary>
            /// A constraint wrapper for interop objects, which support a native constructor and destructor.
            /// </summary>
            /// <typeparam name="T"></typeparam>
            internal abstract class NativeStruct<T> : IDisposable
                where T : struct
            {
                /// <summary>
                /// Managed copy of the native struct. It is only in step with native memory after
                /// UpdateUnmanaged or UpdateManaged, so every setter below writes through at once.
                /// </summary>
                protected T _managed;
                protected IntPtr _unmanaged;
                /// <summary>
                /// True when the pointer came from the caller, for example memory owned by the
                /// trust provider. Such memory is never freed here and is only read from, so the
                /// constructors call UpdateManaged instead of filling fields.
                /// </summary>
                protected bool _supplied;
                /// <summary>
                /// Guards against a second FreeHGlobal when Dispose runs explicitly and then from
                /// the finalizer.
                /// </summary>
                bool _disposed;

                /// <summary>
                /// A framework for creating native objects from an optional native object pointer.
                /// </summary>
                /// <param name="unmanaged">An optional pointer to an existing unmanaged type instance.</param>
                protected NativeStruct(IntPtr unmanaged = default(IntPtr))
                {
                    // Update supplied flag.
                    _supplied = (unmanaged != IntPtr.Zero);

                    // If a native object pointer is supplied, use it, otherwise allocate native memory.
                    _unmanaged = _supplied ? unmanaged : Marshal.AllocHGlobal(Marshal.SizeOf(_managed));
                }

                /// <summary>
                /// Returns the specified opaque handle to a native object if one exists.
                /// </summary>
                public IntPtr Unmanaged
                {
                    // Pointer handed to native calls or stored in other structs (pFile,
                    // pSignatureSettings). It is only valid until this instance is disposed, so
                    // the owner must outlive every struct that points at it.
                    get { return _unmanaged; }
                }

                /// <summary>
                /// Updates the native object memory from the managed object representation.
                /// </summary>
                protected void UpdateUnmanaged()
                {
                    // fDeleteOld is false, so a string field written earlier (FileInfo path) is
                    // not released before the new one is marshalled over it.
                    Marshal.StructureToPtr(_managed, _unmanaged, false);
                }

                /// <summary>
                /// Updates the managed object representation from the native data.
                /// </summary>
                public virtual void UpdateManaged()
                {
                    // Re-reads the whole struct. Fields changed only on the managed side since the
                    // last UpdateUnmanaged are lost.
                    _managed = Marshal.PtrToStructure<T>(_unmanaged);
                }

                /// <summary>
                /// Frees the native heap memory allocated for this instance.
                /// </summary>
                protected virtual void Dispose(bool disposing)
                {
                    // If already disposed, return.
                    if (_disposed)
                    {
                        return;
                    }

                    // If native object pointer is supplied, skip disposal otherwise free memory and reassign pointer.
                    if (!_supplied && _unmanaged != IntPtr.Zero)
                    {
                        // Only memory this instance allocated is freed. Provider-owned memory
                        // belongs to the WinTrust state and is released by the native close
                        // action.
                        Marshal.FreeHGlobal(_unmanaged);
                        // Zeroing keeps Unmanaged from returning a dangling pointer after
                        // disposal.
                        _unmanaged = IntPtr.Zero;
                    }

                    // Set even when nothing was freed, so a supplied instance also reports itself
                    // disposed.
                    _disposed = true;

                    // No need for the GC to call the finalizer, since cleanup is done.
                    if (disposing)
                        System.GC.SuppressFinalize(this);
                }

                /// <summary>
                /// Public entry for the dispose pattern. It also suppresses the finalizer, because
                /// disposing is true.
                /// </summary>
                public void Dispose()
                {
                    Dispose(true);
                }

                /// <summary>
                /// Backstop that frees the native block when the owner never calls Dispose.
                /// </summary>
                ~NativeStruct()
                {
                    Dispose(false);
                }
            }

            /// <summary>
            /// This class is used to specify a file whose signature is to be verified.
            /// </summary>
            public class FileInfo : NativeStruct<FileInfo.WINTRUST_FILE_INFO>
            {
                /// <summary>
                /// Unicode charset so pcwszFilePath is marshalled as a wide string, as the native
                /// field expects.
                /// </summary>
                [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
                internal struct WINTRUST_FILE_INFO
                {
                    internal UInt32 cbStruct;
                    internal string pcwszFilePath;

                    internal IntPtr hFile;
                    internal IntPtr pgKnownSubject;
                }

                /// <summary>
                /// Only the parameterless base is used, so native memory is always allocated here
                /// and the else branch does not run.
                /// </summary>
                public FileInfo(string filePath) : base()
                {
                    if (!_supplied)
                    {
                        // The provider reads cbStruct to tell the struct version, so it must hold
                        // the marshalled size, not the managed size.
                        _managed.cbStruct = (UInt32)Marshal.SizeOf(_managed);

                        _managed.pcwszFilePath = filePath;

                        // Copies the path into native memory. It must happen before Unmanaged is
                        // placed in a Data struct.
                        UpdateUnmanaged();
                    }
                    else
                    {
                        // Reached only for a caller-supplied pointer.
                        UpdateManaged();
                    }
                }

                /// <summary>
                /// Lower-case names follow the native field names rather than .NET conventions.
                /// This applies to all the wrapper properties.
                /// </summary>
                public string filePath
                {
                    get { return _managed.pcwszFilePath; }
                    set
                    {
                        _managed.pcwszFilePath = value;
                        // Each assignment marshals a new native string copy of the path.
                        UpdateUnmanaged();
                    }
                }
            }

            /// <summary>
            /// This class is used to select which signatures of a file are verified.
            /// </summary>
            public class SignatureSettings : NativeStruct<SignatureSettings.WINTRUST_SIGNATURE_SETTINGS>
            {
                /// <summary>
                /// Values for dwFlags. WSS_GET_SECONDARY_SIG_COUNT makes the provider report the
                /// number of extra signatures in cSecondarySigs.
                /// </summary>
                [Flags]
                public enum Flags : int
                {
                    WSS_VERIFY_SPECIFIC = 0x00000001,
                    WSS_GET_SECONDARY_SIG_COUNT = 0x00000002
                }

                /// <summary>
                /// No StructLayout attribute, but C# structs default to sequential layout, which
                /// this native layout depends on.
                /// </summary>
                internal struct WINTRUST_SIGNATURE_SETTINGS
                {
                    internal UInt32 cbStruct;
                    internal UInt32 dwIndex;
                    internal UInt32 dwFlags;
                    internal UInt32 cSecondarySigs;
                    internal UInt32 dwVerifiedSigIndex;
                    internal IntPtr pCryptoPolicy;
                }

                /// <summary>
                /// Index stays 0, the primary signature, until index is set.
                /// </summary>
                public SignatureSettings(Flags flags) : base()
                {
                    if (!_supplied)
                    {
                        _managed.cbStruct = (UInt32)Marshal.SizeOf(_managed);

                        _managed.dwFlags = (UInt32)flags;

                        UpdateUnmanaged();
                    }
                    else
                    {
                        UpdateManaged();
                    }
                }

                /// <summary>
                /// Write-only. It selects which signature is checked when WSS_VERIFY_SPECIFIC is
                /// set.
                /// </summary>
                public UInt32 index
                {
                    set
                    {
                        _managed.dwIndex = value;
                        UpdateUnmanaged();
                    }
                }

                /// <summary>
                /// Replaces the flags given to the constructor entirely, and does not merge with
                /// them.
                /// </summary>
                public Flags flags
                {
                    set
                    {
                        _managed.dwFlags = (UInt32)value;
                        UpdateUnmanaged();
                    }
                }

                /// <summary>
                /// Re-reads native memory because the provider fills this count during
                /// WinVerifyTrust. The managed copy would still show 0.
                /// </summary>
                public UInt32 secondarySigs
                {
                    get
                    {
                        UpdateManaged();
                        return _managed.cSecondarySigs;
                    }
                }

                /// <summary>
                /// Re-read for the same reason: the provider writes the index of the signature it
                /// actually verified.
                /// </summary>
                public UInt32 verifiedSigIndex
                {
                    get
                    {
                        UpdateManaged();
                        return _managed.dwVerifiedSigIndex;
                    }
                }
            }

            /// <summary>
            /// This class is like a "union" C type that allows different types of WinVerifyTrust to be passed in.
            /// </summary>
            /// <seealso cref="https://msdn.microsoft.com/en-us/library/windows/desktop/bb250432"/>
            public class Data : NativeStruct<Data.WINTRUST_DATA>
            {
                /// <summary>
                /// Values for dwProvFlags. Several may be combined.
                /// </summary>
                [Flags]
                public enum ProvFlags : int
                {
                    WTD_USE_IE4_TRUST_FLAG = 0x00000001,

                    WTD_NO_IE4_CHAIN_FLAG = 0x00000002,

                    WTD_NO_POLICY_USAGE_FLAG = 0x00000004,

                    /// <summary>
                    /// No revocation checking is done.
                    /// </summary>
                    WTD_REVOCATION_CHECK_NONE = 0x00000010,

                    /// <summary>
                    /// Revocation checking is done on the end certificate only.
                    /// </summary>
                    WTD_REVOCATION_CHECK_END_CERT = 0x00000020,

                    /// <summary>
                    /// Revocation checking is done on all of the certificates in every chain.
                    /// </summary>
                    WTD_REVOCATION_CHECK_CHAIN = 0x00000040,

                    /// <summary>
                    /// Revocation checking is done on all certificates in all of the chains except the root certificate.
                    /// </summary>
                    WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080,

                    WTD_SAFER_FLAG = 0x00000100,

                    /// <summary>
                    /// Only the hash is verified.
                    /// </summary>
                    WTD_HASH_ONLY_FLAG = 0x00000200,

                    WTD_USE_DEFAULT_OSVER_CHECK = 0x00000400,

                    WTD_LIFETIME_SIGNING_FLAG = 0x00000800,
                    WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000,

                    WTD_DISABLE_MD2_MD4 = 0x00002000,

                    /// <summary>
                    /// The file being verified is treated as carrying the mark-of-the-web (MOTW).
                    /// </summary>
                    WTD_MOTW = 0x00004000
                }

                /// <summary>
                /// Values for fdwRevocationChecks, kept apart from the revocation bits in
                /// ProvFlags.
                /// </summary>
                public enum RevocationCheck : int
                {
                    WTD_REVOKE_NONE = 0,
                    WTD_REVOKE_WHOLECHAIN
                }

                /// <summary>
                /// Numbering starts at 1 and increases by one per member, giving CATALOG 2, BLOB 3,
                /// SIGNER 4, CERT 5. Only WTD_CHOICE_FILE is mapped by this class.
                /// </summary>
                public enum UnionChoice : uint
                {
                    WTD_CHOICE_FILE = 1,
                    WTD_CHOICE_CATALOG,
                    WTD_CHOICE_BLOB,
                    WTD_CHOICE_SIGNER,
                    WTD_CHOICE_CERT
                }

                /// <summary>
                /// An interop structure used for WinVerifyTrust arguments.
                /// </summary>
                internal struct WINTRUST_DATA
                {
                    /// <summary>
                    /// The size, in bytes, of this structure.					    
                    /// </summary>
                    internal UInt32 cbStruct;

                    /// <summary>
                    /// Optional. A pointer to a data buffer used to pass policy-specific data to a policy provider. 
                    /// </summary>
                    internal IntPtr pPolicyCallbackData;

                    /// <summary>
                    /// Optional. A pointer to a structure specifying client context data for an SIP. 
                    /// An SIP can prompt the user about what should be done with a file, and the client determines how to proceed. 
                    /// </summary>
                    /// <remarks>
                    /// This member usually is NULL.
                    /// </remarks>
                    internal IntPtr pSIPClientData;

                    /// <summary>
                    /// Specifies how the user should be informed of trust, which is a Data.UIChoice member.					    
                    /// </summary>
                    internal UInt32 dwUIChoice;

                    /// <summary>
                    /// Revocation check: This member is a Data.RevocationCheck value. 
                    /// Before verification of trust begins, the function uses this value to determine what kind revocation check it should perform. 
                    /// </summary>
                    internal UInt32 fdwRevocationChecks;

                    /// <summary>
                    /// Specifies what kind of data object to verify a trust on, that is it specifies the union member to use.  Is a Data.UnionChoice value.
                    /// </summary>
                    internal UInt32 dwUnionChoice;

                    /// <summary>
                    /// A pointer to a WinTrust.FileInfo Unmanaged object.
                    /// </summary>
                    internal IntPtr pFile;

                    /// <summary>
                    /// Specifies the work that the function is to perform.
                    /// </summary>
                    internal UInt32 dwStateAction;

                    /// <summary>
                    /// If dwStateAction is WTD_STATEACTION_VERIFY, hWVTStateData is a pointer to a handle. 
                    /// If the hWVTStateData is NULL in the data structure for a call that specifies the WTD_STATEACTION_VERIFY, the function allocates the necessary memory and returns a valid handle in the structure.
                    /// </summary>
                    internal IntPtr hWVTStateData;

                    /// <summary>
                    /// This member is used by some trust provider to return a pointer to a WCHAR string that references where the system should go for more information. 
                    /// </summary>
                    internal IntPtr pwszURLReference;

                    /// <summary>
                    /// Trust provider flags: This member is a DWORD value.
                    /// Setting a WTD_CACHE_ONLY_URL_RETRIEVAL flag will improve the performance of the WinVerifyTrust function.
                    /// </summary>
                    internal UInt32 dwProvFlags;

                    /// <summary>
                    /// This member is a DWORD value indicating the kind of user interface to be displayed by the trust provider.
                    /// </summary>
                    internal UInt32 dwUIContext;

                    /// <summary>
                    /// This member is a pointer to a WINTRUST_SIGNATURE_SETTINGS structure, which selects the signatures to verify.
                    /// </summary>
                    internal IntPtr pSignatureSettings;
                }

                /// <summary>
                /// Specify how the UI will appear during the WinVerifyTrust session.
                /// </summary>
                public enum UIChoice : int
                {
                    /// <summary>
                    /// Implicit numbering continues from 1, giving NONE 2, NOBAD 3, NOGOOD 4. Only
                    /// WTD_UI_NONE is accepted by the setter.
                    /// </summary>
                    WTD_UI_ALL = 1,
                    WTD_UI_NONE,
                    WTD_UI_NOBAD,
                    WTD_UI_NOGOOD
                }

                /// <summary>
                /// Indicates how WinVerifyTrust should behave during the present session.
                /// </summary>
                public enum StateAction : int
                {
                    /// <summary>
                    /// Numeric values must match the native constants, because they are cast
                    /// straight into dwStateAction.
                    /// </summary>
                    WTD_STATEACTION_IGNORE = 0,
                    WTD_STATEACTION_VERIFY = 1,
                    WTD_STATEACTION_CLOSE = 2,
                    WTD_STATEACTION_AUTO_CACHE = 3,
                    WTD_STATEACTION_AUTO_CACHE_FLUSH = 4
                }

                /// <summary>
                /// Only WTD_UICONTEXT_EXECUTE is accepted by the setter.
                /// </summary>
                public enum UIContext : int
                {
                    WTD_UICONTEXT_EXECUTE = 0,
                    WTD_UICONTEXT_INSTALL = 1
                }

                /// <summary>
                /// Kept so that UpdateManaged can refresh the settings struct that
                /// pSignatureSettings points at. The caller still owns its disposal.
                /// </summary>
                private SignatureSettings _signatureSettings;

                /// <summary>
                /// Maps a union wrapper type to its dwUnionChoice. Only FileInfo is registered, so
                /// any other type would throw KeyNotFoundException if the info guard allowed it.
                /// </summary>
                private readonly System.Collections.Generic.IDictionary<Type, UnionChoice> UnionTypeToChoice = new System.Collections.Generic.Dictionary<Type, UnionChoice>()
                {
                    { typeof(Cert.Types.Interop.WinTrust.FileInfo), UnionChoice.WTD_CHOICE_FILE }
                };

                /// <summary>
                /// fileInfo must not be null and must stay undisposed while this Data is used,
                /// because only its pointer is stored.
                /// </summary>
                public Data(FileInfo fileInfo, SignatureSettings signatureSettings = null) : base()
                {
                    if (!_supplied)
                    {
                        _managed.cbStruct = (UInt32)Marshal.SizeOf(_managed);

                        _managed.pPolicyCallbackData = IntPtr.Zero;

                        _managed.pSIPClientData = IntPtr.Zero;

                        // No UI, so the check never shows a dialog and does not block on user
                        // input.
                        _managed.dwUIChoice = (UInt32)UIChoice.WTD_UI_NONE;

                        // Revocation is checked for the whole chain by default. The provider flag
                        // below narrows this to exclude the root.
                        _managed.fdwRevocationChecks = (UInt32)RevocationCheck.WTD_REVOKE_WHOLECHAIN;

                        _managed.dwUnionChoice = (UInt32)UnionChoice.WTD_CHOICE_FILE;

                        // Stores only the pointer. The path memory stays owned by fileInfo.
                        _managed.pFile = fileInfo.Unmanaged;

                        // IGNORE means no state handle is returned. stateAction must be set to
                        // VERIFY before the call to read signer data, and set to CLOSE afterwards.
                        _managed.dwStateAction = (UInt32)StateAction.WTD_STATEACTION_IGNORE;

                        _managed.hWVTStateData = IntPtr.Zero;

                        _managed.pwszURLReference = IntPtr.Zero;

                        // Only cached URL data is used for revocation, so the check does no
                        // network retrieval for it.
                        _managed.dwProvFlags = (UInt32)(ProvFlags.WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT | ProvFlags.WTD_CACHE_ONLY_URL_RETRIEVAL);	// XP and above

                        // The flag is only added when the OS version is above 6.1, or is 6.1 with
                        // any service pack string. Example: 6.1 with ServicePack "Service Pack 1"
                        // qualifies, while 6.1 with an empty string does not.
                        if
                        (
                            Environment.OSVersion.Version.Major > 6 ||
                            (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor > 1 || Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1 && !string.IsNullOrEmpty(Environment.OSVersion.ServicePack))
                        )
                        {
                            // Rejects MD2 and MD4 hashes in the chain.
                            _managed.dwProvFlags |= (UInt32)ProvFlags.WTD_DISABLE_MD2_MD4;	// Windows 7 SP1 and above
                        }

                        _managed.dwUIContext = (UInt32)UIContext.WTD_UICONTEXT_EXECUTE;

                        _signatureSettings = signatureSettings;

                        if (_signatureSettings != null)
                        {
                            // signatureSettings must outlive this Data, because only its pointer
                            // is stored.
                            _managed.pSignatureSettings = signatureSettings.Unmanaged;
                        }
                        else
                        {
                            _managed.pSignatureSettings = IntPtr.Zero;
                        }

                        UpdateUnmanaged();
                    }
                    else
                    {
                        UpdateManaged();
                    }
                }

                public UIChoice uiChoice
                {
                    set
                    {
                        // Do not handle actual user interface
                        if (value != UIChoice.WTD_UI_NONE)
                        {
                            throw new NotImplementedException("ERROR: Only 0 (WTD_UI_NONE) supported for WinTrust.Data.uiChoice member.");
                        }

                        _managed.dwUIChoice = (UInt32)value;
                        UpdateUnmanaged();
                    }
                }

                public RevocationCheck revocationChecks
                {
                    get { return (RevocationCheck)_managed.fdwRevocationChecks; }
                    set
                    {
                        _managed.fdwRevocationChecks = (UInt32)value;
                        UpdateUnmanaged();
                    }
                }

                /// <summary>
                /// Write-only union selector. Only an exact FileInfo type passes, so subclasses are
                /// refused as well.
                /// </summary>
                public object info
                {
                    set
                    {
                        if (value == null || value.GetType() != typeof(FileInfo))
                        {
                            throw new NotImplementedException("ERROR: WinTrustData.union must be set to a WinTrust.FileInfo reference.");
                        }

                        // Lookup succeeds only because the guard above admits nothing but
                        // FileInfo.
                        _managed.dwUnionChoice = (UInt32)UnionTypeToChoice[value.GetType()];
                        _managed.pFile = ((FileInfo)value).Unmanaged;

                        UpdateUnmanaged();
                    }
                }

                /// <summary>
                /// The work that the function is to perform: verify, ignore, or close.
                /// </summary>
                public StateAction stateAction
                {
                    set
                    {
                        // Values 3 and 4 (AUTO_CACHE and AUTO_CACHE_FLUSH) are rejected. Negative
                        // values become large when cast to uint, so they are rejected too.
                        if ((uint)value > (uint)StateAction.WTD_STATEACTION_CLOSE)
                        {
                            throw new NotImplementedException("ERROR: Only WTD_STATEACTION_IGNORE (0), WTD_STATEACTION_VERIFY, and WTD_STATEACTION_CLOSE supported for WinTrust.Data.stateAction member.");
                        }

                        _managed.dwStateAction = (UInt32)value;
                        UpdateUnmanaged();
                    }
                }

                public IntPtr hWVTStateData
                {
                    // Holds the handle the provider returned from a VERIFY call, after
                    // WinVerifyTrust has refreshed the managed copy.
                    get { return _managed.hWVTStateData; }
                    set
                    {
                        // Any value assigned here is discarded and the field is zeroed. The change
                        // only reaches native memory at the next UpdateUnmanaged.
                        _managed.hWVTStateData = IntPtr.Zero;
                    }
                }

                public UIContext uiContext
                {
                    set
                    {
                        if (value != UIContext.WTD_UICONTEXT_EXECUTE)
                        {
                            throw new NotImplementedException("ERROR: Only 0 (WTD_UICONTEXT_EXECUTE) supported for WinTrust.Data.uiContext member.");
                        }

                        _managed.dwUIContext = (UInt32)value;

                        UpdateUnmanaged();
                    }
                }

                /// <summary>
                /// The WINTRUST_SIGNATURE_SETTINGS wrapper that selects the signatures to verify.
                /// </summary>
                public SignatureSettings signatureSettings
                {
                    get
                    {
                        return _signatureSettings;
                    }
                    set
                    {
                        _signatureSettings = value;
                        // null clears the native pointer, so the provider then checks with its
                        // default signature selection.
                        _managed.pSignatureSettings = _signatureSettings?.Unmanaged ?? IntPtr.Zero;
                        UpdateUnmanaged();
                    }
                }

                /// <summary>
                /// Updates the managed object representation from the native data.
                /// </summary>
                public override void UpdateManaged()
                {
                    // Verify member is meaningful prior to attempting to update managed member.
                    if (_managed.pSignatureSettings != IntPtr.Zero)
                    {
                        _signatureSettings?.UpdateManaged();
                    }

                    base.UpdateManaged();
                }
            }

            #endregion

            #region Crypt_Data_Blob

            /// <summary>
            /// CRYPT_OBJID_BLOB and the other blob structs below share the same shape: a byte count
            /// followed by a pointer to the data. Their layout must match the native header.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct CRYPT_OBJID_BLOB
            {
                public UInt32 cbData;
                public IntPtr pbData;
            }

            internal struct CRYPT_DATA_BLOB
            {
                internal UInt32 cbData;
                internal IntPtr pbData;
            }

            public struct CRYPT_INTEGER_BLOB
            {
                internal UInt32 cbData;
                internal IntPtr pbData;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct CERT_NAME_BLOB
            {
                internal UInt32 cbData;
                internal IntPtr pbData;
            }

            #endregion

            #region Crypt

            internal struct CRYPT_ATTRIBUTES
            {
                internal UInt32 cAttr;
                internal IntPtr rgAttr;
            }

            #endregion

            #region CryptProvider

            /// <summary>
            /// A 64-bit count of 100-nanosecond ticks split into two 32-bit halves. The low half
            /// comes first.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct FILETIME
            {
                internal UInt32 dwLowDateTime;
                internal UInt32 dwHighDateTime;
            };

            /// <summary>
            /// This class is used to retrieve data from a pending context of the WinVerifyTrust trust provider.
            /// </summary>
            public class CryptProviderData : NativeStruct<CryptProviderData.CRYPT_PROVIDER_DATA>
            {
                /// <summary>
                /// Field order and types must match the native CRYPT_PROVIDER_DATA exactly. C# bool
                /// marshals as a 4-byte BOOL by default, which the BOOL fields here rely on.
                /// </summary>
                public struct CRYPT_PROVIDER_DATA
                {
                    internal UInt32 cbStruct;
                    internal IntPtr pWintrustData;
                    internal bool fOpenedFile;
                    internal IntPtr hWndParent;
                    internal IntPtr pgActionID;
                    internal IntPtr hProv;
                    internal UInt32 dwError;
                    internal UInt32 dwRegSecuritySettings;
                    internal uint dwRegPolicySettings;
                    internal IntPtr psPfns;
                    internal UInt32 cdwTrustStepErrors;
                    internal IntPtr padwTrustStepErrors;
                    internal UInt32 chStores;
                    internal IntPtr pahStores;
                    internal UInt32 dwEncoding;
                    internal IntPtr hMsg;
                    internal UInt32 csSigners;
                    internal IntPtr pasSigners;
                    internal UInt32 csProvPrivData;
                    internal IntPtr pasProvPrivData;
                    internal UInt32 dwSubjectChoice;
                    internal IntPtr pPDSip;
                    internal IntPtr pszUsageOID;
                    internal bool fRecallWithState;
                    internal FILETIME sftSystemTime;
                    internal IntPtr pszCTLSignerUsageOID;
                    internal UInt32 dwProvFlags;
                    internal UInt32 dwFinalError;
                    internal IntPtr pRequestUsage;
                    internal UInt32 dwTrustPubSettings;
                    internal UInt32 dwUIStateFlags;
                    internal IntPtr pSigState;
                    internal IntPtr pSigSettings;
                }

                /// <summary>
                /// In practice the pointer comes from WTHelperProvDataFromStateData and belongs to
                /// the trust state. It stays readable only until the state is closed.
                /// </summary>
                public CryptProviderData(IntPtr unmanaged) : base(unmanaged)
                {
                    if (!_supplied)
                    {
                        _managed.cbStruct = (UInt32)Marshal.SizeOf(_managed);

                        UpdateUnmanaged();
                    }
                    else
                    {
                        UpdateManaged();
                    }
                }

                public DateTime SystemTime
                {
                    // Joins the two halves. For example, high 1 and low 0 give 2^32 ticks.
                    // FromFileTime then converts the value to local time.
                    get { return DateTime.FromFileTime(((Int64)(_managed.sftSystemTime.dwHighDateTime) << 32) | _managed.sftSystemTime.dwLowDateTime); }
                }
            }

            /// <summary>
            /// Used by the CryptProviderSgnr structure
            /// </summary>
            public class CryptAlgorithmIdentifier : NativeStruct<CryptAlgorithmIdentifier.CRYPT_ALGORITHM_IDENTIFIER>
            {
                /// <summary>
                /// Embedded by value in CMSG_SIGNER_INFO, so its size sets the offsets of the
                /// fields that follow it.
                /// </summary>
                [StructLayout(LayoutKind.Sequential)]
                public struct CRYPT_ALGORITHM_IDENTIFIER
                {
                    internal IntPtr pszObjId;
                    internal CRYPT_OBJID_BLOB Parameters;
                };

                private string _objId;

                /// <summary>
                /// Used with a pointer into a CMSG_SIGNER_INFO, never to a separate allocation.
                /// </summary>
                public CryptAlgorithmIdentifier(IntPtr unmanaged) : base(unmanaged)
                {
                    if (!_supplied)
                    {
                        UpdateUnmanaged();
                    }
                    else
                    {
                        UpdateManaged();
                    }
                }

                public string ObjId
                {
                    get { return _objId; }
                }

                /// <summary>
                /// Updates the managed object representation, including the object identifier string, from the native data.
                /// </summary>
                public override void UpdateManaged()
                {
                    base.UpdateManaged();
                    if (_managed.pszObjId != default(IntPtr))
                    {
                        // The OID is an ANSI string, for example "2.16.840.1.101.3.4.2.1". A null
                        // pointer leaves the previous value, or null.
                        _objId = Marshal.PtrToStringAnsi(_managed.pszObjId);
                    }
                }
            }

            /// <summary>
            /// Used by CryptProviderSgnr
            /// </summary>
            public class CmsgSignerInfo : NativeStruct<CmsgSignerInfo.CMSG_SIGNER_INFO>
            {
                /// <summary>
                /// The private fields are still marshalled. They are needed for the struct size and
                /// for the HashAlgorithm offset.
                /// </summary>
                [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
                public struct CMSG_SIGNER_INFO
                {
                    internal UInt32 dwVersion;
                    internal CERT_NAME_BLOB Issuer;
                    internal CRYPT_INTEGER_BLOB SerialNumber;

                    private CryptAlgorithmIdentifier.CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
                    private CryptAlgorithmIdentifier.CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;

                    private CRYPT_DATA_BLOB EncryptedHash;
                    private CRYPT_ATTRIBUTES AuthAttrs;
                    private CRYPT_ATTRIBUTES UnauthAttrs;
                }

                private CryptAlgorithmIdentifier _hashAlgorithm;

                public CmsgSignerInfo(IntPtr unmanaged) : base(unmanaged)
                {
                    if (!_supplied)
                    {
                        UpdateUnmanaged();
                    }
                    else
                    {
                        UpdateManaged();
                    }
                }

                public CryptAlgorithmIdentifier HashAlgorithm
                {
                    get { return _hashAlgorithm; }
                }

                public override void UpdateManaged()
                {
                    if (_hashAlgorithm == null)
                    {
                        // Finds the embedded algorithm struct by field offset, so the wrapper
                        // points into the signer's native memory rather than a copy.
                        Int32 hashAlgorithmOffset = Marshal.OffsetOf<CMSG_SIGNER_INFO>("HashAlgorithm").ToInt32();
                        // The child wrapper treats this address as supplied, so disposing it never
                        // frees part of the parent block.
                        _hashAlgorithm = new CryptAlgorithmIdentifier(IntPtr.Add(_unmanaged, hashAlgorithmOffset));
                    }
                    else
                    {
                        // Later calls refresh the existing wrapper instead of allocating a new
                        // one.
                        _hashAlgorithm.UpdateManaged();
                    }

                    base.UpdateManaged();
                }
            }

            /// <summary>
            /// Used by the CryptProvider class
            /// </summary>
            public class CryptProviderSgnr : NativeStruct<CryptProviderSgnr.CRYPT_PROVIDER_SGNR>
            {
                /// <summary>
                /// Field order must match native CRYPT_PROVIDER_SGNR. psSigner points to the
                /// CMSG_SIGNER_INFO read into Signer.
                /// </summary>
                public struct CRYPT_PROVIDER_SGNR
                {
                    internal UInt32 cbStruct;
                    internal FILETIME sftVerifyAsOf;
                    internal UInt32 csCertChain;
                    internal IntPtr pasCertChain;
                    internal UInt32 dwSignerType;
                    internal IntPtr psSigner;
                    internal UInt32 dwError;
                    internal UInt32 csCounterSigners;
                    internal IntPtr pasCounterSigners;
                    internal IntPtr pChainContext;
                }

                private CmsgSignerInfo _cmsgSignerInfo;

                public CmsgSignerInfo Signer
                {
                    get { return _cmsgSignerInfo; }
                }

                public DateTime VerifyAsOf
                {
                    // Same FILETIME joining as SystemTime. The result is the time the chain was
                    // verified against, for example the signing time.
                    get { return DateTime.FromFileTime(((Int64)(_managed.sftVerifyAsOf.dwHighDateTime) << 32) | _managed.sftVerifyAsOf.dwLowDateTime); }
                }

                /// <summary>
                /// Number of certificates in this signer's chain. Valid idxCert values for
                /// WTHelperGetProvCertFromChain are 0 up to this count minus 1.
                /// </summary>
                public uint CertChainCount
                {
                    get { return _managed.csCertChain; }
                }

                public CryptProviderSgnr(IntPtr unmanaged) : base(unmanaged)
                {
                    if (!_supplied)
                    {
                        _managed.cbStruct = (UInt32)Marshal.SizeOf(_managed);

                        UpdateUnmanaged();
                    }
                    else
                    {
                        UpdateManaged();
                    }
                }

                public override void UpdateManaged()
                {
                    // Must run first, because psSigner is only known after the native struct has
                    // been read.
                    base.UpdateManaged();

                    if (_cmsgSignerInfo == null)
                    {
                        // Assumes psSigner is non-zero. A zero pointer would make CmsgSignerInfo
                        // allocate an empty struct instead of reading the signer.
                        _cmsgSignerInfo = new CmsgSignerInfo(_managed.psSigner);
                    }
                    else
                    {
                        _cmsgSignerInfo.UpdateManaged();
                    }
                }
            }

            /// <summary>
            /// Wraps a CRYPT_PROVIDER_CERT structure of a signer's certificate chain.
            /// </summary>
            public class CryptProviderCert : NativeStruct<CryptProviderCert.CRYPT_PROVIDER_CERT>
            {
                /// <summary>
                /// C# bool fields marshal as 4-byte BOOL, matching the native fields.
                /// </summary>
                public struct CRYPT_PROVIDER_CERT
                {
                    internal UInt32 cbStruct;
                    internal IntPtr pCert;
                    internal bool fCommercial;
                    internal bool fTrustedRoot;
                    internal bool fSelfSigned;
                    internal bool fTestCert;
                    internal UInt32 dwRevokedReason;
                    internal UInt32 dwConfidence;
                    internal UInt32 dwError;
                    internal IntPtr pTrustListContext;
                    internal bool fTrustListSignerCert;
                    internal IntPtr pCtlContext;
                    internal UInt32 dwCtlError;
                    internal bool fIsCyclic;
                    internal IntPtr pChainElement;
                }

                public CryptProviderCert(IntPtr unmanaged) : base(unmanaged)
                {
                    if (!_supplied)
                    {
                        _managed.cbStruct = (uint)Marshal.SizeOf(_managed);

                        UpdateUnmanaged();
                    }
                    else
                    {
                        UpdateManaged();
                    }
                }

                public X509Certificate2 cert
                {
                    // Creates a new certificate object from the native context on every read, so
                    // each call returns a separate instance.
                    get { return new X509Certificate2(_managed.pCert); }
                }
            }

            /// <summary>
            /// Wraps the CERT_STRONG_SIGN_PARA structure, which specifies what algorithms and parameters are allowed in the certificate trust check.
            /// </summary>
            /// <seealso cref="https://msdn.microsoft.com/en-us/library/dn439215.aspx"/>
            public class CertStrongSignPara : NativeStruct<CertStrongSignPara.CERT_STRONG_SIGN_PARA>
            {
                internal struct CERT_STRONG_SIGN_PARA
                {
                    internal UInt32 cbSize;
                    internal UInt32 dwInfoChoice;
                    internal IntPtr pChoice;
                }

                /// <summary>
                /// Only allocates zeroed native memory. No fields are filled.
                /// </summary>
                public CertStrongSignPara() : base()
                {
                }
            }

            #endregion

            #region Native methods

            /// <summary>
            /// Native call implementations.
            /// </summary>
            internal class NativeMethods
            {
                /// <summary>
                /// Native method for accessing the trust provide functions of WinTrust
                /// </summary>
                /// <param name="hwnd"></param>
                /// <param name="actionID"></param>
                /// <param name="pWVTData"></param>
                /// <returns></returns>
                /// <seealso cref="https://msdn.microsoft.com/en-us/library/windows/desktop/aa388208(v=vs.85).aspx/"/>
                [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
                public static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionID, IntPtr pWVTData);

                /// <summary>
                /// Gets the PCRYPT_PROVIDER_DATA of the instantiated trust provider from a state data handle.
                /// </summary>
                /// <param name="hStateData"></param>
                /// <returns></returns>
                /// <seealso cref="https://msdn.microsoft.com/en-us/library/windows/desktop/bb736841(v=vs.85).aspx/"/>
                [DllImport("wintrust.dll")]
                public static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

                /// <summary>
                /// Gets a provider's PCRYPT_PROVIDER_SGNR structure from a PCRYPT_PROVIDER_DATA structure. This function is not useful to a trust provider unless the calling provider is also the subject provider.
                /// </summary>
                /// <param name="pProvData"></param>
                /// <param name="idxSigner"></param>
                /// <param name="fCounterSigner"></param>
                /// <param name="idxCounterSigner"></param>
                /// <returns></returns>
                /// <seealso cref="https://msdn.microsoft.com/en-us/library/windows/desktop/bb736834(v=vs.85).aspx"/>
                [DllImport("wintrust.dll")]
                public static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, UInt32 idxSigner, bool fCounterSigner, UInt32 idxCounterSigner);

                /// <summary>
                /// Gets a PCRYPT_PROVIDER_CERT structure from a PCRYPT_PROVIDER_SGNR structure.
                /// </summary>
                /// <param name="pSgnr"></param>
                /// <param name="idxCert"></param>
                /// <returns></returns>
                /// <seealso cref="https://msdn.microsoft.com/en-us/library/windows/desktop/bb736825(v=vs.85).aspx"/>
                [DllImport("wintrust.dll")]
                public static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, UInt32 idxCert);
            }

            #endregion

            #region Helper methods

            /// <summary>
            /// Provides an equivalent of the native WinVerifyTrust function.
            /// </summary>
            /// <remarks>
            /// Further Reading https://docs.microsoft.com/en-us/windows/desktop/api/wintrust/nf-wintrust-winverifytrust
            /// </remarks>
            /// <param name="window">Typically set to NULL.</param>
            /// <param name="guid">The requested action to be performed.</param>
            /// <param name="winTrustData">A data structure containing relevant input parameters.</param>
            /// <returns></returns>
            public static int WinVerifyTrust(object window, Guid guid, WinTrust.Data winTrustData)
            {
                // HRESULT_FROM_WIN32(ERROR_NOT_FOUND) = (int)0x80070490
                Int32 result = unchecked((Int32)0x80070490);

                // Only null is accepted, and the call always passes INVALID_HANDLE_VALUE as the
                // window, so no UI owner window is ever used.
                if (window != null)
                {
                    throw new NotImplementedException("ERROR: Only null supported for WinTrust.Verify() first argument.");
                }

                try
                {
                    // The return is 0 only when the file is signed and trusted. Any other value is
                    // an error code. If the call throws, the not-found default above is returned
                    // instead.
                    result = WinTrust.NativeMethods.WinVerifyTrust(INVALID_HANDLE_VALUE, guid, winTrustData.Unmanaged);
                }
                catch (Exception e)
                {
                    // Ignore all failures
                    Debug.WriteLine("INFO: WinTrust.NativeMethods.WinVerifyTrust did not succeed: " + e.Message);
                }

                // Update managed result
                winTrustData.UpdateManaged();

                // UpdateManaged has already run, so hWVTStateData holds any handle from a VERIFY
                // call. That handle must later be closed through a CLOSE call with the same data.
                return result;
            }

            /// <summary>
            /// Provides an equivalent of the native WTHelper_ProvDataFromStateData function.
            /// </summary>
            /// <remarks>
            /// Further Reading https://docs.microsoft.com/en-us/windows/desktop/api/wintrust/nf-wintrust-wthelper_provdatafromstatedata
            /// </remarks>
            /// <param name="hStateData">A valid handle to the trust state.</param>
            /// <returns></returns>
            public static WinTrust.CryptProviderData WTHelperProvDataFromStateData(IntPtr hStateData)
            {
                // Stays zero when the native call fails or throws, which leads to a null result.
                IntPtr nativeData = IntPtr.Zero;

                try
                {
                    nativeData = NativeMethods.WTHelperProvDataFromStateData(hStateData);
                }
                catch (Exception e)
                {
                    // Ignore all failures
                    Debug.WriteLine("INFO: WinTrust.NativeMethods.WTHelperProvDataFromStateData did not succeed: " + e.Message);
                }

                CryptProviderData providerData = null;
                if (nativeData != IntPtr.Zero)
                {
                    // Wraps the provider-owned memory without copying it, so it must not be read
                    // after the state handle is closed.
                    providerData = new CryptProviderData(nativeData);
                }

                // null means no provider data, and callers must check for it.
                return providerData;
            }

            /// <summary>
            /// Provides an equivalent of the native WTHelper_GetProvSignerFromChain function.
            /// </summary>
            /// <remarks>
            /// Further Reading https://docs.microsoft.com/en-us/windows/desktop/api/wintrust/nf-wintrust-wthelper_getprovsignerfromchain
            /// </remarks>
            /// <param name="provData">A pointer to a CRYPT_PROVIDER_DATA structure that represents an instantiated trust provider.</param>
            /// <param name="iCert">The zero-based index of a signer, if the subject is a multi-signed object, within the nSigners array member of the PCRYPT_PROVIDER_DATA structure.</param>
            /// <returns></returns>
            public static WinTrust.CryptProviderSgnr WTHelperGetProvSignerFromChain(WinTrust.CryptProviderData provData, uint iCert)
            {
                // provData must be non-null. It is dereferenced without a check.
                return WTHelperGetProvSignerFromChain(provData.Unmanaged, iCert);
            }

            /// <summary>
            /// Provides an equivalent of the native WTHelper_GetProvSignerFromChain function.
            /// </summary>
            /// <remarks>
            /// Further Reading https://docs.microsoft.com/en-us/windows/desktop/api/wintrust/nf-wintrust-wthelper_getprovsignerfromchain
            /// </remarks>
            /// <param name="pProvData">A pointer to a CRYPT_PROVIDER_DATA structure that represents an instantiated trust provider.</param>
            /// <param name="iCert">The zero-based index of a signer, if the subject is a multi-signed object, within the nSigners array member of the PCRYPT_PROVIDER_DATA structure.</param>
            /// <returns></returns>
            public static WinTrust.CryptProviderSgnr WTHelperGetProvSignerFromChain(IntPtr pProvData, uint iCert)
            {
                // Zero on failure, so the method returns null rather than throwing.
                IntPtr nativeData = IntPtr.Zero;

                try
                {
                    // Counter signers are not requested
                    nativeData = NativeMethods.WTHelperGetProvSignerFromChain(pProvData, iCert, false, 0);
                }
                catch (Exception e)
                {
                    // Ignore all failures
                    Debug.WriteLine("INFO: WinTrust.NativeMethods.WTHelperGetProvSignerFromChain did not succeed: " + e.Message);
                }

                // null means there is no signer at that index.
                CryptProviderSgnr providerSgnr = null;
                if (nativeData != IntPtr.Zero)
                {
                    // Its Signer and HashAlgorithm read directly from provider memory.
                    providerSgnr = new CryptProviderSgnr(nativeData);
                }

                return providerSgnr;
            }

            /// <summary>
            /// Provides an equivalent of the native WTHelper_GetProvCertFromChain function.
            /// </summary>
            /// <remarks>
            /// Further Reading https://docs.microsoft.com/en-us/windows/desktop/api/wintrust/nf-wintrust-wthelper_getprovcertfromchain
            /// </remarks>
            /// <param name="providerSgnr">A CRYPT_PROVIDER_SGNR structure that represents a signer.</param>
            /// <param name="iCert">A value that specifies the a certificate within the cert chain to get.</param>
            /// <returns></returns>
            public static X509Certificate2 WTHelperGetProvCertFromChain(WinTrust.CryptProviderSgnr providerSgnr, UInt32 iCert)
            {
                // Remains null if any step throws, including a zero pointer returned for an index
                // outside the chain.
                X509Certificate2 cert = null;

                try
                {
                    // Derive a provider cert from the signer
                    using (CryptProviderCert providerCert = new CryptProviderCert(NativeMethods.WTHelperGetProvCertFromChain(providerSgnr.Unmanaged, iCert)))
                    {
                        // The certificate is read before the wrapper is disposed. Disposal frees
                        // nothing here, because the pointer was supplied by the provider.
                        cert = providerCert.cert;
                    }
                }
                catch (Exception e)
                {
                    // Ignore all failures
                    Debug.WriteLine("INFO: WinTrust.NativeMethods.WTHelperGetProvCertFromChain did not succeed: " + e.Message);
                }

                // null means the certificate was not found or could not be read.
                return cert;
            }

            #endregion
        }
    }
}
