/*
 * Covers the sending side of the queue. A mail with two recipients and a text attachment is queued
 * through SendToOutBox; Server then either sends it to a local SMTP server started for the test,
 * or, with none listening, marks each recipient FAILED with a reason. Success is read back from
 * the mail_recipient status and failure_message, from what the SMTP server printed, and from the
 * day's log file. QueueMailWithAttachment empties the tables and queues the same mail for both
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MailManager.MailBox;
using Xunit;

namespace MailManager.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The service writes one log file per day, named by the current date as ddMMyyyy.
        /// </summary>
        private static readonly string LogFile = "/tmp/MailManager/Logs/MailManagerLog" + DateTime.Now.ToString("ddMMyyyy") + ".txt";

        private static string QueueMailWithAttachment()
        {
            Db.Clear();
            Data data = QueueTests.NewMail("to@example.com", "other@example.com");
            data.Mail.attachmentList = new List<Attachment> { new Attachment { Name = "invoice.txt", Content = Encoding.ASCII.GetBytes("invoice") } };
            return new Server(data).SendToOutBox();
        }

        private static string Statuses()
        {
            // Each recipient row as its status and failure message; an empty message leaves just
            // the trailing comma, as in SUCCESS,.
            return Db.Rows("SELECT status, failure_message FROM mail_recipient ORDER BY recipientsid");
        }

        /// <summary>
        /// Starts Debian's aiosmtpd on the port the tests' mailSettings name; it prints each mail it receives.
        /// </summary>
        private static Process StartSmtpServer(StringBuilder received)
        {
            ProcessStartInfo info = new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:2526")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Unbuffered output lets each received mail reach the OutputDataReceived handler while
            // the process runs, not only when it exits.
            info.EnvironmentVariables["PYTHONUNBUFFERED"] = "1";
            Process smtp = Process.Start(info);
            // Output lines arrive on another thread, so appends are locked on the builder.
            smtp.OutputDataReceived += (sender, e) => { lock (received) { received.AppendLine(e.Data); } };
            smtp.BeginOutputReadLine();
            // Waits up to about ten seconds (100 tries, 100 ms apart) for the port to accept a
            // connection. If it never does, the loop just ends and the test goes on.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 2526).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return smtp;
        }

        [Fact]
        public void Start_SendsTheQueueOverSmtpAndLogsIt()
        {
            Assert.Equal("Mail saved in outbox.", QueueMailWithAttachment());
            // Before sending, the pending queue returns the mail with both recipients in order and
            // the attachment's content.
            Mail queued = new Server().GetQueueStatus("PENDING").Single();
            Assert.Equal(new[] { "to@example.com", "other@example.com" }, queued.To.Select(r => r.EMail));
            Assert.Equal("invoice", Encoding.ASCII.GetString(queued.attachmentList.Single().Content));

            StringBuilder received = new StringBuilder();
            Process smtp = StartSmtpServer(received);
            // The log may already hold earlier runs from the same day, so its current length marks
            // where this run's lines begin.
            long logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            try
            {
                Server server = new Server();
                server.Start();
                // Polls up to 200 times, 100 ms apart, until both recipients read SUCCESS, since
                // the Server's timer sends in the background.
                for (int i = 0; i < 200 && Statuses() != "SUCCESS,|SUCCESS,"; i++)
                {
                    Thread.Sleep(100);
                }
                // Keeps server reachable until polling ends, so the collector cannot reclaim it
                // and its timer while the mail is still being sent.
                GC.KeepAlive(server);
            }
            finally
            {
                smtp.Kill();
                smtp.WaitForExit();
            }

            Assert.Equal("SUCCESS,|SUCCESS,", Statuses());
            Assert.Contains("Subject: Report", received.ToString());
            Assert.Contains("invoice.txt", received.ToString());
            Assert.Contains("aW52b2ljZQ==", received.ToString());
            // FileShare.ReadWrite lets the log be read while the service may still hold it open
            // for writing.
            using (FileStream log = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                log.Seek(logStart, SeekOrigin.Begin);
                // One mail with two recipients counts as 1 out of 1.
                Assert.Contains("Successfully sent 1 out of 1 mails", new StreamReader(log).ReadToEnd());
            }
            Assert.Empty(new Server().GetQueueStatus("PENDING"));
        }

        [Fact]
        public void Process_WithNoSmtpServer_FailsEachRecipientWithTheReason()
        {
            QueueMailWithAttachment();
            Server server = new Server();

            // Nothing listens on the configured port here, so the send fails for every recipient.
            server.Process("PENDING");

            // The attachment file was let go at once: it can be written again.
            File.WriteAllText("/tmp/MailManager/Attachments/invoice.txt", "invoice");
            Assert.Matches("^FAILED,.+[|]FAILED,.+$", Statuses());
            // The failure report returns the failed mail with its recipients; the first To is the
            // first address queued.
            Assert.Equal("to@example.com", server.GetFailureReport().Single().To.First().EMail);

            // A From that is no address fails the recipients too, and does not leave them PENDING.
            Db.Clear();
            Data data = QueueTests.NewMail("to@example.com");
            data.Mail.From = "sender";
            new Server(data).SendToOutBox();
            server.Process("PENDING");
            Assert.Matches("^FAILED,.+$", Statuses());
        }
    }
}
