/*
 * Defines the exceptions a cloud connection throws. A base Error carries the usual constructors,
 * and nested subclasses cover missing items, network and access faults, unsupported moves, sign-in
 * failures, and faults tied to one entry. Callers tell the cases apart by catching the nested
 * type.
 */
using System;

namespace CloudMounter.Cloud;

/// <summary>
/// Failures of a cloud operation; the nested types tell what went wrong.
/// </summary>
public class Error : Exception
{
    public Error() { }
    public Error(string message) : base(message) { }
    public Error(string message, Exception innerException) : base(message, innerException) { }
    /// <summary>
    /// Takes the inner exception's message as its own, so the inner exception must not be null.
    /// </summary>
    public Error(Exception innerException) : base(innerException.Message, innerException) { }

    public class NotFound : Error
    {
        public NotFound(string id) : base($"Not found: {id}") { }
        public NotFound(Exception innerException) : base(innerException) { }
    }

    public class Network : Error
    {
        public Network(Exception innerException) : base(innerException) { }
    }

    public class AccessDenied : Error
    {
        public AccessDenied(Exception innerException) : base(innerException) { }
    }

    public class MoveNotSupported : Error
    {
        public MoveNotSupported(string message) : base(message) { }
    }

    public class Auth : Error
    {
        public BasicOptions options;

        public class Cancelled : Auth { }

        public class UserMismatch : Auth { }
    }

    /// <summary>
    /// Error.Entry hides the type Cloud.Entry inside Error, so its members name that type in full.
    /// </summary>
    public class Entry : Error
    {
        public readonly Cloud.Entry entry;

        public Entry(Cloud.Entry entry, string message) : base(message) => this.entry = entry;

        public class IsReadonly : Entry
        {
            /// <summary>
            /// With method "DeleteFile" and entry a.txt, the message reads "DeleteFile: a.txt is
            /// read-only".
            /// </summary>
            public IsReadonly(Cloud.Entry entry, string method) : base(entry, $"{method}: {entry.GetName()} is read-only") { }
        }

        public class MoveNotAllowed : Entry
        {
            public MoveNotAllowed(Cloud.Entry entry, string method) : base(entry, $"{method}: {entry.GetName()} can't be moved") { }
        }
    }
}
