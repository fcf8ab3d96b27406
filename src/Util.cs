/*
 * Sends HTML mail through System.Net.Mail. Five senders take the SMTP host, port and credentials
 * from the application's mail settings, and four of them use the Email_SMTP_SentFrom app setting
 * as the From address, either always or when the sender passed in is empty. SendFullEmails instead
 * receives the server, port, account, SSL flag and sender with each call. Recipients and CC
 * entries go through MailAddress and attachments are opened from file paths, so a malformed
 * address or a missing file throws to the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Configuration;
using System.Net;

namespace EasySchoolMailService
{
    /// <summary>
    /// Holds only static helpers; each call builds its own message and SmtpClient.
    /// </summary>
    public class Util
    {
        /// <summary>
        /// SendEmail and the next three senders build SmtpClient with no arguments, so the host,
        /// port and credentials come from the application's mailSettings configuration. Like
        /// SendFullEmails, they pass every exception on to the caller.
        /// </summary>
        public static void SendEmail(string sentTo, string subject, string body)
        {
            try
            {
                string sentFrom = ConfigurationManager.AppSettings["Email_SMTP_SentFrom"].ToString();

                MailMessage mail = new MailMessage(
                    new MailAddress(sentFrom),
                    new MailAddress(sentTo));

                mail.Subject = subject;

                mail.IsBodyHtml = true;
                mail.Body = body;

                SmtpClient smtp = new SmtpClient();
                smtp.Send(mail);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// The sender is used as given, with no fallback to the app setting, so an empty or null
        /// sentFrom makes the MailAddress constructor throw.
        /// </summary>
        public static void SendEmailWithSender(string sentFrom, string sentTo, string subject, string body)
        {
            try
            {
                MailMessage mail = new MailMessage(
                    new MailAddress(sentFrom),
                    new MailAddress(sentTo));

                mail.Subject = subject;

                mail.IsBodyHtml = true;
                mail.Body = body;

                SmtpClient smtp = new SmtpClient();
                smtp.Send(mail);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public static void SendEmailWithCc(string sentFrom, string sentTo, List<string> sendCC, string subject, string body)
        {
            try
            {
                if (string.IsNullOrEmpty(sentFrom))
                {
                    sentFrom = ConfigurationManager.AppSettings["Email_SMTP_SentFrom"].ToString();
                }
                
                MailMessage mail = new MailMessage(
                    new MailAddress(sentFrom),
                    new MailAddress(sentTo));

                mail.Subject = subject;

                mail.IsBodyHtml = true;
                mail.Body = body;
                // Each CC entry is parsed by MailAddress, so one malformed entry throws and
                // nothing is sent.
                foreach (string cc in sendCC)
                {
                    mail.CC.Add(new MailAddress(cc));
                }
    
                SmtpClient smtp = new SmtpClient();
                smtp.Send(mail);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public static void SendEmailWithAttachments(string sentTo, List<string> attachments, string subject, string body)
        {
            try
            {
                string sentFrom = ConfigurationManager.AppSettings["Email_SMTP_SentFrom"].ToString();

                // The using block disposes the message after Send, which also disposes its
                // attachments and closes their files.
                using (MailMessage mail = new MailMessage(
                    new MailAddress(sentFrom),
                    new MailAddress(sentTo)))
                {
                    mail.Subject = subject;

                    mail.IsBodyHtml = true;
                    mail.Body = body;
                
                    foreach (string attachment in attachments)
                    {
                        // Each entry is a file path that Attachment opens at once, so a missing
                        // path throws before any send is tried.
                        mail.Attachments.Add(new Attachment(attachment));
                    }

                    SmtpClient smtp = new SmtpClient();
                    smtp.Send(mail);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public static void SendEmailWithCcAndAttachments(string sentFrom, string sentTo, List<string> sendCC, List<string> attachments, string subject, string body)
        {
            try
            {
                // SendEmailsOld's query returns '' for a sender with no address, which lands here
                // and switches to the configured sender.
                if (string.IsNullOrEmpty(sentFrom))
                {
                    sentFrom = ConfigurationManager.AppSettings["Email_SMTP_SentFrom"].ToString();
                }

                using (MailMessage mail = new MailMessage(
                    new MailAddress(sentFrom),
                    new MailAddress(sentTo)))
                {
                    mail.Subject = subject;

                    mail.IsBodyHtml = true;
                    mail.Body = body;

                    foreach (string cc in sendCC)
                    {
                        mail.CC.Add(new MailAddress(cc));
                    }

                    foreach (string attachment in attachments)
                    {
                        mail.Attachments.Add(new Attachment(attachment));
                    }

                    SmtpClient smtp = new SmtpClient();
                    smtp.Send(mail);
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public static void SendFullEmails(string credentialUserName, string credentialPassword, string sentTo, List<string> sendCC, List<string> attachments, string subject, string body, string smtpHost, string smtpPort, string fromDisplayName, string fromEmailAddress, string enableSSL)
        {
            try
            {
                // The From address carries the display name from the sender account row; an empty
                // fromEmailAddress makes MailAddress throw, and SendEmails logs that as a failed
                // send.
                using (MailMessage mail = new MailMessage(
                    new MailAddress(fromEmailAddress, fromDisplayName),
                    new MailAddress(sentTo)))
                {
                    mail.Subject = subject;

                    mail.IsBodyHtml = true;
                    mail.Body = body;

                    foreach (string cc in sendCC)
                    {
                        mail.CC.Add(new MailAddress(cc));
                    }

                    foreach (string attachment in attachments)
                    {
                        mail.Attachments.Add(new Attachment(attachment));
                    }

                    SmtpClient smtp = new SmtpClient(smtpHost);
                    // The port arrives as text: "587" becomes 587, while an empty string throws
                    // FormatException.
                    smtp.Port = Convert.ToInt32(smtpPort);
                    smtp.Credentials = new NetworkCredential(credentialUserName, credentialPassword);
                    // Only the exact text "1" enables SSL. SendEmails casts the bit column to int,
                    // so its ToString gives "1" or "0", and a null column gives an empty string,
                    // which leaves SSL off.
                    if (enableSSL == "1")
                    {
                        smtp.EnableSsl = true;
                    }
                    else
                    {
                        smtp.EnableSsl = false;
                    }
                
                    smtp.Send(mail);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
