/*
 * Grants a named Windows account right or privilege on the local machine through the LSA policy
 * API. SetRight resolves the account name to a SID with two LookupAccountName calls. It then opens
 * the local policy with every access flag in the enum, adds the single right, closes the handle
 * and frees the SID buffer. Each native failure becomes an Exception carrying the Win32 error
 * code.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace MelriVik.GoCurrent.Common.UserManagement
{
    public class LsaWrapper
    {
        /// <summary>
        /// Policy access-mask bits. SetRight ORs all thirteen, giving 0x1FFF, and casts the result
        /// to int for LsaOpenPolicy.
        /// </summary>
        private enum LSA_AccessPolicy : long
        {
            POLICY_VIEW_LOCAL_INFORMATION = 0x00000001L,
            POLICY_VIEW_AUDIT_INFORMATION = 0x00000002L,
            POLICY_GET_PRIVATE_INFORMATION = 0x00000004L,
            POLICY_TRUST_ADMIN = 0x00000008L,
            POLICY_CREATE_ACCOUNT = 0x00000010L,
            POLICY_CREATE_SECRET = 0x00000020L,
            POLICY_CREATE_PRIVILEGE = 0x00000040L,
            POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
            POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100L,
            POLICY_AUDIT_LOG_ADMIN = 0x00000200L,
            POLICY_SERVER_ADMIN = 0x00000400L,
            POLICY_LOOKUP_NAMES = 0x00000800L,
            POLICY_NOTIFICATION = 0x00001000L
        }

        /// <summary>
        /// Returns an NTSTATUS, which SetRight passes through LsaNtStatusToWinError before checking
        /// for zero.
        /// </summary>
        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern uint LsaOpenPolicy(ref LSA_UNICODE_STRING SystemName,
            ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, int DesiredAccess, out IntPtr PolicyHandle);

        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        private static extern long LsaAddAccountRights(
            IntPtr PolicyHandle,
            IntPtr AccountSid,
            LSA_UNICODE_STRING[] UserRights,
            int CountOfRights);

        [DllImport("advapi32")]
        public static extern void FreeSid(IntPtr pSid);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountName(
            string lpSystemName,
            string lpAccountName,
            IntPtr psid,
            ref int cbsid,
            StringBuilder domainName,
            ref int cbdomainLength,
            ref int use);

        [DllImport("advapi32.dll")]
        private static extern bool IsValidSid(IntPtr pSid);

        [DllImport("advapi32.dll")]
        private static extern long LsaClose(IntPtr ObjectHandle);

        [DllImport("kernel32.dll")]
        private static extern int GetLastError();

        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(int status);

        /// <summary>
        /// Passed to LsaOpenPolicy with every field zero or null; SetRight sets no object name or
        /// security data.
        /// </summary>
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public readonly LSA_UNICODE_STRING ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Counted UTF-16 string: Length and MaximumLength are byte counts, and MaximumLength also
        /// covers the terminating null.
        /// </summary>
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string Buffer;
        }

        /// <summary>
        /// Returns 0 whenever it returns, because any nonzero status from a step throws instead.
        /// </summary>
        public long SetRight(string accountName, string privilegeName)
        {
            long lngReturn = 0;

            var sid = IntPtr.Zero;
            var intSidNeeded = 0;
            // Starts empty, because the first lookup only reports sizes; it is replaced by a
            // buffer of the reported length before the second call.
            var sbDomainName = new StringBuilder();
            var intDomainName = 0;
            var use = 0;

            // invoke to store needed bytes in intSidNeeded
            LookupAccountName(string.Empty, accountName, sid,
                ref intSidNeeded, sbDomainName, ref intDomainName, ref use);
            // get Domain Name
            sbDomainName = new StringBuilder(intDomainName);
            // intSidNeeded now holds the byte size reported by the first call, so the buffer is
            // exactly as large as the SID; this memory is released by the FreeHGlobal call after
            // LsaClose.
            sid = Marshal.AllocHGlobal(intSidNeeded);

            // Get SID
            if (!LookupAccountName(string.Empty, accountName, sid,
                 ref intSidNeeded, sbDomainName, ref intDomainName, ref use))
            {
                lngReturn = GetLastError();
                throw new Exception("LookupAccountName failed: " + lngReturn);
            }

            // An empty system name (zero length, null buffer), so the policy is opened on the
            // local machine.
            var systemName = new LSA_UNICODE_STRING();
            systemName = new LSA_UNICODE_STRING();
            var access = (int)(
                LSA_AccessPolicy.POLICY_AUDIT_LOG_ADMIN |
                LSA_AccessPolicy.POLICY_CREATE_ACCOUNT |
                LSA_AccessPolicy.POLICY_CREATE_PRIVILEGE |
                LSA_AccessPolicy.POLICY_CREATE_SECRET |
                LSA_AccessPolicy.POLICY_GET_PRIVATE_INFORMATION |
                LSA_AccessPolicy.POLICY_LOOKUP_NAMES |
                LSA_AccessPolicy.POLICY_NOTIFICATION |
                LSA_AccessPolicy.POLICY_SERVER_ADMIN |
                LSA_AccessPolicy.POLICY_SET_AUDIT_REQUIREMENTS |
                LSA_AccessPolicy.POLICY_SET_DEFAULT_QUOTA_LIMITS |
                LSA_AccessPolicy.POLICY_TRUST_ADMIN |
                LSA_AccessPolicy.POLICY_VIEW_AUDIT_INFORMATION |
                LSA_AccessPolicy.POLICY_VIEW_LOCAL_INFORMATION);

            var policyHandle = IntPtr.Zero;
            var objectAttributes = new LSA_OBJECT_ATTRIBUTES
            {
                Length = 0,
                RootDirectory = IntPtr.Zero,
                Attributes = 0,
                SecurityDescriptor = IntPtr.Zero,
                SecurityQualityOfService = IntPtr.Zero
            };

            // LsaNtStatusToWinError maps the NTSTATUS to a Win32 code, so zero means success and
            // any other value aborts before rights are added.
            lngReturn = LsaNtStatusToWinError((int)LsaOpenPolicy(ref systemName, ref objectAttributes, access,
                out policyHandle));

            if (lngReturn != 0)
            {
                throw new Exception("OpenPolicy failed: " + lngReturn);
            }

            // Exactly one right is sent, matching the count of 1 passed below. For privilegeName
            // "SeServiceLogonRight" (19 chars), Length is 38 bytes and MaximumLength is 40.
            var userRights = new LSA_UNICODE_STRING[1];
            userRights[0] = new LSA_UNICODE_STRING();
            userRights[0].Buffer = privilegeName;
            userRights[0].Length = (ushort)(privilegeName.Length * sizeof(char));
            userRights[0].MaximumLength = (ushort)((privilegeName.Length + 1) * sizeof(char));

            lngReturn = LsaNtStatusToWinError((int)LsaAddAccountRights(policyHandle, sid, userRights, 1));

            if (lngReturn != 0)
            {
                throw new Exception("LSAddAccountRights failed: " + lngReturn);
            }

            // The policy handle is closed before the SID buffer is freed, since
            // LsaAddAccountRights just above needed both.
            LsaClose(policyHandle);
            Marshal.FreeHGlobal(sid);

            return lngReturn;
        }
    }
}
