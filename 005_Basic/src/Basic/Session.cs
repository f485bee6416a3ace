/*
 * Holds SMTP and IMAP server settings in public fields that callers set after construction.
 * SmtpSession starts with port 0, null strings, SSL errors not ignored and automatic socket
 * security, and CheckSession tells whether the required fields were filled.
 */
using MailKit.Security;

namespace PeltaRix;

// SMTP mail server properties
public class SmtpSession
{
    public int Port;
    public string ServerAddress;
    public string UserName;
    public string Password;
    public string Sender;
    public string EmailAddress;

    public bool IgnoreSslError;
    public SecureSocketOptions Security;

    public SmtpSession()
    {
        Port = 0;
        ServerAddress = null;
        UserName = null;
        Password = null;
        Sender = null;
        EmailAddress = null;
        IgnoreSslError = false;
        Security = SecureSocketOptions.Auto;
    }
    #region SmtpSession Check functions
    /// <summary>
    /// Needs a nonzero Port and a non-null server, user name, password and address; Sender and the
    /// SSL settings go unchecked, and empty strings pass.
    /// </summary>
    public bool CheckSession()
    {
        return Port != 0 && ServerAddress != null && UserName != null && Password != null && EmailAddress != null;
    }
    #endregion
}

// Imap mail server properties
public class ImapSession
{
    public int? Port;
    public string ServerAddress;
    public string UserName;
    public string Password;
    public string Sender;
    public string EmailAddress;
    public ImapSession()
    {
        Port = 0;
        ServerAddress = null;
        UserName = null;
        Password = null;
        Sender = null;
        EmailAddress = null;
    }
}
