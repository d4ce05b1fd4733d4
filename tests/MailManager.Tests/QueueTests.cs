/*
 * Checks how Server.SendToOutBox turns a Data object into rows in mail_header, mail_recipient and
 * mail_attachment, plus a copy of each attachment on disk. It also checks that incomplete input is
 * refused with a message instead of an exception, and that blank parts are filled from a
 * mail_template row. Each test first empties the tables through Db.Clear, so the asserted row
 * lists hold only what that test queued. NewMail builds the input that ServiceTests also queues.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MailManager.MailBox;
using Npgsql;
using Xunit;

namespace MailManager.Tests
{
    public class QueueTests
    {
        /// <summary>
        /// Builds a pending mail with one TO recipient per address given. With no addresses, To is
        /// an empty list rather than null, which is the case the refusal test uses.
        /// </summary>
        public static Data NewMail(params string[] to)
        {
            // The Date string is what the first test reads back from the header's creation_date
            // column.
            Data data = new Data { CreatedBy = 1, Date = "11-Dec-2026" };
            data.Mail = new Mail { From = "sender@example.com", Subject = "Report", Body = "<p>Report</p>", Status = "Pending" };
            data.Mail.To = to.Select(address => new Recipient.Data { EMail = address }).ToList();
            return data;
        }

        [Fact]
        public void SendToOutBox_SavesHeaderRecipientsAndAttachment()
        {
            Db.Clear();
            Data data = NewMail("to@example.com");
            data.Mail.CC = new List<Recipient.Data> { new Recipient.Data { EMail = "cc@example.com" } };
            data.Mail.attachmentList = new List<Attachment> { new Attachment { Name = "report.txt", Content = Encoding.ASCII.GetBytes("report") } };

            Assert.Equal("Mail saved in outbox.", new Server(data).SendToOutBox());

            Assert.Equal("sender@example.com,Report,<p>Report</p>,2026-12-11", Db.Rows("SELECT from_email_id, subject, message_body, to_char(creation_date, 'YYYY-MM-DD') FROM mail_header"));
            // Each recipient row gets TO or CC from the list it came from, and its status in upper
            // case although the mail was built with Pending. Ordering by recipientsid shows the TO
            // row is written before the CC row.
            Assert.Equal("to@example.com,TO,PENDING|cc@example.com,CC,PENDING",
                Db.Rows("SELECT recipients_mailid, recipient_type, r.status FROM mail_recipient r JOIN mail_header h USING (email_header_id) ORDER BY recipientsid"));
            Assert.Equal("report.txt,report", Db.Rows("SELECT attachment_name, convert_from(attached_content, 'UTF8') FROM mail_attachment JOIN mail_header USING (email_header_id)"));
            // Besides its bytes in mail_attachment, the attachment is written under the
            // Attachments folder by its Name.
            Assert.Equal("report", File.ReadAllText("/tmp/MailManager/Attachments/report.txt"));
        }

        [Fact]
        public void SendToOutBox_RefusesMailWithoutDataOrRecipients()
        {
            Db.Clear();

            Assert.Equal("Please pass the valid information to send mail.", new Server(null).SendToOutBox());
            // Empty recipient lists are refused before anything is written, so the header count
            // that follows stays zero.
            Assert.Equal("No recipient added", new Server(NewMail()).SendToOutBox());
            Assert.Equal("0", Db.Rows("SELECT count(*) FROM mail_header"));

            // Both closed their connection: none of the tests' connections is left once the pool lets go of the idle ones.
            NpgsqlConnection.ClearAllPools();
            // The wait gives the server time to drop the backends of the connections the pools
            // just released before they are counted.
            Thread.Sleep(200);
            // Only connections named MailManager.Tests are counted, and the backend running this
            // query is excluded.
            Assert.Equal("0", Db.Rows("SELECT count(*) FROM pg_stat_activity WHERE application_name = 'MailManager.Tests' AND pid <> pg_backend_pid()"));
        }

        [Fact]
        public void SendToOutBox_AttachmentOutsideTheFolder_LogsErrorAndFails()
        {
            Db.Clear();
            Data data = NewMail("to@example.com");
            // The name steps out of the Attachments folder. The test expects the whole save to
            // fail, an error row under the SaveInQueue method name, and no file at the resolved
            // path.
            data.Mail.attachmentList = new List<Attachment> { new Attachment { Name = "../escape.txt", Content = new byte[] { 1 } } };

            Assert.Equal("Unable to save mail to outbox", new Server(data).SendToOutBox());

            // StartsWith is used because the error description can carry more text after the
            // message.
            Assert.StartsWith("SaveInQueue,Attachment name is not valid: ../escape.txt", Db.Rows("SELECT method_name, err_desc FROM sec_app_err_instance"));
            Assert.False(File.Exists("/tmp/MailManager/escape.txt"));
        }

        [Fact]
        public void SendToOutBox_TakesMissingPartsFromTheTemplate()
        {
            Db.Clear();
            // The positional insert relies on mail_template's column order. The row gives a
            // sender, a TO list split on both ';' and ',', one CC address, a subject and a body
            // with << NAME >> and << TABLE >> placeholders.
            Db.Query("INSERT INTO mail_template VALUES ('WELCOME', 'HTML', 'noreply@example.com', 'a@example.com;b@example.com,c@example.com', 'd@example.com', 'Welcome', '<p>Hello << NAME >></p><< TABLE >>')");
            Data data = new Data { CreatedBy = 1, Date = "11-Dec-2026" };
            data.Mail = new Mail { Template = new Template { TemplateId = "WELCOME", Type = "HTML" } };
            Server server = new Server(data);
            // The composer's parameter map supplies the value for << NAME >>. Its dataTable is
            // rendered in place of << TABLE >> as an HTML table: a header row of column names,
            // then one row per data row.
            server.composer.parameter = new Dictionary<string, string> { { "NAME", "Ann" } };
            server.composer.dataTable = new DataTable();
            server.composer.dataTable.Columns.Add("Item");
            server.composer.dataTable.Rows.Add("Book");

            Assert.Equal("Mail saved in outbox.", server.SendToOutBox());

            // The expected body pins the exact table markup, including the double space before
            // style and the trailing <br/>.
            Assert.Equal("noreply@example.com,Welcome,<p>Hello Ann</p><table border=1 cellpadding=5  style='border-collapse:collapse;'><tr><th style='font:bold'>Item</th></tr><tr><td>Book</td></tr></table><br/>",
                Db.Rows("SELECT from_email_id, subject, message_body FROM mail_header"));
            // Four recipients come back: the three TO addresses from both separators, then the CC
            // address.
            Assert.Equal("a@example.com,TO|b@example.com,TO|c@example.com,TO|d@example.com,CC",
                Db.Rows("SELECT recipients_mailid, recipient_type FROM mail_recipient ORDER BY recipientsid"));
        }
    }
}
