/*
 * Checks a candidate password against the Windows password policy through the Netapi32
 * NetValidatePasswordPolicy call, using a password-change request. ValidatePasswordWithLocalPolicy
 * builds the change input structure, copies it into unmanaged memory, calls the API and reads the
 * verdict from the returned output structure. It then frees the output buffer, the password copy
 * and the input block. The structs mirror the native layout sequentially, so their field order and
 * types must not change.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace LANDETRO.Directory.Utilities
{
    /// <summary>
    /// Win32 and network-management status codes. The same enum carries both the API call's own
    /// result and the policy verdict, so callers compare against NERR_Success for an accepted
    /// password.
    /// </summary>
    public enum NET_API_STATUS : uint
    {
        ERROR_SESSION_CREDENTIAL_CONFLICT = 1219,
        NERR_Success = 0,
        NERR_InvalidComputer = 2351,
        NERR_BadPassword = 2203,
        NERR_UserNotFound = 2221,
        NERR_AccountLockedOut = 2702,
        NERR_PasswordTooRecent = 2246,
        NERR_PasswordHistConflict = 2244,
        NERR_PasswordTooShort = 2245,
        NERR_PasswordTooLong = 2703,
        NERR_PasswordNotComplexEnough = 2704,
        NERR_PasswordFilterError = 2705,
        NERR_PasswordMustChange = 2701,
        NERR_PasswordExpired = 2242,
        ERROR_ACCESS_DENIED = 5,
        ERROR_NOT_ENOUGH_MEMORY = 8,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_INVALID_NAME = 123,
        ERROR_INVALID_LEVEL = 124
    }

    public class LocalPolicyHelpers
    {
        [DllImport("Netapi32.dll", EntryPoint = "NetValidatePasswordPolicyFree", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern NET_API_STATUS NetValidatePasswordPolicyFree(ref IntPtr OutputArg);

        /// <summary>
        /// The API allocates the output structure itself and hands back a pointer that must be
        /// released through NetValidatePasswordPolicyFree.
        /// </summary>
        [DllImport("Netapi32.dll", EntryPoint = "NetValidatePasswordPolicy", SetLastError = true)]
        private static extern NET_API_STATUS NetValidatePasswordPolicy(
         [MarshalAs(UnmanagedType.LPWStr)] string ServerName,
         IntPtr Qualifier,
         NET_VALIDATE_PASSWORD_TYPE validationType,
         IntPtr InputArg,
         out IntPtr OutputArg);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct NET_VALIDATE_AUTHENTICATION_INPUT_ARG
        {
            public NET_VALIDATE_PERSISTED_FIELDS InputPersistedFields;
            /// <summary>
            /// I1 marshals the flag as a single byte to match the native BOOLEAN rather than a
            /// four-byte BOOL.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool PasswordMatched;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct NET_VALIDATE_OUTPUT_ARG
        {
            public NET_VALIDATE_PERSISTED_FIELDS ChangedPersistedFields;
            public NET_API_STATUS ValidationStatus;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct NET_VALIDATE_PASSWORD_CHANGE_INPUT_ARG
        {
            public NET_VALIDATE_PERSISTED_FIELDS InputPersistedFields;
            /// <summary>
            /// Kept as a raw pointer so the caller controls the unmanaged password copy and can
            /// zero it before freeing it.
            /// </summary>
            public IntPtr ClearPassword;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string UserAccountName;
            public NET_VALIDATE_PASSWORD_HASH HashedPassword;
            [MarshalAs(UnmanagedType.I1)]
            public bool PasswordMatched;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct NET_VALIDATE_PASSWORD_HASH
        {
            public uint Length;
            public IntPtr Hash;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct NET_VALIDATE_PASSWORD_RESET_INPUT_ARG
        {
            public NET_VALIDATE_PERSISTED_FIELDS InputPersistedFields;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string ClearPassword;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string UserAccountName;
            public NET_VALIDATE_PASSWORD_HASH HashedPassword;
            [MarshalAs(UnmanagedType.I1)]
            public bool PasswordMustChangeAtNextLogon;
            [MarshalAs(UnmanagedType.I1)]
            public bool ClearLockout;
        }

        internal enum NET_VALIDATE_PASSWORD_TYPE
        {
            NetValidateAuthentication = 1,
            NetValidatePasswordChange = 2,
            NetValidatePasswordReset = 3
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct NET_VALIDATE_PERSISTED_FIELDS
        {
            public uint PresentFields;
            public System.Runtime.InteropServices.ComTypes.FILETIME PasswordLastSet;
            public System.Runtime.InteropServices.ComTypes.FILETIME BadPasswordTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LockoutTime;
            public uint BadPasswordCount;
            public uint PasswordHistoryLength;
            public IntPtr PasswordHistory;
        }

        public static NET_API_STATUS ValidatePasswordWithLocalPolicy(string password)
        {
            // A null server name makes the API apply the policy of the local computer.
            string server = null;
            NET_VALIDATE_PASSWORD_CHANGE_INPUT_ARG input = new NET_VALIDATE_PASSWORD_CHANGE_INPUT_ARG();
            input.PasswordMatched = true;
            input.UserAccountName = "";
            NET_VALIDATE_OUTPUT_ARG output = new NET_VALIDATE_OUTPUT_ARG();
            IntPtr inputPtr = IntPtr.Zero;
            IntPtr outputPtr = IntPtr.Zero;

            try
            {
                // Puts the password in unmanaged memory, which the finally block wipes before
                // releasing it.
                input.ClearPassword = Marshal.StringToBSTR(password);
                inputPtr = Marshal.AllocHGlobal(Marshal.SizeOf(input));
                // StructureToPtr copies the struct and allocates a native copy of the account
                // name. The false argument is used because the fresh block holds nothing to free
                // yet.
                Marshal.StructureToPtr(input, inputPtr, false);

                // The returned status reports only whether the call itself worked; the verdict on
                // the password is inside the output structure.
                NET_API_STATUS status = NetValidatePasswordPolicy(
                 server,
                 IntPtr.Zero,
                 NET_VALIDATE_PASSWORD_TYPE.NetValidatePasswordChange,
                 inputPtr,
                 out outputPtr
                );

                // only a successful call yields a valid output structure
                if (status == NET_API_STATUS.NERR_Success)
                {
                    output = (NET_VALIDATE_OUTPUT_ARG)Marshal.PtrToStructure(outputPtr, typeof(NET_VALIDATE_OUTPUT_ARG));

                    // ValidationStatus is NERR_Success when the password passes, or a code such as
                    // NERR_PasswordTooShort naming the rule it failed.
                    return output.ValidationStatus;
                }
                else
                {
                    return status;
                }
            }
            finally
            {
                // This block runs on every path, including exceptions; outputPtr is still zero
                // when the call was never reached.
                if (outputPtr != IntPtr.Zero)
                {
                    NetValidatePasswordPolicyFree(ref outputPtr);
                }

                if (input.ClearPassword != IntPtr.Zero)
                {
                    // Overwrites the password characters with zeros before releasing the BSTR.
                    Marshal.ZeroFreeBSTR(input.ClearPassword);
                }

                if (inputPtr != IntPtr.Zero)
                {
                    // The struct copy only points at the BSTR. That is why the BSTR is freed on
                    // its own, above; DestroyStructure frees the account name that StructureToPtr
                    // allocated.
                    Marshal.DestroyStructure(inputPtr, typeof(NET_VALIDATE_PASSWORD_CHANGE_INPUT_ARG));
                    // Releases the block from AllocHGlobal only after DestroyStructure has freed
                    // what the copy owned.
                    Marshal.FreeHGlobal(inputPtr);
                }
            }
        }
    }

}
