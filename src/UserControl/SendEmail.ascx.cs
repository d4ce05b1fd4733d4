/*
 * Drives a Web Forms form for writing an e-mail with up to five attachments and handing it to
 * Server.SendToOutBox. The attachment rows sit in a DataTable and the last serial number in INC.
 * Both are kept in ViewState: they are created on first load and read back by Page_Load on each
 * postback, because the control's fields start empty on every request. Uploads are saved into the
 * site's ReportExport folder and their bytes copied into the table, and deleting a row removes the
 * file and renumbers the rows after it. HoldControls rebuilds the download links after each event,
 * since controls added in code are not recreated on postback.
 */
using System;
using System.Data;
using System.Web.UI;
using System.IO;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Configuration;
using MailManager;

namespace MailManager.UserControl
{
    public partial class SendEmail : System.Web.UI.UserControl
    {
        /// <summary>
        /// Has the columns SNo, File Name, Attachment Time, File Path, fileSize and Content; the
        /// same object is written back to ViewState after each change so the next postback sees it.
        /// </summary>
        private DataTable dtAttachments;
        /// <summary>
        /// Last serial number handed out; it starts at 1, so the first upload gets SNo 2.
        /// </summary>
        private int INC;
        //File types that the web server runs; they are not taken as attachments, since the upload is saved in the site folder
        private static readonly string[] ServerScriptTypes = { "asp", "aspx", "asmx", "ashx", "axd", "cshtml", "vbhtml", "rem", "soap", "svc", "xamlx" };
        
        protected void Page_Load(object sender, EventArgs e)
        {
              if (!IsPostBack)
              {
                    AttachmentsDatatable();
                    
                }
                else
                {
                    if (this.ViewState["dtAttachments"] != null)
                    {
                        dtAttachments = (DataTable)this.ViewState["dtAttachments"];
                    }
                    if (this.ViewState["INC"] != null)
                    {
                        INC = (int)this.ViewState["INC"];
                        
                    }
                    

                }
            
        }

        /// <summary>
        /// Only Content is typed, as byte[], so it can hold file bytes; the other columns default
        /// to string. Called on first load only, it also seeds INC at 1.
        /// </summary>
        private void AttachmentsDatatable()
        {
            dtAttachments = new DataTable();
            dtAttachments.Columns.Add("SNo");
            dtAttachments.Columns.Add("File Name");
            dtAttachments.Columns.Add("Attachment Time");
            dtAttachments.Columns.Add("File Path");
            dtAttachments.Columns.Add("fileSize");
            dtAttachments.Columns.Add("Content", typeof(byte[]));
            this.ViewState["dtAttachments"] = dtAttachments;
            this.ViewState["INC"] = 1;
        }

        #region Events

        /// <summary>
        /// Builds the mail from the text boxes and sends nothing itself. Any reply from
        /// SendToOutBox other than the exact text "Mail saved in outbox." is shown as an error, and
        /// the form stays filled.
        /// </summary>
        protected void btnEmailToParty_Click(object sender, EventArgs e)
        {
                Data data = new Data()
                {
                   CreatedBy = 1,
                   Date = DateTime.Now.ToString("dd-MMM-yyyy"),
                   Mail = new MailBox.Mail
                   {
                      From = txtFromAddrress.Text,
                      Subject = txtSubject.Text,
                      Body = txtMessage.Text,
                   }
                };

            string To = txtToAddress.Text;
            string TrimTo = To.TrimEnd(',');
            string[] ToMail = TrimTo.Split(',');

            string CC = txtCC.Text;
            string TrimCC = CC.TrimEnd(',');
            string[] CCMail = TrimCC.Split(',');

                data.Mail.To = ToRecipients(ToMail);
                data.Mail.CC = ToRecipients(CCMail);
                
                data.Mail.Status = "Pending";
                // Read from ViewState again rather than from the field, which Page_Load sets only
                // when the key exists.
                dtAttachments = (DataTable)this.ViewState["dtAttachments"];
                List<MailManager.MailBox.Attachment> attachments = new List<MailManager.MailBox.Attachment>();

                foreach (DataRow item in dtAttachments.Rows)
                {
                    MailManager.MailBox.Attachment attachment = new MailManager.MailBox.Attachment();
                    attachment.Name = item["File Name"].ToString();
                    // The Content column holds byte[], so the cast matches what FileContent
                    // stored.
                    attachment.Content = (byte[])item["Content"];
                    attachments.Add(attachment);
                }
                data.Mail.attachmentList = attachments;
                Server server = new Server(data);
                string result = server.SendToOutBox();
                if (result != "Mail saved in outbox.")
                {
                    lblUCEmailErrMsg.Text = result;
                    lblUCEmailErrMsg.Visible = true;
                    return;
                }
                
            // The form is cleared only after a successful hand-off.
            ClearData();
            lblUCEmailErrMsg.Text = "Success";
            lblUCEmailErrMsg.Visible = true;
        }

