<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="SendEmail.ascx.cs" Inherits="MailManager.UserControl.SendEmail" %>
<asp:Label ID="lblUCEmailErrMsg" runat="server" Visible="false" />
<asp:Panel ID="pnlSendEmail" runat="server">
    <table>
        <tr>
            <td>From</td>
            <td>
                <asp:TextBox ID="txtFromAddrress" runat="server" />
                <asp:RequiredFieldValidator ID="rfvFromAddrress" runat="server" ControlToValidate="txtFromAddrress" ErrorMessage="Enter the From address" />
                <asp:Label ID="lblmsg" runat="server" />
            </td>
        </tr>
        <tr>
            <td>To</td>
            <td>
                <asp:TextBox ID="txtToAddress" runat="server" />
                <asp:RequiredFieldValidator ID="rfvToAddress" runat="server" ControlToValidate="txtToAddress" ErrorMessage="Enter the To address" />
            </td>
        </tr>
        <tr>
            <td><asp:Label ID="lblCC" runat="server" Text="CC" /></td>
            <td><asp:TextBox ID="txtCC" runat="server" /></td>
        </tr>
        <tr>
            <td>BCC</td>
            <td><asp:TextBox ID="txtBcc" runat="server" /></td>
        </tr>
        <tr>
            <td>Subject</td>
            <td><asp:TextBox ID="txtSubject" runat="server" /></td>
        </tr>
        <tr>
            <td>
                <asp:ImageButton ID="imgFileAttach1" runat="server" ImageUrl="~/Images/attach.gif" AlternateText="Attach" CausesValidation="false" OnClick="imgFileAttach1_Click" />
                <asp:ImageButton ID="imgFileAttach2" runat="server" ImageUrl="~/Images/attach.gif" AlternateText="Attached" CausesValidation="false" OnClick="imgFileAttach1_Click" Visible="false" />
                <asp:Label ID="lbltotsize" runat="server" />
            </td>
            <td id="DLink" runat="server"><asp:HyperLink ID="ASD" runat="server" /></td>
        </tr>
        <tr>
            <td>Message</td>
            <td><asp:TextBox ID="txtMessage" runat="server" TextMode="MultiLine" /></td>
        </tr>
        <tr>
            <td></td>
            <td>
                <asp:Button ID="btnEmailToParty" runat="server" Text="Send" OnClick="btnEmailToParty_Click" />
                <asp:Button ID="btnCancel" runat="server" Text="Cancel" CausesValidation="false" />
            </td>
        </tr>
    </table>
    <asp:HiddenField ID="hfCC" runat="server" />
    <asp:HiddenField ID="hfAttachments" runat="server" />
</asp:Panel>
<asp:Panel ID="pnlAttachments" runat="server" Visible="false">
    <asp:FileUpload ID="flAttachments" runat="server" />
    <asp:Button ID="btnUpload" runat="server" Text="Upload" CausesValidation="false" OnClick="btnUpload_Click" />
    <asp:GridView ID="gvFileUpload" runat="server" AutoGenerateColumns="false" OnRowDeleting="gvFileUpload_RowDeleting">
        <Columns>
            <asp:TemplateField HeaderText="SNo">
                <ItemTemplate><asp:Label ID="lblSno" runat="server" Text='<%# Eval("SNo") %>' /></ItemTemplate>
            </asp:TemplateField>
            <asp:TemplateField HeaderText="File Name">
                <ItemTemplate><asp:Label ID="lblFileName" runat="server" Text='<%# Eval("File Name") %>' /></ItemTemplate>
            </asp:TemplateField>
            <asp:BoundField DataField="fileSize" HeaderText="Size" />
            <asp:TemplateField>
                <ItemTemplate>
                    <asp:Label ID="lblFilePath" runat="server" Text='<%# Eval("File Path") %>' Visible="false" />
                    <asp:Label ID="lblFileDel" runat="server" Text='<%# Eval("SNo") %>' Visible="false" />
                    <asp:LinkButton ID="lnkDelete" runat="server" CommandName="Delete" Text="Delete" CausesValidation="false" />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
    <asp:Label ID="lblAttachmentErr" runat="server" />
    <asp:Button ID="btnSaveAttachment" runat="server" Text="Attach" CausesValidation="false" OnClick="btnSaveAttachment_Click" />
    <asp:Button ID="btnCancelAttachments" runat="server" Text="Close" CausesValidation="false" OnClick="btnCancelAttachments_Click" />
</asp:Panel>
