/*
 * Runs as a Windows service that polls the school database for queued messages and newsletters and
 * mails them out. Main hands one EasySchoolMailService to the service host. OnStart runs both
 * passes once, then starts two timers that repeat the message pass and the newsletter pass at
 * configured intervals. Each pass holds passLock and replaces the shared list fields. It then
 * reads all unsent recipient rows, sends each one, marks each sent row through a stored procedure,
 * and finally marks each parent message or newsletter that had no failed send in that pass. The
 * message pass also mails a confirmation for each finished message to configured addresses, and
 * every pass appends its log lines to debugFile.txt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.Data;
using System.Net.Mail;
using System.Configuration;
using System.IO;
using System.Timers;
using System.Text.RegularExpressions;

namespace EasySchoolMailService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new EasySchoolMailService() 
            };
            // ServiceBase.Run hands the instance to the service control manager and blocks until
            // the service stops.
            ServiceBase.Run(ServicesToRun);
        }
    }

    public partial class EasySchoolMailService : ServiceBase
    {
        /// <summary>
        /// Repeats the message pass every CheckingForNewMailTime milliseconds; created and started
        /// in InitTimer.
        /// </summary>
        private System.Timers.Timer emailTimer;
        /// <summary>
        /// Repeats the newsletter pass every CheckingForNewNewsletterTime milliseconds,
        /// independently of the mail timer.
        /// </summary>
        private System.Timers.Timer newsletterTimer;

        /// <summary>
        /// Recipient rows read by the latest message pass; the confirmation loop searches it for
        /// each finished message's subject.
        /// </summary>
        private List<EasyMailMessage> messages;
        private List<EasyMailMessage> newsletters;
        /// <summary>
        /// Distinct message ids from the rows in messages; an id is dropped when any of its sends
        /// fails, and each id left is marked sent at the end of the pass.
        /// </summary>
        private List<int> messageIDs;
        /// <summary>
        /// Same role as messageIDs for newsletters, without confirmation mails.
        /// </summary>
        private List<int> newsletterIDs;
        /// <summary>
        /// Taken around whole passes, never inside one, so a pass's reads, sends and updates all
        /// finish before another pass begins.
        /// </summary>
        private readonly object passLock = new object();

        public EasySchoolMailService()
        {
            // Sets ServiceName, which must match the name ProjectInstaller registers.
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Services start with the system directory as the working directory. Switching to the
            // folder of the service's own assembly (not the host process's, which under Mono is the
            // runtime) makes the relative "debugFile.txt" land beside the service binary.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(EasySchoolMailService).Assembly.Location));

            // Both passes run once right away, so queued mail goes out at start instead of waiting
            // one timer interval. They run on a pool thread, so OnStart returns at once however
            // long they take.
            System.Threading.Tasks.Task.Run(() =>
            {
                lock (passLock)
                {
                    SendEmails();
                    SendNewsletters();
                }
            });
            // The timers start once the first passes are queued, not once they finish; a tick that
            // arrives while those still run waits on passLock.
            InitTimer();

        }

        protected override void OnStop()
        {
        }

        private void InitTimer()
        {
            emailTimer = new System.Timers.Timer();
            // The setting is in milliseconds, so 60000 gives a pass each minute. A missing key
            // makes ToString throw, and Timer.Interval rejects zero or a negative value, so either
            // case fails OnStart.
            emailTimer.Interval = Convert.ToInt32(ConfigurationManager.AppSettings["CheckingForNewMailTime"].ToString());
            // AutoReset keeps its default of true, so Elapsed fires again at every interval.
            emailTimer.Elapsed += new ElapsedEventHandler(emailTimer_Elapsed);
            emailTimer.Start();

            newsletterTimer = new System.Timers.Timer();
            // The two timers can fire at the same moment; passLock then runs the two passes one
            // after the other.
            newsletterTimer.Interval = Convert.ToInt32(ConfigurationManager.AppSettings["CheckingForNewNewsletterTime"].ToString());
            newsletterTimer.Elapsed += new ElapsedEventHandler(newsletterTimer_Elapsed);
            newsletterTimer.Start();
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread and does not wait for the
        /// previous handler. All passes take passLock, so a pass that outlasts the interval makes
        /// the next one wait: passes share the list fields and the log file.
        /// </summary>
        void newsletterTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (passLock)
            {
                SendNewsletters();
            }
        }

        void emailTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (passLock)
            {
                SendEmails();
            }
        }
        
        /// <summary>
        /// Runs one message pass on a single connection. It reads every unsent recipient row
        /// together with its sender account, sends each row with that account's SMTP settings and
        /// marks each delivered row. It then marks, and confirms by mail, each message that had no
        /// failed send.
        /// </summary>
        private void SendEmails()
        {
            bool DebugMode = false;
            
            // Only the exact value "1" turns on the per-recipient debug lines. The key must exist,
            // because a missing key makes ToString throw here, outside the try and before the
            // connection opens.
            if (ConfigurationManager.AppSettings["DebugMode"].ToString() == "1")
            {
                DebugMode = true;
            }

            SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["EasySchool"].ConnectionString);
            // Stays null until the query has run, so the finally block checks it before closing.
            StreamWriter sw = null;
            try
            {
                conn.Open();

                // Each row pairs a queued message with one of its recipient rows in
                // M_MESSAGES_SENT. When senderIsStaff is 0, the sender address and its
                // N_EMAIL_ADDRESSES account come from N_SENDER_EMAILS; when it is 1, they come
                // from N_STAFF. Requiring ms.Sent=0 keeps only messages that still have an unsent
                // recipient row. The EnableSSL bit is cast to int so that it reads back as "1" or
                // "0".
                string query = "select ms.id as SentID, m.id, Subject, " +
                    " Body, isnull(ms.MessageAddresses,'') EmailAddresses, " + 
                    " case m.senderIsStaff when 0 then se.email when 1 then st.email else '' end SenderEmailAddress, " + 
                    " ea.Email CredentialUserName, ea.PassWord CredentialPassword, ea.SmtpServer, ea.SmtpPort, ea.DisplayName, cast(ea.EnableSSL as int) enableSsl , isnull(SentAttachments,'') Attachments " + 
                    " from M_MESSAGES m " +
                    " left join M_MESSAGES_SENT ms on m.id = ms.MessageId " +
                    " left join N_SENDER_EMAILS se on se.id = m.SenderEmailID and m.senderIsStaff=0 " +
                    " left join N_STAFF st on st.id = m.senderEmailID and m.senderIsStaff=1 " +
                    " left join N_EMAIL_ADDRESSES ea on  ea.id =(case m.senderIsStaff when 0 then se.emailAddressID when 1 then st.emailAddressId else 0 end)  " + 
                    " where ms.Sent=0 and m.Sent=0 ";
                    
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = query;
                SqlDataReader sqldr = cmd.ExecuteReader();

                // Opened in append mode relative to the service folder set in OnStart; send
                // failures are written here whether or not DebugMode is on.
                sw = new StreamWriter("debugFile.txt", true);

                // Replaced on every pass, so nothing from an earlier pass carries over.
                messages = new List<EasyMailMessage>();
                messageIDs = new List<int>();

                EasyMailMessage mmb;

                while (sqldr.Read())
                {
                    mmb = new EasyMailMessage();
                    
                    // The reader falls back to a case-insensitive name lookup, so "Id" finds the
                    // m.id column and "EnableSSL" finds the enableSsl alias.
                    mmb.MessageId = sqldr["Id"].ToString();
                    mmb.Subject = sqldr["Subject"].ToString();
                    mmb.Body = sqldr["Body"].ToString();
                    mmb.CredentialUserName = sqldr["CredentialUserName"].ToString();
                    mmb.CredentialPassword = sqldr["CredentialPassword"].ToString();
                    mmb.EmailAddress = sqldr["EmailAddresses"].ToString();
                    // SentID is the M_MESSAGES_SENT row id that the per-row update marks later.
                    mmb.MessageSentID = sqldr["SentID"].ToString();
                    mmb.Attachments = sqldr["Attachments"].ToString();
                    mmb.SmtpHost = sqldr["SmtpServer"].ToString();
                    mmb.SmtpPort = sqldr["SmtpPort"].ToString();
                    mmb.SentFromDisplayName = sqldr["DisplayName"].ToString();
                    mmb.SentFromEmailAddress= sqldr["SenderEmailAddress"].ToString();
                    mmb.EnableSSL = sqldr["EnableSSL"].ToString();

                    messages.Add(mmb);

                    // A message with three recipient rows adds three entries to messages but only
                    // one here, so the single Remove after a failed send takes the id out
                    // completely, even when the message's other rows succeed.
                    if (!messageIDs.Contains(Convert.ToInt32(mmb.MessageId)))
                    {
                        messageIDs.Add(Convert.ToInt32(mmb.MessageId));
                    }
                }
                // The reader is closed before any update runs, because the updates share this
                // connection and, without MARS, it can hold only one open reader.
                sqldr.Close();

                foreach (EasyMailMessage msg in messages)
                {
                    // The field has the form "to^cc1|cc2"; any text after a second ^ is ignored.
                    string[] emailAddrs = msg.EmailAddress.Split('^');
                    
                    // An empty address field splits into one empty string, which fails validation.
                    // A row whose To address fails validation is skipped without removing its id,
                    // so its message can still be marked sent below while this row stays unsent.
                    string sendTo = emailAddrs[0];

                    //validate "TO" e-mail address
                    if (isValidEmail(sendTo))
                    {
                        List<string> sendCc = new List<string>();
                        string ccCheck = string.Empty;

                        if (emailAddrs.Length > 1)
                        {
                            string[] ccEmails = emailAddrs[1].Split('|');
                            //exclude duplicated Cc addresses
                            foreach (string email in ccEmails)
                            {
                                if (isValidEmail(email) && email != sendTo && !sendCc.Contains(email))
                                {
                                    sendCc.Add(email);
                                    if (DebugMode)
                                    {
                                        ccCheck += email + ", ";
                                    }
                                }
                            }
                        }

                        List<string> sendAttachments = new List<string>();
                        string attCheck = string.Empty;
                        if (!string.IsNullOrEmpty(msg.Attachments))
                        {
                            // Attachments are file paths separated by |, passed on unchecked, so a
                            // path that cannot be opened fails the send inside Util.
                            string[] attachments = msg.Attachments.Split('|');

                            foreach (string attachment in attachments)
                            {
                                sendAttachments.Add(attachment);
                                if (DebugMode)
                                {
                                    attCheck += attachment + ", ";
                                }
                            }
                        }

                        if (DebugMode)
                        {
                            // Written before the send is tried, so a logged line does not mean the
                            // mail left.
                            sw.WriteLine(string.Format("{0} MessageId: {1} Subject: {2} To: {3} Cc: {4} Attachments {5} ", 
                                DateTime.Now, msg.MessageId, msg.Subject, sendTo, ccCheck, attCheck));
                        }
                        

                        //sending e-mail
                        try
                        {
                            // SendFullEmails rethrows, like the other Util senders, so a failure
                            // can be logged here.
                            Util.SendFullEmails(msg.CredentialUserName,
                                                    msg.CredentialPassword,
                                                    sendTo, 
                                                    sendCc,
                                                    sendAttachments, 
                                                    msg.Subject, 
                                                    msg.Body, 
                                                    msg.SmtpHost,
                                                    msg.SmtpPort,
                                                    msg.SentFromDisplayName,
                                                    msg.SentFromEmailAddress,
                                                    msg.EnableSSL);
                        }
                        catch (Exception ex)
                        {
                            // After a logged send failure the recipient and its message stay
                            // unsent, so the next pass sends them again.
                            sw.WriteLine(string.Format("SendFullEmail Exception:{0} {1}", ex.InnerException, ex.Message));
                            messageIDs.Remove(Convert.ToInt32(msg.MessageId));
                            continue;
                        }

                        //update message sent table - successfully sent
                        try
                        {
                            // Marks only this recipient row through its SentID, on the pass
                            // connection. If the update fails, the row stays unsent and the next
                            // pass sends it again.
                            cmd = new SqlCommand("M_MESSAGES_SENT_UPDATE", conn);
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.Add(new SqlParameter("@ID", msg.MessageSentID));
                            cmd.ExecuteNonQuery();
                        }
                        catch (SqlException ex)
                        {
                            //nothing
                        }
                    }
                }

                //update messages table - all messages sent
                foreach (int messageID in messageIDs)
                {
                    // Each id left here belongs to a message with no failed send in this pass. A
                    // SqlException on one id skips its confirmation, and the loop moves on to the
                    // next id.
                    try
                    {
                        cmd = new SqlCommand("M_MESSAGE_UPDATE", conn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add(new SqlParameter("@messageID", messageID));
                        cmd.ExecuteNonQuery();

                        foreach (EasyMailMessage msg in messages)
                        {
                            // The first row of the message supplies the subject for its
                            // confirmation, and the break after it means each address gets one
                            // confirmation per message.
                            if (msg.MessageId == messageID.ToString())
                            {
                                // Read again for every finished message; a missing key throws
                                // NullReferenceException, which none of the SqlException handlers
                                // catch.
                                string toBeConfirmed = ConfigurationManager.AppSettings["EmailConfirmation_SentFrom"].ToString();

                                string[] addrSplit = toBeConfirmed.Split(',');

                                foreach (string addr in addrSplit)
                                {
                                    if (isValidEmail(addr))
                                    {
                                        string subject = string.Format("Mesajul nr. {0} a fost trimis cu succes! ", messageID);
                                        string body = string.Format("Mesajul nr. {0} cu subiectul \"{1}\" a fost trimis cu succes! ", messageID, msg.Subject);

                                        try
                                        {
                                            // Uses the configured SMTP settings, not the message's
                                            // sender account. A failure is logged, and the
                                            // remaining addresses still receive their
                                            // confirmations.
                                            Util.SendEmail(addr, subject, body);
                                        }
                                        catch (Exception ex)
                                        {
                                            sw.WriteLine(string.Format("SendEmail Exception:{0} {1}", ex.InnerException, ex.Message));
                                        }
                                    }
                                }
                                break;
                            }
                        }
                    }
                    catch (SqlException ex)
                    {
                        //nothing
                    }
                }
            }
            catch (SqlException ex)
            {
                //do nothing, try again at next check time
            }
            finally
            {
                // The finally block runs for every exception type, so the log file and the
                // connection are closed even when a non-SQL error leaves the method.
                if (sw != null)
                {
                    sw.Close();
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Follows the same steps as SendEmails but reads only the sender address. It sends through
        /// Util.SendEmailWithCcAndAttachments, so the SMTP server, account and SSL come from
        /// configuration rather than from N_EMAIL_ADDRESSES.
        /// </summary>
        private void SendEmailsOld()
        {
            bool DebugMode = false;

            if (ConfigurationManager.AppSettings["DebugMode"].ToString() == "1")
            {
                DebugMode = true;
            }

            SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["EasySchool"].ConnectionString);
            StreamWriter sw = null;
            try
            {
                conn.Open();

                // SenderEmail is '' when the sender row has no address, and Util then falls back
                // to the Email_SMTP_SentFrom setting. This query does not join the account table.
                string query = "select ms.id as SentID, m.id, Subject, " +
                    " Body, isnull(ms.MessageAddresses,'') EmailAddresses, " +
                    " case m.senderIsStaff when 0 then isnull(se.Email,'') when 1 then isnull(st.Email,'') else '' end as SenderEmail, " +
                    " isnull(SentAttachments,'') Attachments " +
                    " from M_MESSAGES m " +
                    " left join M_MESSAGES_SENT ms on m.id = ms.MessageId " +
                    " left join N_SENDER_EMAILS se on se.id = m.SenderEmailID and m.senderIsStaff=0 " +
                    " left join N_STAFF st on st.id = m.senderEmailID and m.senderIsStaff=1 " +
                    " where ms.Sent=0 and m.Sent=0";
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = query;
                SqlDataReader sqldr = cmd.ExecuteReader();

                sw = new StreamWriter("debugFile.txt", true);

                messages = new List<EasyMailMessage>();
                messageIDs = new List<int>();

                EasyMailMessage mmb;

                while (sqldr.Read())
                {
                    mmb = new EasyMailMessage();
                    mmb.MessageId = sqldr["Id"].ToString();
                    mmb.Subject = sqldr["Subject"].ToString();
                    mmb.Body = sqldr["Body"].ToString();
                    // Only these seven fields are set; the SMTP and credential fields stay null,
                    // since this path never reads them.
                    mmb.SentFromEmailAddress = sqldr["SenderEmail"].ToString();
                    mmb.EmailAddress = sqldr["EmailAddresses"].ToString();
                    mmb.MessageSentID = sqldr["SentID"].ToString();
                    mmb.Attachments = sqldr["Attachments"].ToString();

                    messages.Add(mmb);

                    if (!messageIDs.Contains(Convert.ToInt32(mmb.MessageId)))
                    {
                        messageIDs.Add(Convert.ToInt32(mmb.MessageId));
                    }
                }
                sqldr.Close();

                foreach (EasyMailMessage msg in messages)
                {
                    string[] emailAddrs = msg.EmailAddress.Split('^');

                    string sendTo = emailAddrs[0];

                    //validate "TO" e-mail address
                    if (isValidEmail(sendTo))
                    {
                        List<string> sendCc = new List<string>();
                        string ccCheck = string.Empty;

                        if (emailAddrs.Length > 1)
                        {
                            string[] ccEmails = emailAddrs[1].Split('|');
                            //exclude duplicated Cc addresses
                            foreach (string email in ccEmails)
                            {
                                if (isValidEmail(email) && email != sendTo && !sendCc.Contains(email))
                                {
                                    sendCc.Add(email);
                                    if (DebugMode)
                                    {
                                        ccCheck += email + ", ";
                                    }
                                }
                            }
                        }

                        List<string> sendAttachments = new List<string>();
                        string attCheck = string.Empty;
                        if (!string.IsNullOrEmpty(msg.Attachments))
                        {
                            string[] attachments = msg.Attachments.Split('|');

                            foreach (string attachment in attachments)
                            {
                                sendAttachments.Add(attachment);
                                if (DebugMode)
                                {
                                    attCheck += attachment + ", ";
                                }
                            }
                        }

                        if (DebugMode)
                        {
                            sw.WriteLine(string.Format("{0} MessageId: {1} Subject: {2} To: {3} Cc: {4} Attachments {5} ",
                                DateTime.Now, msg.MessageId, msg.Subject, sendTo, ccCheck, attCheck));
                        }


                        //sending e-mail
                        try
                        {
                            // The sender address is the only sender input; CC and attachment lists
                            // follow the same rules as in SendEmails.
                            Util.SendEmailWithCcAndAttachments(msg.SentFromEmailAddress, sendTo, sendCc, sendAttachments, msg.Subject, msg.Body);
                        }
                        catch (Exception ex)
                        {
                            sw.WriteLine(string.Format("SendEmailWithCcAndAttachments Exception:{0} {1}", ex.InnerException, ex.Message));
                            messageIDs.Remove(Convert.ToInt32(msg.MessageId));
                            continue;
                        }

                        //update message sent table - successfully sent
                        try
                        {
                            cmd = new SqlCommand("M_MESSAGES_SENT_UPDATE", conn);
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.Add(new SqlParameter("@ID", msg.MessageSentID));
                            cmd.ExecuteNonQuery();
                        }
                        catch (SqlException ex)
                        {
                            //nothing
                        }
                    }
                }

                //update messages table - all messages sent
                foreach (int messageID in messageIDs)
                {
                    try
                    {
                        cmd = new SqlCommand("M_MESSAGE_UPDATE", conn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add(new SqlParameter("@messageID", messageID));
                        cmd.ExecuteNonQuery();

                        foreach (EasyMailMessage msg in messages)
                        {
                            if (msg.MessageId == messageID.ToString())
                            {
                                string toBeConfirmed = ConfigurationManager.AppSettings["EmailConfirmation_SentFrom"].ToString();

                                string[] addrSplit = toBeConfirmed.Split(',');

                                foreach (string addr in addrSplit)
                                {
                                    if (isValidEmail(addr))
                                    {
                                        string subject = string.Format("Mesajul nr. {0} a fost trimis cu succes! ", messageID);
                                        string body = string.Format("Mesajul nr. {0} cu subiectul \"{1}\" a fost trimis cu succes! ", messageID, msg.Subject);

                                        try
                                        {
                                            Util.SendEmail(addr, subject, body);
                                        }
                                        catch (Exception ex)
                                        {
                                            sw.WriteLine(string.Format("SendEmail Exception:{0} {1}", ex.InnerException, ex.Message));
                                        }
                                    }
                                }
                                break;
                            }
                        }
                    }
                    catch (SqlException ex)
                    {
                        //nothing
                    }
                }
            }
            catch (SqlException ex)
            {
                //do nothing, try again at next check time
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Marks one message through M_MESSAGE_UPDATE on a connection of its own, whereas the
        /// passes run the same procedure on the pass connection. A SqlException is swallowed and
        /// the message stays as it was.
        /// </summary>
        private void UpdateMessageTable(string id)
        {
            SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["EasySchool"].ConnectionString);
            try
            {
                conn.Open();

                SqlCommand cmd = new SqlCommand("M_MESSAGE_UPDATE", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                // The id is passed as a string here, while SendEmails passes an int for the same
                // parameter.
                cmd.Parameters.Add(new SqlParameter("@messageID", id));
                cmd.ExecuteNonQuery();
            }
            catch (SqlException ex)
            { 
                //do nothing, try again at next check time
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Same pattern for one recipient row through M_MESSAGES_SENT_UPDATE; a failure leaves the
        /// row unsent.
        /// </summary>
        private void UpdateMessageSentTable(string id)
        {
            SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["EasySchool"].ConnectionString);
            try
            {
                conn.Open();

                SqlCommand cmd = new SqlCommand("M_MESSAGES_SENT_UPDATE", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@ID", id));
                cmd.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                //do nothing, try again at next check time
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Runs the newsletter pass. Each row is one recipient of a queued newsletter and is sent
        /// with the configured SMTP settings and sender, with no CC, no address validation and no
        /// confirmation mail. Each newsletter with no failed send is then marked through
        /// M_NEWSLETTER_UPDATE.
        /// </summary>
        private void SendNewsletters()
        {
            bool DebugMode = false;

            if (ConfigurationManager.AppSettings["DebugMode"].ToString() == "1")
            {
                DebugMode = true;
            }

            SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["EasySchool"].ConnectionString);
            StreamWriter sw = null;
            try
            {
                conn.Open();

                // The template join supplies Header and Footer, each '' when the newsletter has no
                // template. As with messages, ns.Sent=0 keeps only newsletters that still have an
                // unsent recipient row.
                string query = "select ns.id as SentID, n.id, Subject, Body, isnull(ns.EmailAddress,'') EmailAddress , isnull(SentAttachments,'') Attachments, isnull(footer,'') Footer, isnull(Header,'') Header " +
                    " from M_NEWSLETTERS N " +
                    " left join N_NEWSLETTER_TEMPLATES nt on n.TemplateID = nt.ID " +
                    " left join M_NEWSLETTER_SENT ns on n.id = ns.NewsletterID " +
                    " where ns.Sent=0 and n.Sent=0";
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandText = query;
                SqlDataReader sqldr = cmd.ExecuteReader();

                sw = new StreamWriter("debugFile.txt", true);

                newsletters = new List<EasyMailMessage>();
                newsletterIDs = new List<int>();

                EasyMailMessage mmb;

                while (sqldr.Read())
                {
                    mmb = new EasyMailMessage();
                    mmb.MessageId = sqldr["Id"].ToString();
                    mmb.Subject = sqldr["Subject"].ToString();
                    // Header, body and footer are joined with nothing between them: Header
                    // "<div>", Body "Hi" and Footer "</div>" give "<div>Hi</div>", which is sent
                    // as HTML.
                    mmb.Body = string.Format("{0}{1}{2}", sqldr["Header"].ToString(), sqldr["Body"].ToString(), sqldr["Footer"].ToString());
                    // The address is used as read. An empty one makes MailAddress throw in Util,
                    // so the row is logged as a failure and its newsletter stays unmarked.
                    mmb.EmailAddress = sqldr["EmailAddress"].ToString();
                    mmb.MessageSentID = sqldr["SentID"].ToString();
                    mmb.Attachments = sqldr["Attachments"].ToString();

                    newsletters.Add(mmb);

                    // Deduplicated as in the message pass, so one failed row removes its
                    // newsletter id completely.
                    if (!newsletterIDs.Contains(Convert.ToInt32(mmb.MessageId)))
                    {
                        newsletterIDs.Add(Convert.ToInt32(mmb.MessageId));
                    }
                }
                sqldr.Close();


                foreach (EasyMailMessage msg in newsletters)
                {
                    List<string> sendAttachments = new List<string>();
                    string attCheck = string.Empty;
                    if (!string.IsNullOrEmpty(msg.Attachments))
                    {
                        string[] attachments = msg.Attachments.Split('|');

                        foreach (string attachment in attachments)
                        {
                            sendAttachments.Add(attachment);
                            if (DebugMode)
                            {
                                attCheck += attachment + ", ";
                            }
                        }
                    }

                    if (DebugMode)
                    {
                        // Written before the send is tried and shows the raw address field.
                        sw.WriteLine(string.Format("{0} NewsletterId: {1} Subject: {2} To: {3} Attachments: {4} ",
                            DateTime.Now, msg.MessageId, msg.Subject, msg.EmailAddress, attCheck));
                    }


                    //sending e-mail
                    try
                    {
                        Util.SendEmailWithAttachments(msg.EmailAddress, sendAttachments, msg.Subject, msg.Body);
                    }
                    catch (Exception ex)
                    {
                        // The row and its newsletter stay unsent, so the next pass sends them again.
                        sw.WriteLine(string.Format("SendEmailWithAttachments Exception:{0} {1}", ex.InnerException, ex.Message));
                        newsletterIDs.Remove(Convert.ToInt32(msg.MessageId));
                        continue;
                    }

                    //update newsletter sent table - successfully sent
                    try
                    {
                        // Marks this recipient row; a SqlException is ignored and the row is left
                        // for the next pass.
                        cmd = new SqlCommand("M_NEWSLETTER_SENT_UPDATE", conn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add(new SqlParameter("@ID", msg.MessageSentID));
                        cmd.ExecuteNonQuery();
                    }
                    catch (SqlException ex)
                    {
                        //nothing
                    }
                }

                //update newsletters table - all newsletters sent
                foreach (int newsletterID in newsletterIDs)
                {
                    try
                    {
                        // Runs for every newsletter id that no failed send removed.
                        cmd = new SqlCommand("M_NEWSLETTER_UPDATE", conn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add(new SqlParameter("@newsletterID", newsletterID));
                        cmd.ExecuteNonQuery();
                    }
                    catch (SqlException ex)
                    {
                        //nothing
                    }
                }
            }
            catch (SqlException ex)
            {
                //do nothing, try again at next check time
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Standalone form of the newsletter update that the pass runs inline; it opens and closes
        /// its own connection and swallows any SqlException.
        /// </summary>
        private void UpdateNewsletterTable(string id)
        {
            SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["EasySchool"].ConnectionString);
            try
            {
                conn.Open();

                SqlCommand cmd = new SqlCommand("M_NEWSLETTER_UPDATE", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@newsletterID", id));
                cmd.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                //do nothing, try again at next check time
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Same as UpdateNewsletterTable, for one recipient row through M_NEWSLETTER_SENT_UPDATE.
        /// </summary>
        private void UpdateNewsletterSentTable(string id)
        {
            SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["EasySchool"].ConnectionString);
            try
            {
                conn.Open();

                SqlCommand cmd = new SqlCommand("M_NEWSLETTER_SENT_UPDATE", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new SqlParameter("@ID", id));
                cmd.ExecuteNonQuery();
            }
            catch (SqlException ex)
            {
                //do nothing, try again at next check time
            }
            finally
            {
                conn.Close();
            }
        }

        private bool isValidEmail(string inputEmail)
        {
            string pattern = @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,}|[0-9]{1,3})(\]?)$";

            Regex re = new Regex(pattern);

            if (re.IsMatch(inputEmail))
                return (true);
            return (false);
        }
    }
}