        /// <summary>
        /// Trims each entry and skips blank ones; duplicates and malformed addresses pass through
        /// unchanged.
        /// </summary>
        private List<Recipient.Data> ToRecipients(string[] mails)
        {
            List<Recipient.Data> recipients = new List<Recipient.Data>();
            foreach (string mail in mails)
            {
                if (!string.IsNullOrEmpty(mail.Trim()))
                {
                    recipients.Add(new Recipient.Data { EMail = mail.Trim() });
                }
            }
            return recipients;
        }

        /// <summary>
        /// Clear removes the rows but keeps the columns, so the table can take new uploads; INC
        /// goes back to 1 to match.
        /// </summary>
        private void ClearData()
        {
            dtAttachments.Clear();
            this.ViewState["dtAttachments"] = dtAttachments;
            this.ViewState["INC"] = 1;
            txtFromAddrress.Text = string.Empty;
            txtToAddress.Text = string.Empty;
            txtCC.Text = string.Empty;
            txtSubject.Text = string.Empty;
            txtMessage.Text = string.Empty;
            gvFileUpload.DataSource = dtAttachments;
            gvFileUpload.DataBind();
        }
        #endregion


        /// <summary>
        /// Sizes the buffer to the file length and reads it in one call; the using block closes the
        /// file.
        /// </summary>
        private byte[] ConvertToBlob(string FilePath) 
        {
            using (FileStream fs = File.OpenRead(FilePath))
            {
                byte[] chunkBlock = new byte[fs.Length];
                fs.Read(chunkBlock, 0, chunkBlock.Length);
                return chunkBlock;
                }
            }
        
        protected void imgFileAttach1_Click(object sender, ImageClickEventArgs e)
        {
            // Redraws the attachment links, which would otherwise vanish on this postback.
            HoldControls();
            pnlAttachments.Visible = true;
        }

        protected void gvFileUpload_RowDeleting(object sender, GridViewDeleteEventArgs e)
        {

            // The label holds the row's serial number, which is matched against the table's SNo;
            // DataTable column lookup ignores case when no exact name exists, so "Sno" finds
            // "SNo".
            Label lblFileDel = (Label)gvFileUpload.Rows[e.RowIndex].FindControl("lblFileDel");


            if (dtAttachments.Rows.Count > 0)
            {
                for (int i = 0; i < dtAttachments.Rows.Count; i++)
                {
                    if (lblFileDel.Text.Equals(dtAttachments.Rows[i]["Sno"].ToString()))
                    {
                        if (File.Exists(dtAttachments.Rows[i]["File Path"].ToString()))
                        {
                            File.Delete(dtAttachments.Rows[i]["File Path"].ToString());
                        }
                        //the rows after it move up one serial number, as INC does
                        for (int j = i + 1; j < dtAttachments.Rows.Count; j++)
                        {
                            dtAttachments.Rows[j]["SNo"] = Convert.ToInt32(dtAttachments.Rows[j]["SNo"]) - 1;
                        }
                        // Delete only marks the row; AcceptChanges removes it so the row count and
                        // indices shrink at once.
                        dtAttachments.Rows[i].Delete();
                        dtAttachments.AcceptChanges();

                        // INC is the value Page_Load read from ViewState. With SNo 2, 3, 4 and INC
                        // 4, deleting 3 renumbers 4 to 3 and stores INC 3, so the next upload gets
                        // 4.
                        this.ViewState["INC"] = INC - 1;

                    }

    
                }

                gvFileUpload.DataSource = dtAttachments;
                gvFileUpload.DataBind();
                this.ViewState["dtAttachments"] =dtAttachments;
                
            }
            HoldControls();
        }

        protected void btnCancelAttachments_Click(object sender, EventArgs e)
        {
            HoldControls();
            pnlAttachments.Visible = false;
        }

        private void HoldControls()
        {
            if (gvFileUpload.Rows.Count > 0)
            {
                Random rnd = new Random();
                // One random number per call, from 1 to 999999999, goes into every link ID as SNo
                // + "AT" + number, so the IDs of rows differ through their SNo.
                int randomNumber = rnd.Next(1, 1000000000);


                for (int i = 0; i < gvFileUpload.Rows.Count; i++)
                {
                    HyperLink hyLink = new HyperLink();
                    Label lblFile = (Label)gvFileUpload.Rows[i].FindControl("lblFileName");
                    Label lblPath = (Label)gvFileUpload.Rows[i].FindControl("lblFilePath");
                    Label lblSNo = (Label)gvFileUpload.Rows[i].FindControl("lblSno");

                    hyLink.ID = lblSNo.Text + "AT" + randomNumber.ToString();
                   hyLink.NavigateUrl = "/MailManagement/Download.ashx?file=ReportExport\\" + lblFile.Text;
                    hyLink.Text = lblFile.Text + " ; ";
                    DLink.Controls.Add(hyLink);

                }

            }

        }

        protected void btnSaveAttachment_Click(object sender, EventArgs e)
        {
            // Only keeps the panel open; no file is handled here.
            pnlAttachments.Visible = true;
        }

