namespace Dalvotec;

/// <summary>
/// Thrown when runtime configuration selects an unsupported update mode or feed.
/// </summary>
public sealed class UpdateSourceConfigurationException(string message,
    Exception? innerException = null) : ArgumentException(message, innerException);
