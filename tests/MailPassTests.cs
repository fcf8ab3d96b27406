/*
 * Runs the mail service end to end against one shared fixture. Each test seeds account, sender,
 * message and recipient rows through the small insert helpers, then either starts the service or
 * raises one of its timer handlers directly. It then polls until the expected Sent flags or
 * received mails appear and inspects the raw mail text. Rows and received mails pile up across the
 * class, so every assertion selects mails by a recipient address that only its own test uses. The
 * last two tests call the static Util senders with no service running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace EasySchoolMailService.Tests
{
    /// <summary>
    /// IClassFixture makes xUnit build one Servers for all tests in this class and dispose it after
    /// the last one, so the database and mail folder are shared.
    /// </summary>
    public class MailPassTests : IClassFixture<Servers>
    {
        private readonly Servers servers;

        public MailPassTests(Servers servers)
        {
            this.servers = servers;
        }

        /// <summary>
        /// Points the account at the local receiver's port; pass 1 to enable SSL, which the failure
        /// test expects to fail against the plain receiver. Returns the new row's ID.
        /// </summary>
        private int Account(int enableSsl)
        {
            return servers.Insert("N_EMAIL_ADDRESSES", "Email, PassWord, SmtpServer, SmtpPort, DisplayName, EnableSSL",
                "teacher@example.org", "secret", "127.0.0.1", servers.SmtpPort, "Ana Popescu", enableSsl);
        }

        /// <summary>
        /// A null attachment is sent as DBNull.Value, because ADO.NET treats a parameter whose
        /// Value is null as not supplied. Tests pair senderIsStaff 1 with an N_STAFF ID and 0 with
        /// an N_SENDER_EMAILS ID.
        /// </summary>
        private int Message(string subject, int senderIsStaff, int sender, string attachments = null)
        {
            return servers.Insert("M_MESSAGES", "Subject, Body, SenderEmailID, senderIsStaff, SentAttachments",
                subject, "<p>Body of " + subject + "</p>", sender, senderIsStaff, (object)attachments ?? DBNull.Value);
        }

        private int Recipient(int message, string addresses)
        {
            return servers.Insert("M_MESSAGES_SENT", "MessageID, MessageAddresses", message, addresses);
        }

        [Fact]
        public void MessageGoesToEachRecipientFromTheSendersAccountAndIsConfirmedOnce()
        {
            // The file lives in the fixture folder, so it is deleted together with the fixture.
            string attachment = Path.Combine(servers.Folder, "homework.txt");
            File.WriteAllText(attachment, "exercise 1");
            int staff = servers.Insert("N_STAFF", "Email, EmailAddressID", "teacher@example.org", Account(0));
            int message = Message("Meeting", 1, staff, attachment);
            // The segments after the first '|' repeat the same addresses and add an invalid one;
            // the assertions below expect the first address to get exactly one mail with the
            // second only as Cc, so those segments must cause no extra sends.
            int first = Recipient(message, "parent1@example.org^parent2@example.org|wrong|parent1@example.org|parent2@example.org");
            int second = Recipient(message, "parent3@example.org");

            using (new Service().Start())
            {
                // OnStart leaves the first pass to a pool thread, so nothing has gone out yet.
                Assert.Empty(servers.MailsTo("parent1@example.org"));
                // The trailing space after the ID keeps message 1 from matching a confirmation for
                // message 12.
                servers.Until(() => servers.Sent("M_MESSAGES", message) && servers.MailsTo("secretariat@example.org").Any(m => m.Contains("Mesajul nr. " + message + " ")));
                string mail = servers.MailsTo("parent1@example.org").Single();
                Assert.Contains("From: \"Ana Popescu\" <teacher@example.org>", mail);
                // Splitting on '\n' leaves '\r' at the end of each header line, which Trim
                // removes; Single also requires exactly one Cc header.
                Assert.Equal("Cc: parent2@example.org", mail.Split('\n').Single(l => l.StartsWith("Cc:")).Trim());
                Assert.Contains("filename=homework.txt", mail);
                Assert.Single(servers.MailsTo("parent3@example.org"));
                // Two recipient rows must still yield a single confirmation for the message.
                Assert.Single(servers.MailsTo("secretariat@example.org").Where(m => m.Contains("Subject: Mesajul nr. " + message + " a fost trimis cu succes!")));
                Assert.True(servers.Sent("M_MESSAGES_SENT", first));
                Assert.True(servers.Sent("M_MESSAGES_SENT", second));
                Assert.True(servers.Sent("M_MESSAGES", message));
            }
        }

        [Fact]
        public void NewsletterArrivesWithTheTemplatesHeaderAndFooterAndAFailedOneStaysUnsent()
        {
            int template = servers.Insert("N_NEWSLETTER_TEMPLATES", "Header, Footer", "<h1>", "</h1>");
            int newsletter = servers.Insert("M_NEWSLETTERS", "Subject, Body, TemplateID", "News", "Hello", template);
            int row = servers.Insert("M_NEWSLETTER_SENT", "NewsletterID, EmailAddress", newsletter, "reader@example.org");
            // The attachment path is never created, so this newsletter's send is expected to fail.
            int failed = servers.Insert("M_NEWSLETTERS", "Subject, Body, SentAttachments", "Missing", "Hello", Path.Combine(servers.Folder, "missing.txt"));
            int failedRow = servers.Insert("M_NEWSLETTER_SENT", "NewsletterID, EmailAddress", failed, "reader2@example.org");

            using (new Service().Start())
            {
                // Only the good newsletter is awaited; the failed one is expected to stay unsent
                // after that.
                servers.Until(() => servers.Sent("M_NEWSLETTERS", newsletter));
                Assert.False(servers.Sent("M_NEWSLETTER_SENT", failedRow));
                Assert.False(servers.Sent("M_NEWSLETTERS", failed));
                string mail = servers.MailsTo("reader@example.org").Single();
                // Newsletters have no sender account, so the configured From address is expected.
                Assert.Contains("From: noreply@example.org", mail);
                // Header, body and footer are expected to be joined with nothing between them.
                Assert.Contains("<h1>Hello</h1>", mail);
                Assert.True(servers.Sent("M_NEWSLETTER_SENT", row));
                Assert.True(servers.Sent("M_NEWSLETTERS", newsletter));
            }
        }

        [Fact]
        public void TimerSendsRowsPutInAfterStartEvenWhenTheDatabaseWasDownAtStart()
        {
            // The database is down while OnStart runs; the finally block makes sure later tests in
            // the class still have one.
            servers.StopSql();
            try
            {
                using (new Service().Start())
                {
                    // Rows are inserted only after the restart, so a timer pass, not the start,
                    // has to send them.
                    servers.StartSql();
                    int sender = servers.Insert("N_SENDER_EMAILS", "Email, EmailAddressID", "office@example.org", Account(0));
                    int row = Recipient(Message("Later", 0, sender), "late@example.org");

                    servers.Until(() => servers.Sent("M_MESSAGES_SENT", row));
                    Assert.True(servers.Sent("M_MESSAGES_SENT", row));
                    // The From address comes from the N_SENDER_EMAILS row, while the display name
                    // comes from the account it links to.
                    Assert.Contains("From: \"Ana Popescu\" <office@example.org>", servers.MailsTo("late@example.org").Single());
                }
            }
            finally
            {
                // Probes before restarting, because starting a second server on the same port
                // would fail when the restart inside the try already ran.
                try { servers.Sql("select 1"); } catch { servers.StartSql(); }
            }
        }

        [Fact]
        public void InvalidToLeavesItsRowUnsent()
        {
            int staff = servers.Insert("N_STAFF", "Email, EmailAddressID", "teacher@example.org", Account(0));
            int message = Message("Invalid", 1, staff);
            // The To part is not an address, so the row must stay unsent and the Cc must get
            // nothing either.
            int row = Recipient(message, "not-an-address^cc@example.org");

            using (new Service().Start())
            {
                // The message's Sent flag marks that the pass has finished, even though its only
                // row failed.
                servers.Until(() => servers.Sent("M_MESSAGES", message));
                Assert.False(servers.Sent("M_MESSAGES_SENT", row));
                Assert.Empty(servers.MailsTo("cc@example.org"));
            }
        }

        [Fact]
        public void FailedSendIsLoggedAndTriedAgainAtTheNextPass()
        {
            // The log sits next to the service assembly and may outlive earlier runs, so failures
            // are counted against a baseline.
            string log = Path.Combine(Path.GetDirectoryName(typeof(EasySchoolMailService).Assembly.Location), "debugFile.txt");
            Func<int> failures = () => File.Exists(log) ? File.ReadAllLines(log).Count(l => l.StartsWith("SendFullEmail Exception")) : 0;
            int before = failures();
            int staff = servers.Insert("N_STAFF", "Email, EmailAddressID", "teacher@example.org", Account(1));
            int message = Message("Secure", 1, staff);
            int row = Recipient(message, "ssl@example.org");

            using (new Service().Start())
            {
                // Two new failure lines show the row was tried once more at a later pass instead
                // of being dropped.
                servers.Until(() => failures() >= before + 2);
                Assert.True(failures() >= before + 2);
                Assert.Empty(servers.MailsTo("ssl@example.org"));
                Assert.False(servers.Sent("M_MESSAGES_SENT", row));
                Assert.False(servers.Sent("M_MESSAGES", message));
            }
        }

        [Fact]
        public void EmailAndNewsletterPassesAtTheSameTimeBothSend()
        {
            int staff = servers.Insert("N_STAFF", "Email, EmailAddressID", "teacher@example.org", Account(0));
            int row = Recipient(Message("Together", 1, staff), "together1@example.org");
            int newsletter = servers.Insert("M_NEWSLETTERS", "Subject, Body", "Together", "Hello");
            int newsletterRow = servers.Insert("M_NEWSLETTER_SENT", "NewsletterID, EmailAddress", newsletter, "together2@example.org");

            // Start is never called here, which is why the Service dispose override skips null
            // timers.
            using (var service = new Service())
            {
                // Parallel.Invoke returns only after both handlers finish, so the assertions need
                // no polling.
                Parallel.Invoke(() => service.Elapse("emailTimer_Elapsed"), () => service.Elapse("newsletterTimer_Elapsed"));
                Assert.True(servers.Sent("M_MESSAGES_SENT", row));
                Assert.True(servers.Sent("M_NEWSLETTER_SENT", newsletterRow));
            }
        }

        [Fact]
        public void UtilSendersPassTheirFailuresOn()
        {
            List<string> missing = new List<string> { Path.Combine(servers.Folder, "missing.txt") };

            // Each sender must pass its failure on to the caller: an invalid To, an invalid Cc
            // with an empty sender, or an attachment that does not exist.
            Assert.ThrowsAny<Exception>(() => Util.SendEmail("not-an-address", "One", "<p>1</p>"));
            Assert.ThrowsAny<Exception>(() => Util.SendEmailWithSender("not-an-address", "util@example.org", "Two", "<p>2</p>"));
            Assert.ThrowsAny<Exception>(() => Util.SendEmailWithCc("", "util@example.org", new List<string> { "not-an-address" }, "Three", "<p>3</p>"));
            Assert.ThrowsAny<Exception>(() => Util.SendEmailWithAttachments("util@example.org", missing, "Four", "<p>4</p>"));
            Assert.ThrowsAny<Exception>(() => Util.SendEmailWithCcAndAttachments(null, "util@example.org", new List<string>(), missing, "Five", "<p>5</p>"));
            // The failed calls must not have delivered anything to the valid To address.
            Assert.Empty(servers.MailsTo("util@example.org"));
        }

        [Fact]
        public void UtilSendersWithAnEmptySenderFallBackToTheConfiguredFromAndKeepTheCc()
        {
            string attachment = Path.Combine(servers.Folder, "list.txt");
            File.WriteAllText(attachment, "names");

            Util.SendEmailWithSender("head@example.org", "util1@example.org", "One", "<p>1</p>");
            Util.SendEmailWithCc("", "util2@example.org", new List<string> { "utilcc@example.org" }, "Two", "<p>2</p>");
            Util.SendEmailWithCcAndAttachments(null, "util3@example.org", new List<string> { "utilcc@example.org" }, new List<string> { attachment }, "Three", "<p>3</p>");

            Assert.Contains("From: head@example.org", servers.MailsTo("util1@example.org").Single());
            Assert.Contains("From: noreply@example.org", servers.MailsTo("util2@example.org").Single());
            Assert.Contains("filename=list.txt", servers.MailsTo("util3@example.org").Single());
            // MailsTo matches envelope recipients, so the Cc address shows up once for each of the
            // two calls that list it.
            Assert.Equal(2, servers.MailsTo("utilcc@example.org").Count(m => m.Contains("From: noreply@example.org")));
        }
    }
}
