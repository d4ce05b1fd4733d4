namespace MailManager.UserControl
{
    public partial class SendEmail
    {
        protected global::System.Web.UI.WebControls.Label lblUCEmailErrMsg;
        protected global::System.Web.UI.WebControls.Panel pnlSendEmail;
        protected global::System.Web.UI.WebControls.TextBox txtFromAddrress;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator rfvFromAddrress;
        protected global::System.Web.UI.WebControls.Label lblmsg;
        protected global::System.Web.UI.WebControls.TextBox txtToAddress;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator rfvToAddress;
        protected global::System.Web.UI.WebControls.TextBox txtCC;
        protected global::System.Web.UI.WebControls.TextBox txtBcc;
        protected global::System.Web.UI.WebControls.Label lblCC;
        protected global::System.Web.UI.WebControls.TextBox txtSubject;
        protected global::System.Web.UI.WebControls.Label lbltotsize;
        protected global::System.Web.UI.WebControls.ImageButton imgFileAttach1;
        protected global::System.Web.UI.WebControls.ImageButton imgFileAttach2;
        protected global::System.Web.UI.HtmlControls.HtmlTableCell DLink;
        protected global::System.Web.UI.WebControls.HyperLink ASD;
        protected global::System.Web.UI.WebControls.TextBox txtMessage;
        protected global::System.Web.UI.WebControls.Button btnEmailToParty;
        protected global::System.Web.UI.WebControls.Button btnCancel;
        protected global::System.Web.UI.WebControls.HiddenField hfCC;
        protected global::System.Web.UI.WebControls.HiddenField hfAttachments;
        protected global::System.Web.UI.WebControls.Panel pnlAttachments;
        protected global::System.Web.UI.WebControls.FileUpload flAttachments;
        protected global::System.Web.UI.WebControls.Button btnUpload;
        protected global::System.Web.UI.WebControls.GridView gvFileUpload;
        protected global::System.Web.UI.WebControls.Label lblAttachmentErr;
        protected global::System.Web.UI.WebControls.Button btnCancelAttachments;
    }
}
