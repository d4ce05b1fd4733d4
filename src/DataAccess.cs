/*
 * Moves mail through database queue tables using a single SQLHelper. SaveInQueue writes the
 * header, then the TO, CC and BCC recipients, then each attachment (to disk and to the database)
 * inside one transaction scope. GetMailList reads headers by status and rebuilds each Mail with
 * its recipients and attachments, and UpdateMailStatus records each recipient's outcome. Template
 * defaults come from DefaultValues. Each call clears the helper's shared parameter list first, so
 * calls must run one at a time, and OpenConnection must come first because commands use the
 * helper's connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using MailManager.MailBox;
using System.Collections;
using MailManager.Recipient;
using System.IO;
using System.Configuration;
using System.Reflection;
using System.Diagnostics;

namespace MailManager
{
    /// <summary>
    /// DataAccess contains all methods for MailManager related database operations
    /// Used to first save the composed mail in Queue tables
    /// Then to get it and send it to recipients
    /// </summary>
    public class DataAccess
    {
        /// <summary>
        /// Reused by the catch blocks to put the method and line number of the first stack frame
        /// into the error log text.
        /// </summary>
        System.Diagnostics.StackTrace objSt;
        System.Diagnostics.StackFrame objSF;

        /// <summary>
        /// One helper per instance. Its parameter list is shared by every call, so each method
        /// clears it before adding its own parameters.
        /// </summary>
        private SQLHelper sqlhelper = new SQLHelper();
        /// <summary>
        /// Must be set before SaveInQueue, template lookups and error logging, which all read it.
        /// </summary>
        public Data Data{ get; set; }

        /// <summary>
        /// SaveInQueue is called from Mail Composer to save mail data in Queue
        /// </summary>
        /// <returns>true is saved in Queue sucessfully,else false</returns>
        internal bool SaveInQueue()
        {
            try
            {
                // The header goes first because InsertMailRecipient reads Data.Header.Id. If any
                // step throws, Complete is skipped and the scope is disposed without committing.
                using (var transaction = TransactionUtils.CreateTransactionScope())
                {
                    Data.Header = InsertMailHeaders();
                    SaveRecipient(Recipient.Type.TO, Data.Mail.To);
                    SaveRecipient(Recipient.Type.CC, Data.Mail.CC);
                    SaveRecipient(Recipient.Type.BCC, Data.Mail.BCC);

                    if (Data.Mail.attachmentList != null)
                        foreach (MailBox.Attachment attachment in Data.Mail.attachmentList)
                        {
                            // The attachment is written to the configured folder first, then
                            // stored as a BLOB row under the same header id and date.
                            SaveFileInSystem(attachment);
                            //savingToDataBase
                            InsertMailAttachments(attachment, Data.Header.Id, Data.Date);
                        }
                    transaction.Complete();
                }
            }
            catch (Exception ex)
            {
                // The catch is outside the using block, so the error row is inserted after the
                // scope has been disposed. If that insert throws, the exception leaves SaveInQueue
                // and false is not returned.
                objSt = new System.Diagnostics.StackTrace(ex, true);
                objSF = objSt.GetFrame(0);
                SEC_APP_ERR_INSTANCEInsert("SaveInQueue", "", ex.Message + " Method Name:" + objSF.GetMethod() + " Line Number:" + objSF.GetFileLineNumber());
                return false;
            }
            return true;
        }

        /// <summary>
        /// SaveRecipient to saves recipients in Queue
        /// </summary>
        private void SaveRecipient(Recipient.Type type, List<Recipient.Data> recipients)
        {
            // A null list or a null entry is skipped. Duplicate addresses are each inserted as
            // separate PENDING rows.
            if (recipients != null)
                foreach (Recipient.Data data in recipients)
                {
                    if (data != null)
                    {
                        InsertMailRecipient(data.EMail, type);

                    }
                }
        }


        /// <summary>
        /// Saves mail header entry in Queue Table and gets header id
        /// </summary>
        /// <returns></returns>
        public Header InsertMailHeaders()
        {
            sqlhelper.ClearParameters();
            try
            {
                sqlhelper.CreateOutParameter("PO_VC_ERRORBUF", "OUT1");
                sqlhelper.CreateOutParameter("PO_RETCODE", "OUT2");
                sqlhelper.CreateInParameter("PI_FROM_EMAIL_ID", Data.Mail.From);
                sqlhelper.CreateInParameter("PI_SUBJECT", Data.Mail.Subject);
                // The body is sent as a CLOB parameter, while the other inputs are Varchar2.
                sqlhelper.CreateParameter_CLOB("PI_MESSAGE_BODY ", Data.Mail.Body);
                sqlhelper.CreateInParameter("PI_CREATED_BY", Data.CreatedBy);
                sqlhelper.CreateInParameter("PI_CREATION_DATE", Data.Date);
                sqlhelper.CreateInParameter("PI_Status", Data.Mail.Status);
                Header result = new Header();
                // The header id is the PO_RETCODE output value that ExecuteNonquery returns,
                // converted to long. A non-numeric value makes Convert throw.
                result.Id = Convert.ToInt64(sqlhelper.ExecuteNonquery("MAILHEADER_PKG.MAILHEADER_INSERT_PRC"));
                return result;
            }

            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Saves mail recipient entry in Queue Table
        /// </summary>
        /// <param name="eMail"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public string InsertMailRecipient(string eMail, Recipient.Type type)
        {
            sqlhelper.ClearParameters();
            try
            {
                sqlhelper.CreateOutParameter("PO_VC_ERRORBUF", "OUT1");
                sqlhelper.CreateOutParameter("PO_RETCODE", "OUT2");
                sqlhelper.CreateInParameter("PI_EMAIL_HEADER_ID", Data.Header.Id);
                sqlhelper.CreateInParameter("PI_RECIPIENTS_MAILID", eMail);
                sqlhelper.CreateInParameter("PI_RECIPIENT_TYPE ", type);
                sqlhelper.CreateInParameter("PI_LAST_UPDATED_DATE", Data.Date);
                // Every recipient starts as PENDING. UpdateMailStatus later changes the status by
                // recipient id.
                sqlhelper.CreateInParameter("PI_STATUS", Recipient.Status.PENDING.ToString());
                // Returns the PO_RETCODE text, not a new id.
                string result = sqlhelper.ExecuteNonquery("MAILHEADER_PKG.MAILRECIPIENT_INSERT_PRC");
                return result;
            }

            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Saves mail Attachments entry in Queue Table
        /// </summary>
        /// <param name="attachment"></param>
        public string InsertMailAttachments(MailBox.Attachment attachment, long headerId, string date)
        {
            sqlhelper.ClearParameters();
            try
            {
                sqlhelper.CreateOutParameter("PO_VC_ERRORBUF", "OUT1");
                sqlhelper.CreateOutParameter("PO_RETCODE", "OUT2");
                // Header id and date come from the arguments rather than from Data; SaveInQueue
                // passes Data's values.
                sqlhelper.CreateInParameter("PI_EMAIL_HEADER_ID", headerId);
                sqlhelper.CreateInParameter("PI_ATTACHMENT_NAME", attachment.Name);
                sqlhelper.CreateParameter_BLOB("PI_ATTACHED_CONTENT ", attachment.Content);
                sqlhelper.CreateInParameter("PI_LAST_UPDATE_DATE", date);
                string result = sqlhelper.ExecuteNonquery("MAILHEADER_PKG.MAILATTACHMENT_INSERT_PRC");
                return result;
            }

            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void SaveFileInSystem(MailBox.Attachment attachment)
        {
            // The name is appended directly. A folder of C:\Att\ and the name a.pdf give
            // C:\Att\a.pdf; without a trailing separator, the name joins onto the last folder
            // name.
            string folder = ConfigurationManager.AppSettings["Attachments"].ToString();
            string path = folder + attachment.Name;
            // Collapses doubled backslashes. For example, folder C:\Att\ plus name \a.pdf gives
            // C:\Att\\a.pdf, which becomes C:\Att\a.pdf.
            path = path.Replace("\\\\", "\\");

            try
            {
                // A name such as ..\x.pdf resolves outside the folder and is rejected before
                // anything is written.
                if (!IsInsideFolder(folder.Replace("\\\\", "\\"), path))
                {
                    throw new ArgumentException("Attachment name is not valid: " + attachment.Name);
                }
                // An existing file with the same name is deleted and rewritten, so the last
                // attachment with a given name decides the file's content.
                if (!File.Exists(path))
                {
                    File.WriteAllBytes(path, attachment.Content);
                }
                else
                {
                    File.Delete(path);
                    File.WriteAllBytes(path, attachment.Content);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // An empty folder setting falls back to the current directory plus a trailing
            // separator.
            string root = string.IsNullOrEmpty(folder)
                ? Path.GetFullPath(".").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar
                : Path.GetFullPath(folder);
            string fullPath = Path.GetFullPath(path);
            // Requiring a longer path excludes the folder itself, and the prefix test ignores
            // case. For example, with root C:\Att\, C:\Att\a.pdf passes and C:\x.pdf fails.
            return fullPath.Length > root.Length
                && fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// gets To,Cc,Bcc recipeints from database based on given TemplateId
        /// </summary>
        /// <returns></returns>
        protected internal virtual List<Recipient.Data> GetRecipients(Recipient.Type type)
        {
            // The enum name is the lookup key. TO and CC read template columns; BCC matches no
            // key, so DefaultValues returns null and the list is empty.
            return StringToListData(DefaultValues(type.ToString()));
        }
        public List<Recipient.Data> StringToListData(string recipients)
        {
            List<Recipient.Data> list= new List<Recipient.Data>();
            if (!string.IsNullOrEmpty(recipients))

            {
                foreach (string s in recipients.Split(new char[] { ',' }))
                {
                    if (!string.IsNullOrEmpty(s))
                    {
                        if (s.Contains(";"))
                        {
                            foreach (string a in s.Split(new char[] { ';' }))
                            {
                                Recipient.Data data = new Recipient.Data();
                                if (!string.IsNullOrEmpty(a))
                                {
                                    data.EMail = a;
                                    list.Add(data);
                                }
                            }
                        }
                        else
                        {
                            Recipient.Data data = new Recipient.Data();
                            data.EMail = s;
                            list.Add(data);
                        }
                    }
                }
            }
            return list;
        }
        private DataSet MailTemplateSelById()
        {
            DataSet ds = new DataSet();
            sqlhelper.ClearParameters();
            try
            {
                sqlhelper.CreateOutParameter("PO_VC_ERRORBUF", "OUT1");
                sqlhelper.CreateOutParameter("PO_RETCODE", "OUT2");
                // Reads the template id and type from Data.Mail.Template, so Data must be set
                // before any default value is requested.
                sqlhelper.CreateInParameter("PI_MESSAGE_ID", Data.Mail.Template.TemplateId);
                sqlhelper.CreateInParameter("PI_MESSORFUNCTIONID", Data.Mail.Template.Type);
                sqlhelper.CreateCursorParameter("!VAR!", "!VAR!");
                ds = sqlhelper.ExecuteQuery("MAILHEADER_PKG.MAILTEMPLATE_SELBYID_PRC");
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, which leaves an empty DataSet, so
                // DefaultValues returns null.
                objSt = new System.Diagnostics.StackTrace(ex, true);
                objSF = objSt.GetFrame(0);
                SEC_APP_ERR_INSTANCEInsert("MailTemplateSelById", "", ex.Message + " Method Name:" + objSF.GetMethod() + " Line Number:" + objSF.GetFileLineNumber());
            }
            return ds;
        }
        public string DefaultValues(string Key)
        {
            // Each call runs the template query again. Only the first row of the first table is
            // read.
            DataSet MailDataset = MailTemplateSelById();
            if (MailDataset != null && MailDataset.Tables.Count > 0)
            {
                // Keys are compared exactly and case-sensitively. Any other key, such as BCC or a
                // lower-case name, returns null.
                if (Key == "FROM")
                    return MailDataset.Tables[0].Rows[0]["FROM_EMAIL"].ToString();
                if (Key == "TO")
                    return MailDataset.Tables[0].Rows[0]["TO_EMAIL"].ToString();
                if (Key == "CC")
                    return MailDataset.Tables[0].Rows[0]["CC_EMAIL"].ToString();
                if (Key == "BODY")
                    return MailDataset.Tables[0].Rows[0]["BODY_TEMPLATE"].ToString();
                if (Key == "SUBJECT")
                    return MailDataset.Tables[0].Rows[0]["SUBJECT"].ToString();
            }
            return null;
        }
        /// <summary>
        /// The base version returns the template's BODY_TEMPLATE column; overrides can supply a
        /// different body template.
        /// </summary>
        protected internal virtual string GetBodyTemplate()
        {
            return DefaultValues("BODY");
        }

        /// <summary>
        /// The base version supplies no marker values; overrides can return key and value pairs.
        /// </summary>
        protected internal virtual Dictionary<string, string> GetBodyParameter()
        {
            return null;
        }

        /// <summary>
        /// The base version supplies no table; overrides can return rows for the table marker.
        /// </summary>
        protected internal virtual DataTable GetDataTableToCompose()
        {
            return null;
        }

        /// <summary>
        /// Checks mail queue based on status and gets mails
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        internal List<Mail> CheckQueue(string status)
        {
            return GetMailList(status);
        }

        /// <summary>
        /// Gets mai list based on status
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private List<Mail> GetMailList(string status)
        {

            DataSet MailHeaders = MailHeaderSelect(status);
            List<Data> datalist = new List<Data>();
            DataTable MailTable = new DataTable();
            // With no result table, the loop runs over an empty table and an empty list is
            // returned.
            if (MailHeaders.Tables.Count != 0)
            {
                MailTable = MailHeaders.Tables[0];
            }


            // Only id, sender, subject and body are taken from each header row. Recipients and
            // attachments are added in the second loop.
            foreach (DataRow row in MailTable.Rows)
            {
                Data obj = new Data();

                obj.Header = new Header
                {
                    Id = Convert.ToInt64(row["EMAIL_HEADER_ID"])
                };
                obj.Mail = new Mail
                {
                    From = row["FROM_EMAIL_ID"].ToString(),
                    Subject = row["SUBJECT"].ToString(),
                    Body = row["MESSAGE_BODY"].ToString()
                };
                datalist.Add(obj);
            }

            var mailDataList = new List<Mail>();
            foreach (Data obj in datalist)
            {

                List<Recipient.Data> TO = new List<Recipient.Data>();
                List<Recipient.Data> CC = new List<Recipient.Data>();
                List<Recipient.Data> BCC = new List<Recipient.Data>();

                // Each header costs two more queries: recipients, then attachments.
                DataSet MailRecipients = MailRecipientSelect(obj.Header.Id);
                foreach (DataRow row in MailRecipients.Tables[0].Rows)
                {
                    Recipient.Data data = new Recipient.Data();

                    if (row["RECIPIENTSID"] != DBNull.Value)
                        data.Id = Convert.ToInt64(row["RECIPIENTSID"]);
                    if (row["RECIPIENTS_MAILID"] != DBNull.Value)

                        data.EMail = row["RECIPIENTS_MAILID"].ToString();

                    // Rows are sorted by comparing the type text with the enum names. A null or
                    // unmatched type leaves the recipient out of all three lists.
                    if (row["RECIPIENT_TYPE"] != DBNull.Value)
                    {
                        if (row["RECIPIENT_TYPE"].ToString() == Recipient.Type.TO.ToString())
                            TO.Add(data);
                        if (row["RECIPIENT_TYPE"].ToString() == Recipient.Type.CC.ToString())
                            CC.Add(data);
                        if (row["RECIPIENT_TYPE"].ToString() == Recipient.Type.BCC.ToString())
                            BCC.Add(data);
                    }
                }
                List<MailBox.Attachment> Attachments = new List<MailBox.Attachment>();
                DataSet MailAttachments = MailAttachmentSelect(obj.Header.Id);
                foreach (DataRow row in MailAttachments.Tables[0].Rows)
                {
                    MailBox.Attachment attachment = new MailBox.Attachment();

                    // An attachment is added even when its name or content is null, and that field
                    // stays null.
                    if (row["ATTACHMENT_NAME"] != DBNull.Value)
                        attachment.Name = row["ATTACHMENT_NAME"].ToString();

                    if (row["ATTACHED_CONTENT"] != DBNull.Value)
                        attachment.Content = (Byte[])(row["ATTACHED_CONTENT"]);
                    Attachments.Add(attachment);

                }

                // The lists are always assigned, empty when nothing was found, so each returned
                // Mail has non-null To, CC, BCC and attachment lists.
                obj.Mail.To = TO;
                obj.Mail.CC = CC;
                obj.Mail.BCC = BCC;
                obj.Mail.attachmentList = Attachments;
                mailDataList.Add(obj.Mail);
            }

            return mailDataList;

        }

        /// <summary>
        /// Checks mail queue for Mail entries based on status
        /// </summary>
        /// <param name="Status"></param>
        /// <returns></returns>
        private DataSet MailHeaderSelect(string Status)
        {
            DataSet dataSet = new DataSet();
            try
            {
                sqlhelper.ClearParameters();
                sqlhelper.CreateInParameter("PI_Status", Status);
                sqlhelper.CreateCursorParameter("!VAR!", "!VAR!");
                dataSet = sqlhelper.ExecuteQuery("MAILHEADER_PKG.MAILHEADER_SELECT_PRC");
                return dataSet;
            }
            catch (Exception ex)
            {
                // throw; keeps the original stack trace after the message is logged.
                Server.WriteToLogFile(ex.Message);
                throw;
            }
        }


        /// <summary>
        /// Gets mail recipeints list based on given header/mailId
        /// </summary>
        /// <param name="HeaderId"></param>
        /// <returns></returns>
        private DataSet MailRecipientSelect(long HeaderId)
        {
            sqlhelper.ClearParameters();
            DataSet dataSet = new DataSet();
            try
            {
                sqlhelper.ClearParameters();
                sqlhelper.CreateOutParameter("PO_VC_ERRORBUF", "OUT1");
                sqlhelper.CreateOutParameter("PO_RETCODE", "OUT2");
                // The header id comes from the header row read in GetMailList.
                sqlhelper.CreateInParameter("PI_HEADER_Id", HeaderId);
                sqlhelper.CreateCursorParameter("!VAR!", "!VAR!");
                dataSet = sqlhelper.ExecuteQuery("MAILHEADER_PKG.MAILRECIPIENT_SELECT_PRC");
                return dataSet;
            }
            catch (Exception ex)
            {
                Server.WriteToLogFile(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Gets mail attachments for a given mail
        /// </summary>
        /// <param name="HeaderId"></param>
        /// <returns></returns>
        private DataSet MailAttachmentSelect(long HeaderId)
        {
            sqlhelper.ClearParameters();
            DataSet dataSet = new DataSet();
            try
            {
                sqlhelper.ClearParameters();
                sqlhelper.CreateOutParameter("PO_VC_ERRORBUF", "OUT1");
                sqlhelper.CreateOutParameter("PO_RETCODE", "OUT2");
                // Uses the same header id as the recipient query for this mail.
                sqlhelper.CreateInParameter("PI_HEADER_Id", HeaderId);
                sqlhelper.CreateCursorParameter("!VAR!", "!VAR!");
                dataSet = sqlhelper.ExecuteQuery("MAILHEADER_PKG.MAILAttachments_SELECT_PRC");
                return dataSet;
            }
            catch (Exception ex)
            {
                Server.WriteToLogFile(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Updates status for a given recipient with status and failure message
        /// </summary>
        /// <param name="RecipientId"></param>
        /// <param name="failureMessage"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        internal string UpdateMailStatus(long RecipientId, string failureMessage, string status)
        {
            sqlhelper.ClearParameters();
            try
            {
                sqlhelper.ClearParameters();
                sqlhelper.CreateOutParameter("PO_VC_ERRORBUF", "OUT1");
                sqlhelper.CreateOutParameter("PO_RETCODE", "OUT2");
                // RecipientId is the RECIPIENTSID loaded in GetMailList. The failure message and
                // status are written as given.
                sqlhelper.CreateInParameter("PI_RECIPIENTSID", RecipientId);
                sqlhelper.CreateInParameter("PI_FAILUREMESSAGE", failureMessage);
                sqlhelper.CreateInParameter("PI_STATUS", status);
                string result = sqlhelper.ExecuteNonquery("MAILHEADER_PKG.MAILRECIPIENT_UPDATE_PRC");
                return result;
            }
            catch (Exception ex)
            {
                Server.WriteToLogFile(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Closes DB connection
        /// </summary>
        public void CloseConnection()
        {
            // Closes the helper's connection. Call it after the last queue operation.
            sqlhelper.Close();
        }

        /// <summary>
        /// Opens DB connection
        /// </summary>
        public void OpenConnection()
        {
            // Commands are built on the helper's connection, so this must run before any queue or
            // template call.
            sqlhelper.Connect();
        }

        public string SEC_APP_ERR_INSTANCEInsert(string MethodName, string ErrorCode, string ErrorDesc)
        {
            sqlhelper.ClearParameters();
            try
            {
                sqlhelper.CreateOutParameter("PO_VC_ERRORBUF", "OUT1");
                sqlhelper.CreateOutParameter("PO_RETCODE", "OUT2");
                // Error id and function id are sent as fixed strings.
                sqlhelper.CreateInParameter("PI_ERROR_ID", "0");
                sqlhelper.CreateInParameter("PI_FUNCTION_ID", "1");
                sqlhelper.CreateInParameter("PI_METHOD_NAME", MethodName);
                sqlhelper.CreateInParameter("PI_ERR_CODE", ErrorCode);
                sqlhelper.CreateInParameter("PI_ERR_DESC", ErrorDesc);
                // Creator and date come from Data, so Data must be set even when only logging an
                // error.
                sqlhelper.CreateInParameter("PI_CREATED_BY", Data.CreatedBy);
                sqlhelper.CreateInParameter("PI_CREATED_DATE", Data.Date.ToString());
                string result = sqlhelper.ExecuteNonquery("SEC_ERROR_INSTANCE_PKG.SEC_APP_ERR_INSERT_PRC");
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
