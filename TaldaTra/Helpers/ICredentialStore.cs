using System;

namespace TaldaTra.Helpers
{
    public interface ICredentialStore
    {
        bool CredWrite(ref NativeMethods.CREDENTIAL userCredential, uint flags);
        bool CredRead(string target, NativeMethods.CRED_TYPE type, out IntPtr credentialPtr);
        bool CredDelete(string target, NativeMethods.CRED_TYPE type);
    }
}
