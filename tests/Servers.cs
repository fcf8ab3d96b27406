/*
 * Runs the SQL endpoint and the SMTP receiver that the mail tests talk to as python3 child
 * processes, on ports read from the tests' configuration. The database lives in a per-fixture temp
 * folder and the receiver writes each mail there as a file. Helpers add rows, read Sent flags and
 * list the mails received for an address. Service exposes the real service's protected start and
 * private timer handlers to tests, and disposing it stops its timers so they raise no further
 * passes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace EasySchoolMailService.Tests
{
    /// <summary>
    /// The SQL Server stand-in from stubs/ on a new SQLite file with sql/EasySchool.sql, and
    /// aiosmtpd writing a Maildir, on the ports of the tests' App.config.
    /// </summary>
    public class Servers : IDisposable
    {
        /// <summary>
        /// The data source has the form host,port; for example "host,14330" yields 14330.
        /// </summary>
        public readonly int SqlPort = int.Parse(new SqlConnectionStringBuilder(ConnectionString).DataSource.Split(',')[1]);
        /// <summary>
        /// The parameterless SmtpClient reads the mail settings from App.config, so the receiver
        /// listens on the port the service sends to.
        /// </summary>
        public readonly int SmtpPort = new SmtpClient().Port;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "easyschool-tests-" + Guid.NewGuid().ToString("N"));
        private string root = AppDomain.CurrentDomain.BaseDirectory;
        private Process sql, smtp;

        public static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["EasySchool"].ConnectionString; }
        }

        public Servers()
        {
            // Walks up from the output folder until it finds the one holding stubs. TrimEnd is
            // needed because GetDirectoryName of a path ending in '/' returns that same path,
            // which would loop forever.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            Directory.CreateDirectory(Folder);
            StartSql();
            // The Mailbox handler writes a Maildir under Folder/mail; MailsTo reads its new
            // subfolder.
            smtp = Start("-m aiosmtpd -n -l 127.0.0.1:" + SmtpPort + " -c aiosmtpd.handlers.Mailbox " + Path.Combine(Folder, "mail"), SmtpPort);
        }

        public void StartSql()
        {
            sql = Start(string.Format("{0}/stubs/sqlserver.py {1} {2}/easyschool.sqlite {0}/sql/EasySchool.sql", root, SqlPort, Folder), SqlPort);
            // Drops pooled connections to a killed server, so the next Open makes a fresh
            // connection.
            SqlConnection.ClearAllPools();
        }

        public void StopSql()
        {
            sql.Kill();
            // Waiting for the exit frees the port before StartSql runs again.
            sql.WaitForExit();
        }

        private static Process Start(string arguments, int port)
        {
            Process process = Process.Start(new ProcessStartInfo("/usr/bin/python3", arguments) { UseShellExecute = false });
            // Tries the port about every 100 ms; once tries reaches 100 the filter stops matching
            // and the SocketException propagates.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return process;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>Runs one statement with @p0, @p1... and returns the first value it selects.</summary>
        public object Sql(string statement, params object[] values)
        {
            using (var conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                var cmd = new SqlCommand(statement, conn);
                for (int i = 0; i < values.Length; i++)
                {
                    // Parameters are named @p0, @p1 and so on in order, which Insert relies on.
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                }
                return cmd.ExecuteScalar();
            }
        }

        public int Insert(string table, string columns, params object[] values)
        {
            string names = string.Join(", ", values.Select((v, i) => "@p" + i));
            // With two values the list is "@p0, @p1". max(ID) stands for the new row's ID only as
            // long as IDs grow and nothing else inserts at the same time.
            return Convert.ToInt32(Sql(string.Format("insert into {0} ({1}) values ({2}); select max(ID) from {0}", table, columns, names), values));
        }

        public bool Sent(string table, int id)
        {
            // With no matching row the scalar is null, which Convert.ToInt32 turns into 0, so the
            // result is false.
            return Convert.ToInt32(Sql("select Sent from " + table + " where ID = @p0", id)) == 1;
        }

        /// <summary>Waits up to ten seconds for the service's passes, which run off the caller's thread.</summary>
        public void Until(Func<bool> condition)
        {
            // Returns silently on timeout, so callers assert the condition again afterwards.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>The raw text of each mail the receiver took for this address.</summary>
        public List<string> MailsTo(string address)
        {
            string folder = Path.Combine(Folder, "mail", "new");
            // X-RcptTo lists the envelope recipients, so Cc addresses match too; Substring(9)
            // skips the header name, and Trim strips spaces and '\r'.
            return !Directory.Exists(folder) ? new List<string>() : Directory.GetFiles(folder).Select(File.ReadAllText)
                .Where(m => m.Split('\n').Any(l => l.StartsWith("X-RcptTo:") && l.Substring(9).Split(',').Any(a => a.Trim() == address))).ToList();
        }

        public void Dispose()
        {
            StopSql();
            smtp.Kill();
            // The recursive delete removes the database file, the received mails and any
            // attachments that tests created.
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>The service as the host runs it; disposing stops its timers.</summary>
    public class Service : EasySchoolMailService
    {
        public Service Start()
        {
            OnStart(new string[0]);
            return this;
        }

        /// <summary>Raises a timer's Elapsed handler on the calling thread.</summary>
        public void Elapse(string handler)
        {
            // The handlers are private to the base type, so they are looked up there; both
            // arguments are null.
            typeof(EasySchoolMailService).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { null, null });
        }

        protected override void Dispose(bool disposing)
        {
            foreach (string name in new[] { "emailTimer", "newsletterTimer" })
            {
                // A field may be null, as in the test that never calls Start.
                var timer = (System.Timers.Timer)typeof(EasySchoolMailService).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
                if (timer != null)
                {
                    timer.Stop();
                }
            }
            base.Dispose(disposing);
        }
    }
}
