/*
 * Three exception types separate mail failures into TLS handshake, session and message errors.
 * Each has the three usual constructors, which hand the message and inner exception to the base.
 */
using System;
using MailKit.Security;

namespace PeltaRix;

/// <summary>
/// Because this derives from the MailKit handshake exception, any catch for SslHandshakeException
/// also catches it.
/// </summary>
internal class MailerSslException:SslHandshakeException
{
    #region Constructors
    public MailerSslException()
    {}

    public MailerSslException(string message): base(message)
    {}

    public MailerSslException(string message, Exception innerException) : base(message, innerException)
    {}
    #endregion
}

internal class MailerSessionException : Exception
{
    #region Constructors
    public MailerSessionException()
    { }

    public MailerSessionException(string message) : base(message)
    { }

    public MailerSessionException(string message, Exception innerException) : base(message, innerException)
    { }
    #endregion
}

internal class MailerMessageException : Exception
{
    #region Constructors
    public MailerMessageException()
    { }

    public MailerMessageException(string message) : base(message)
    { }

    public MailerMessageException(string message, Exception innerException) : base(message, innerException)
    { }
    #endregion
}
