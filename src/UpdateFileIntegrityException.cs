using System.IO;

namespace Dalvotec;

/// <summary>Indicates the downloaded bytes do not match advertised length or digest.</summary>
public sealed class UpdateFileIntegrityException(string message) : IOException(message);
