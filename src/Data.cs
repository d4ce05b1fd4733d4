/*
 * Holds the plain data carried through the mail queue (the queued mail with its header id, creator
 * and date, recipients and attachments) and builds an HTML mail body from a template.
 * Composer.Compose copies the template into the shared mailBody field, replaces each << key >>
 * marker with its parameter value, and then replaces the << TABLE >> marker with an HTML table
 * built from dataTable.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;

namespace MailManager
{
    /// <summary>
    /// Queued mail data: date, header, creator, mail and reference
    /// </summary>
    public class Data
    {
        public string Date { get; set; }
        /// <summary>
        /// Set by DataAccess.InsertMailHeaders; recipient inserts read its Id, so it must be
        /// assigned before any recipient is saved.
        /// </summary>
        public Header Header { get; set; }
        public int CreatedBy { get; set; }
        public MailBox.Mail Mail { get; set; }
        public Reference Reference { get; set; }
    }
}

namespace MailManager
{
    /// <summary>
    /// To save header/mailid.
    /// </summary>
    public class Header
    {
        public long Id { get; set; }
    }
}

namespace MailManager.Recipient
{
    public class Data
    {
        public long Id { get; set; }
        public string EMail { get; set; }
        public string FailedReason { get; set; }
    }
}

namespace MailManager.MailBox
{
    public class Attachment
    {
        public string Name { get; set; }
        public byte[] Content { get; set; }
    }
}

namespace MailManager
{
    public class Composer
    {
        /// <summary>
        /// Shared by Compose, ComposeToText and ComposeToTable: each step rewrites this field, so
        /// text markers are filled before the table marker. With an empty template Compose returns
        /// whatever the field already holds.
        /// </summary>
        public string mailBody = string.Empty;
        public string template { get; set; }
        public Dictionary<string, string> parameter { get; set; }
        public System.Data.DataTable dataTable { get; set; }
        public System.Data.DataTable dtTable { get; set; }
        /// <summary>
        /// Compose body of the mail if Body Template & Body Parameters are available.
        /// </summary>
        /// <returns></returns>
        protected internal virtual string Compose()
        {
            if (!string.IsNullOrEmpty(template))
            {
                mailBody = template;
                if (parameter != null && parameter.Count > 0)
                {
                    mailBody = ComposeToText();
                }
                if (dataTable != null)
                {
                    mailBody = ComposeToTable();
                }
            }
            return mailBody;
        }

        protected string ComposeToText()
        {
            foreach (KeyValuePair<string, string> keyValue in parameter)
            {
                // The spaces are part of the marker: for key NAME, "<< NAME >>" becomes the value,
                // while "<<NAME>>" stays as it is. Every occurrence is replaced.
                mailBody = mailBody.Replace("<< " + keyValue.Key + " >>", keyValue.Value);
            }
            return mailBody;
        }

        protected string ComposeToTable()
        {
            return mailBody.Replace("<< TABLE >>", ReturnsHTMLTable(dataTable));
        }
        private string ReturnsHTMLTable(System.Data.DataTable dt)
        {
            string strTable = string.Empty;
            string strHeader = string.Empty;
            string strRow = string.Empty;
            // With no rows the result is an empty string, so the << TABLE >> marker is removed
            // from the body.
            if (dt.Rows.Count > 0)
            {
                strHeader = "<tr>";
                foreach (System.Data.DataColumn dc in dt.Columns)
                {
                    strHeader += "<th style='font:bold'>" + dc.ColumnName + "</th>";
                }
                strHeader += "</tr>";

                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    strRow += "<tr>";
                    foreach (System.Data.DataColumn dc in dt.Columns)
                    {
                        // Cells follow column order. For columns A and B and one row, the output
                        // is a header row with two th cells, then one tr with two td cells.
                        strRow += "<td>" + dr[dc.ColumnName].ToString() + "</td>";
                    }
                    strRow += "</tr>";
                }

                strTable = "<table border=1 cellpadding=5  style='border-collapse:collapse;'>" + strHeader + strRow + "</table><br/>";
            }
            return strTable;
        }
    }
}
