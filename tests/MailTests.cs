/*
 * Checks that an SMTP session counts as complete only when port, server, user name, password and
 * sender address are all set, clearing each in turn.
 */
using PeltaRix;

namespace Tests;

public class MailTests
{
    [Fact]
    public void SmtpSession_IsCompleteOnlyWithEveryRequiredSetting()
    {
        static SmtpSession Complete() => new() { Port = 587, ServerAddress = "smtp.example.org", UserName = "u", Password = "p", EmailAddress = "u@example.org" };

        Assert.True(Complete().CheckSession());
        Assert.False(new SmtpSession().CheckSession());
        // A port of 0 counts as unset, just like a null string.
        foreach (var clear in new Action<SmtpSession>[] { s => s.Port = 0, s => s.ServerAddress = null, s => s.UserName = null, s => s.Password = null, s => s.EmailAddress = null })
        {
            var session = Complete();
            clear(session);
            Assert.False(session.CheckSession());
        }
    }
}
