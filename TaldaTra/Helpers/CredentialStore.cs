/*
 * Passes credential write, read and delete requests straight to NativeMethods, with a flags value
 * of zero for read and delete, and returns whether each native call succeeded.
 */
using System;

namespace TaldaTra.Helpers
{
    public class CredentialStore : ICredentialStore
    {
        public bool CredWrite(ref NativeMethods.CREDENTIAL userCredential, uint flags)
        {
            return NativeMethods.CredWrite(ref userCredential, flags);
        }

        public bool CredRead(string target, NativeMethods.CRED_TYPE type, out IntPtr credentialPtr)
        {
            return NativeMethods.CredRead(target, type, 0, out credentialPtr);
        }

        public bool CredDelete(string target, NativeMethods.CRED_TYPE type)
        {
            return NativeMethods.CredDelete(target, type, 0);
        }
    }
}
