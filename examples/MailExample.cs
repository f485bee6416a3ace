/*
 * Fills an SMTP session from up to five positional arguments and reports the result of
 * CheckSession, with exit code 0 or 1.
 */
using PeltaRix;

// Takes SMTP settings as arguments and prints whether the session is complete.
static class MailExample
{
    public static int Run(string[] args)
    {
        // A missing argument becomes null instead of throwing, and a port that fails to parse
        // becomes 0.
        string? Arg(int index) => args.Length > index ? args[index] : null;

        var session = new SmtpSession
        {
            Port = int.TryParse(Arg(1), out var port) ? port : 0,
            ServerAddress = Arg(0),
            UserName = Arg(2),
            Password = Arg(3),
            EmailAddress = Arg(4)
        };

        Console.WriteLine(session.CheckSession()
            ? $"SMTP session complete: {session.UserName}@{session.ServerAddress}:{session.Port} as {session.EmailAddress}"
            : "SMTP session incomplete: mail <server> <port> <user> <password> <e-mail address>");
        return session.CheckSession() ? 0 : 1;
    }
}