        /// <summary>
        /// Saves the upload under ReportExport with spaces removed from its name, replacing any
        /// file of that name, and records its path in Session. The row then carries a copy of the
        /// bytes, which the send handler reads back from ViewState.
        /// </summary>
        private void FileContent() 
        {
            string FileName = Path.GetFileName(flAttachments.PostedFile.FileName);
            FileName = FileName.Replace(" ", "");

            string FilePath = Request.PhysicalApplicationPath + "ReportExport\\" + FileName;
            int SNo = 0;
            if (flAttachments.FileContent.Length > 0)
            {
                INC = (int)this.ViewState["INC"];
                // Uploads are taken while INC is 1 to 5, and each stores SNo = INC + 1 as the new
                // INC, so five files fit; at INC 6 only the error label is set.
                if (INC < 6)
                {

                    Session["ATTACHMENTS_FILE_PATH"] = FilePath;
                    flAttachments.SaveAs(FilePath);

                    dtAttachments = (DataTable)this.ViewState["dtAttachments"];

                    DataRow dr = dtAttachments.NewRow();
                    SNo = INC + 1;
                    dr["SNo"] = SNo;
                    dr["File Name"] = FileName;
                    dr["Attachment Time"] = DateTime.Now.ToString("dd-MMM-yy HH:mm:ss");
                    dr["File Path"] = FilePath;
                    dr["Content"] = ConvertToBlob(FilePath);

                    // A second read of the same file, used only for its length to fill fileSize.
                    FileStream fs = File.OpenRead(FilePath);
                    byte[] fileContent = new byte[fs.Length];
                    fs.Read(fileContent, 0, fileContent.Length);

                    dr["fileSize"] = SizeSuffix(fileContent.Length);

                    dtAttachments.Rows.Add(dr);
                    gvFileUpload.DataSource = dtAttachments;
                    gvFileUpload.DataBind();
                    this.ViewState["dtAttachments"] = dtAttachments;
                    this.ViewState["INC"] = SNo;

                    // Stream and file handles are released after the row is stored; the saved file
                    // stays on disk for the download link and for deletion.
                    flAttachments.FileContent.Dispose();
                    flAttachments.FileContent.Flush();
                    flAttachments.PostedFile.InputStream.Dispose();

                    fs.Close();
                    fs.Dispose();
                    fs = null;
                }
                else
                {
                    lblAttachmentErr.Text = "Maximum number of allowable file uploads has been exceeded";
                }
            }
        }
        /// <summary>
        /// Divides by 1024 while the rounded quotient is at least 1. Decimal Math.Round rounds
        /// halves to even, so 512 stays "512.0 bytes", 513 becomes "0.5 KB" and 1536 becomes "1.5
        /// KB".
        /// </summary>
        protected string SizeSuffix(Int64 value)
        {

            string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

            int mag = 0;
            decimal adjustedSize = value;

            while (Math.Round(adjustedSize / 1024) >= 1)
            {
                adjustedSize /= 1024;
                mag += 1;
            }

            // The n1 format shows one decimal with culture-specific group separators, so 0 gives
            // "0.0 bytes".
            return string.Format("{0:n1} {1}", adjustedSize, SizeSuffixes[mag]);

        }

    

        protected void btnUpload_Click(object sender, EventArgs e)
        {
            string FileName = Path.GetFileName(flAttachments.PostedFile.FileName);
            FileName = FileName.Replace(" ", "");

            // The last dot-separated part, after trailing dots are cut, is taken as the extension,
            // so "notes.ASPX." gives "ASPX", lowered to "aspx", and is refused; a name with no dot
            // is compared whole.
            string[] FileExt = FileName.TrimEnd('.').Split('.');

            //Getting file Full path
            string FilePath = Request.PhysicalApplicationPath + "ReportExport\\" + FileName;

            // Without a posted file nothing happens, not even the link redraw.
            if (flAttachments.HasFile)
            {
                if (Array.IndexOf(ServerScriptTypes, FileExt[FileExt.Length - 1].ToLower()) >= 0)
                {
                    ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "alertMessage", "alert('This file type is not allowed in attachment.')", true);
                }
                else if (dtAttachments.Rows.Count > 0)
                {
                    // Session Flag ends as Y on the first name match and N otherwise; the table
                    // has rows here, so the flag is always set before it is read.
                    for (int i = 0; i < dtAttachments.Rows.Count; i++)
                    {
                        if (FileName.Equals(dtAttachments.Rows[i]["File Name"].ToString()))
                        {
                            Session["Flag"] = "Y";
                            break;
                        }
                        else
                        {
                            Session["Flag"] = "N";
                        }
                    }

                    if (Session["Flag"].ToString().Equals("Y"))
                    {
                        ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "alertMessage", "alert('This file you have already in attachment.')", true);
                        flAttachments.Dispose();
                    }
                    else
                    {
                        FileContent();
                    }
                }
                else
                {
                    FileContent();
                }


                HoldControls();

                // The second attach image shows once any attachment exists, the first only while
                // the list is empty.
                if (dtAttachments.Rows.Count > 0)
                {
                    imgFileAttach2.Visible = true;
                    imgFileAttach1.Visible = false;
                }
                else
                {
                    imgFileAttach2.Visible = false;
                    imgFileAttach1.Visible = true;
                }

            }


        }
    }
}
