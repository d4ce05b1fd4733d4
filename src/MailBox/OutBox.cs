/*
 * Base for outgoing senders: callers set Mail, may call Validate, which returns "No recipient
 * added" when To, CC and BCC are all null or empty, and then call Send.
 */
using System.Net.Mail;
using System.Data.Common;
using System.Collections.Generic;

namespace MailManager.MailBox
{
    public abstract class OutBox
    {
        public Mail Mail { get; set; }

        public abstract List<Recipient.Data> Send();

        public string Validate()
        {
            if ((Mail.To == null || Mail.To.Count == 0) && (Mail.CC == null || Mail.CC.Count == 0) && (Mail.BCC == null || Mail.BCC.Count == 0))
            {
                return "No recipient added";
            }
            return string.Empty;
        }


    }
}
