namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// This exception is thrown when SHA1 encryption is not permitted.
/// </summary>
public class SHA1EncryptionNotSupportedException : Exception
{
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="SHA1EncryptionNotSupportedException"/> class.
    /// </summary>
    public SHA1EncryptionNotSupportedException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SHA1EncryptionNotSupportedException"/> class.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    public SHA1EncryptionNotSupportedException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SHA1EncryptionNotSupportedException"/> class.
    /// </summary>
    /// <param name="message">The error message that explains the reason for the exception.</param>
    /// <param name="inner">The exception that is the cause of the current exception. If the innerException parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception</param>
    public SHA1EncryptionNotSupportedException(string message, Exception inner)
        : base(message, inner)
    {
    }

    #endregion
}
