/*
 * Stores, reads and deletes a username and password as a generic credential keyed by application
 * name, through an injected ICredentialStore. SaveCredentials marshals the three strings into
 * unmanaged memory, writes the credential and frees that memory afterwards. GetCredentials copies
 * the stored fields back into managed strings, or returns two nulls when nothing is found under
 * that name.
 */
using System;
using System.Runtime.InteropServices;

namespace TaldaTra.Helpers
{
    public class CredentialManager
    {
        private readonly ICredentialStore _credentialStore;

        public CredentialManager(ICredentialStore credentialStore)
        {
            _credentialStore = credentialStore;
        }

        public void SaveCredentials(string applicationName, string username, string password)
        {
            var credential = new NativeMethods.CREDENTIAL
            {
                TargetName = Marshal.StringToCoTaskMemUni(applicationName),
                UserName = Marshal.StringToCoTaskMemUni(username),
                CredentialBlob = Marshal.StringToCoTaskMemUni(password),
                CredentialBlobSize = (uint)(password.Length * 2),
                AttributeCount = 0,
                Attributes = IntPtr.Zero,
                Comment = IntPtr.Zero,
                Type = NativeMethods.CRED_TYPE.GENERIC,
                Persist = (uint)NativeMethods.CRED_PERSIST.LOCAL_MACHINE
            };

            // The finally block frees the three unmanaged strings whether the write succeeds or
            // throws.
            try
            {
                if (!_credentialStore.CredWrite(ref credential, 0))
                {
                    throw new Exception("Failed to save credentials.");
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(credential.TargetName);
                Marshal.FreeCoTaskMem(credential.UserName);
                Marshal.FreeCoTaskMem(credential.CredentialBlob);
            }
        }

        public (string username, string password) GetCredentials(string applicationName)
        {
            IntPtr credPtr;
            if (_credentialStore.CredRead(applicationName, NativeMethods.CRED_TYPE.GENERIC, out credPtr))
            {
                using (var safeCred = new NativeMethods.SafeCredential(credPtr))
                {
                    var userCredential = (NativeMethods.CREDENTIAL)Marshal.PtrToStructure(safeCred.DangerousGetHandle(), typeof(NativeMethods.CREDENTIAL));
                    var username = Marshal.PtrToStringUni(userCredential.UserName);
                    // The blob is read by character count, half its byte size, so 6 bytes yield 3
                    // characters.
                    var password = Marshal.PtrToStringUni(userCredential.CredentialBlob, (int)userCredential.CredentialBlobSize / 2);
                    return (username, password);
                }
            }
            else
            {
                return (null, null);
            }
        }

        public void DeleteCredentials(string applicationName)
        {
            _credentialStore.CredDelete(applicationName, NativeMethods.CRED_TYPE.GENERIC);
        }
    }
}
