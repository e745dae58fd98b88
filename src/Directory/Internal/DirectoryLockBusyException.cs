/*
 * IOException marking that another process already holds the requested installation lock.
 */
using System;
using System.IO;

namespace Dalvotec.Directory.Internal;

internal sealed class DirectoryLockBusyException : IOException
{
    public DirectoryLockBusyException(string message, Exception inner) : base(message, inner)
    {
    }
}
