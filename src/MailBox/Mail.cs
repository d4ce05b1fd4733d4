/*
 * Holds one e-mail as plain settable properties: sender, To, CC and BCC recipient lists, subject,
 * body, status text, a Template and attachments; nothing here checks or fills them.
 */
using System.Transactions;
using System.Data.Common;
using System.Collections.Generic;

namespace MailManager.MailBox
{
   public class Mail
    {
       public long Id { get; set; }
        public string From{ get; set; }

        public List<Recipient.Data> To { get; set; }
        public List<Recipient.Data> CC { get; set; }
        public List<Recipient.Data> BCC { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Status { get; set; }
        public Template Template{ get; set; }
       public List<MailManager.MailBox.Attachment> attachmentList { get; set; }
    }
}
