/*
 * An exception that carries a reason code along with its message; NotSupported is the only reason
 * defined.
 */
using System;

namespace Obrabex.Sdx.EsiLibrary
{
    public enum AccessPackageReason
    {
        NotSupported
    }

    public class AccessPackageException : Exception
    {
        public AccessPackageException(string message, AccessPackageReason reason)
            : base(message)
        {
            Reason = reason;
        }

        public AccessPackageReason Reason { get; private set; }
    }
}
