/*
 * Posts to the SendEmail control as a browser would. Each request carries back the hidden fields
 * of the last response plus the control's field and button names, so every step depends on the
 * page the previous one returned. Send queues a mail and finds its header id in the database by
 * its unique subject. Upload and Delete drive the attachment grid, where the tests check
 * duplicates, disallowed file types, download, serial numbers and what is saved with the mail.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace MailManager.Tests
{
    /// <summary>
    /// Drives the SendEmail control in the example site (run.sh starts it) as a browser posts its form.
    /// </summary>
    public class WebTests
    {
        private static readonly string SiteUrl = ConfigurationManager.AppSettings["SiteUrl"];
        private readonly HttpClient client = new HttpClient();
        /// <summary>
        /// The last response body. Form, Delete and the assertions read it, and each Post replaces
        /// it.
        /// </summary>
        private string page;

        private Dictionary<string, string> Form()
        {
            // Every hidden input, such as __VIEWSTATE, becomes a form field with its value
            // HTML-decoded, as a postback needs. Two hidden inputs sharing one name would make
            // ToDictionary throw.
            return Regex.Matches(page, "<input[^>]*type=\"hidden\"[^>]*>").Cast<Match>().ToDictionary(
                input => Regex.Match(input.Value, "name=\"([^\"]*)\"").Groups[1].Value,
                input => WebUtility.HtmlDecode(Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value));
        }

        private async Task Post(Dictionary<string, string> form, string fileName = null, string fileText = null)
        {
            MultipartFormDataContent content = new MultipartFormDataContent();
            foreach (KeyValuePair<string, string> field in form)
            {
                content.Add(new StringContent(field.Value), field.Key);
            }
            if (fileName != null)
            {
                // The file part uses the upload control's field name and the given file name, so
                // the server sees an uploaded file.
                content.Add(new ByteArrayContent(Encoding.ASCII.GetBytes(fileText)), "SendEmail1$flAttachments", fileName);
            }
            HttpResponseMessage response = await client.PostAsync(SiteUrl, content);
            page = await response.Content.ReadAsStringAsync();
            // On a failed status, the page body becomes the assertion message.
            Assert.True(response.IsSuccessStatusCode, page);
        }

        private async Task Upload(string fileName, string fileText)
        {
            Dictionary<string, string> form = Form();
            // Sending the button's name and value is what makes the postback run the upload
            // button's handler.
            form["SendEmail1$btnUpload"] = "Upload";
            await Post(form, fileName, fileText);
        }

        private async Task Delete(string fileName)
        {
            Dictionary<string, string> form = Form();
            // Takes the first delete link after the span that shows the file name and posts it as
            // __EVENTTARGET, as a LinkButton's script postback does. The lazy match keeps it from
            // reaching a later row's link.
            form["__EVENTTARGET"] = Regex.Match(page, fileName + @"</span>[\s\S]*?(SendEmail1\$gvFileUpload\$ctl\d+\$lnkDelete)").Groups[1].Value;
            await Post(form);
        }

        private async Task<string> Send(string subject, string to = "first@example.com,second@example.com,")
        {
            Dictionary<string, string> form = Form();
            form["SendEmail1$txtFromAddrress"] = "sender@example.com";
            form["SendEmail1$txtToAddress"] = to;
            form["SendEmail1$txtCC"] = "";
            form["SendEmail1$txtSubject"] = subject;
            form["SendEmail1$txtMessage"] = "Hello";
            form["SendEmail1$btnEmailToParty"] = "Send";
            await Post(form);
            // Subjects are fresh GUIDs, so header rows with this subject come only from this post.
            // An empty result means nothing was queued.
            return Db.Rows("SELECT email_header_id FROM mail_header WHERE subject = '" + subject + "'");
        }

        [Fact]
        public async Task Send_QueuesTheMailFromTheFields()
        {
            page = await client.GetStringAsync(SiteUrl);
            string subject = Guid.NewGuid().ToString();

            // A To field of only ',' yields no address, so the page reports no recipient and
            // nothing is queued.
            Assert.Equal("", await Send(subject, ","));
            Assert.Contains(">No recipient added</span>", page);
            // The trailing comma in the default To list adds no empty recipient: exactly two TO
            // rows follow.
            string id = await Send(subject);

            Assert.Contains(">Success</span>", page);
            Assert.Equal("first@example.com,TO|second@example.com,TO", Db.Rows(
                "SELECT recipients_mailid, recipient_type FROM mail_recipient WHERE email_header_id = " + id + " ORDER BY recipientsid"));
        }

        [Fact]
        public async Task Upload_ListsTheFileAndSendsItWithTheMail()
        {
            page = await client.GetStringAsync(SiteUrl);
            Dictionary<string, string> form = Form();
            // The image button's click coordinates mark it as the control that posted; that
            // postback shows the file upload field.
            form["SendEmail1$imgFileAttach1.x"] = "1";
            form["SendEmail1$imgFileAttach1.y"] = "1";
            await Post(form);
            Assert.Contains("SendEmail1$flAttachments", page);

            await Upload("notes.txt", "notes for the mail");
            // The grid shows the size in bytes with one decimal: 'notes for the mail' is 18 bytes.
            Assert.Contains("<td>18.0 bytes</td>", page);
            await Upload("notes.txt", "notes again");
            Assert.Contains("alert('This file you have already in attachment.')", page);
            // The second upload under the same name is refused, so the grid still has a single
            // 18-byte row.
            Assert.Single(Regex.Matches(page, "<td>18.0 bytes</td>").Cast<Match>());

            // Follows the grid's download link and expects the first upload's content, not the
            // refused one.
            string link = WebUtility.HtmlDecode(Regex.Match(page, "href=\"(/MailManagement/Download.ashx[^\"]*)\"").Groups[1].Value);
            Assert.Equal("notes for the mail", await client.GetStringAsync(new Uri(new Uri(SiteUrl), link)));

            await Upload("shell.aspx", "<%@ Page Language=\"C#\" %>");
            Assert.Contains("alert('This file type is not allowed in attachment.')", page);
            // The .aspx upload is refused and never listed.
            Assert.DoesNotContain("shell.aspx", page);

            // Deleting an earlier row leaves no serial number twice, so Delete removes its own row.
            await Upload("extra.txt", "extra");
            await Delete("notes.txt");
            await Upload("last.txt", "last");
            await Delete("last.txt");
            Assert.DoesNotContain("last.txt", page);
            Assert.Contains(">extra.txt</span>", page);

            string id = await Send(Guid.NewGuid().ToString());

            // Only extra.txt, still listed when Send ran, is saved with the mail.
            Assert.Equal("extra.txt,extra", Db.Rows(
                "SELECT attachment_name, convert_from(attached_content, 'UTF8') FROM mail_attachment WHERE email_header_id = " + id));

            // The next mail starts its attachments from the first serial number again.
            await Upload("next.txt", "next");
            Assert.Contains("lblSno_0\">2</span>", page);
        }
    }
}
