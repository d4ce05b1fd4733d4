/*
 * Sends an OutBox's Mail over SMTP as an HTML message, with attachment files and a timeout taken
 * from configuration. Send gathers every To, CC and BCC recipient into the list it returns. Its
 * catch blocks write a FailedReason onto the affected entries and log the exception instead of
 * rethrowing, so callers learn of failures only from that list.
 */
using System;
using System.Net.Mail;
using System.Transactions;
using System.Data.Common;
using System.Configuration;
using System.Collections.Generic;

namespace MailManager.MailBox
{
     public class Smtp : OutBox
    {
        public override List<Recipient.Data> Send()
        {
            // Holds the same Recipient.Data objects as the Mail lists, in To, CC, BCC order, so a
            // FailedReason set below is visible through Mail as well.
            List<Recipient.Data> recipients = new List<Recipient.Data>();
            MailMessage mailMessage = new MailMessage();
            // Stays null until the client is built, which is why finally checks it before
            // disposing.
            SmtpClient smtp = null;
            try
            {
                mailMessage.Subject = Mail.Subject;
                mailMessage.Body = Mail.Body;

                foreach (MailManager.Recipient.Data data in Mail.To)
                {
                    recipients.Add(data);
                    mailMessage.To.Add(data.EMail);

                }
                foreach (MailManager.Recipient.Data data in Mail.CC)
                {
                    recipients.Add(data);
                    mailMessage.CC.Add(data.EMail);

                }
                foreach (MailManager.Recipient.Data data in Mail.BCC)
                {
                    recipients.Add(data);
                    mailMessage.Bcc.Add(data.EMail);

                }
                //the recipients are listed first, so that a From which is no address fails each of them
                mailMessage.From = new MailAddress(Mail.From);

                foreach (Attachment attachment in Mail.attachmentList)
                {
                    string path = ConfigurationManager.AppSettings["Attachments"].ToString();
                    path = path + attachment.Name;
                    // A doubled backslash collapses to one, so D:\Mail\ plus a.pdf gives
                    // D:\Mail\a.pdf, and D:\Mail\\ plus a.pdf gives the same path.
                    path = path.Replace("\\\\", "\\");
                    System.Net.Mail.Attachment item = new System.Net.Mail.Attachment(path);
                    mailMessage.Attachments.Add(item);
                }
                // The parameterless SmtpClient takes its host and port from the application's mail
                // settings; only the delivery method and the timeout are set here.
                smtp = new SmtpClient();
                smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                mailMessage.IsBodyHtml = true;

                string TimeOutSMTP = ConfigurationManager.AppSettings["SMTPTimeOut"].ToString();
                // SmtpClient.Timeout is in milliseconds, so a setting of 100000 allows 100
                // seconds.
                smtp.Timeout = Convert.ToInt32(TimeOutSMTP);
                smtp.Send(mailMessage);
            }
            catch (SmtpFailedRecipientsException sfre)
            {
                // SmtpFailedRecipientsException derives from SmtpFailedRecipientException, which
                // derives from SmtpException, so this catch must stay first; it carries one inner
                // exception per rejected address.
                foreach (SmtpFailedRecipientException sfr in sfre.InnerExceptions)
                {
                    MailManager.Recipient.Data failedRecipient = new Recipient.Data();
                    failedRecipient.EMail = sfr.FailedRecipient.TrimStart('<').TrimEnd('>');

                    foreach (MailManager.Recipient.Data item in recipients)
                    {
                        if (item.EMail == failedRecipient.EMail)
                        {
                            item.FailedReason = sfr.Message;
                        }
                    }
                }
                Server.WriteToLogFile(sfre.ToString());
            }
            catch (SmtpFailedRecipientException sfre)
            {
                MailManager.Recipient.Data failedRecipient = new Recipient.Data();
                failedRecipient.EMail = sfre.FailedRecipient.TrimStart('<').TrimEnd('>');
                foreach (MailManager.Recipient.Data item in recipients)
                {
                    if (item.EMail == failedRecipient.EMail)
                    {
                        item.FailedReason = sfre.Message;
                    }
                }
                Server.WriteToLogFile(sfre.ToString());
            }
            catch (SmtpException se)
            {
                // No single address is to blame here, so every recipient gets the same reason.
                foreach (MailManager.Recipient.Data item in recipients)
                {
                    item.FailedReason = se.Message;
                }
                Server.WriteToLogFile(se.ToString());
            }
            catch (Exception ex)
            {
                // Covers errors outside SMTP, such as a missing attachment file or a non-numeric
                // timeout setting; only recipients gathered before the failure are marked.
                foreach (MailManager.Recipient.Data item in recipients)
                {
                        item.FailedReason = ex.Message;
                    
                }
                Server.WriteToLogFile(ex.ToString());
            }
            finally
            {
                //release the attachment files (Mono's MailMessage.Dispose leaves them open), the message and the client
                mailMessage.Attachments.Dispose();
                mailMessage.Dispose();
                if (smtp != null)
                {
                    smtp.Dispose();
                }
            }
            // Returned on success and failure alike; entries this method left untouched carry no
            // FailedReason from it.
            return recipients;
        }
    }
}
