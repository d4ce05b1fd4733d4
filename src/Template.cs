using System;

namespace MailManager.MailBox
{
    /// <summary>
    /// This class only holds values; nothing here checks the documented mandatory TemplateId.
    /// </summary>
    public class Template
    {
        /// <summary>
        /// Specifies the Template ID for which body should be composed.
        /// Varchar2 and Mandatory
        /// </summary>
        public string TemplateId { get; set; }

        /// <summary>
        /// Specifies the Template Type.(HTML/TEXT)
        /// </summary>
        public string Type { get; set; }
    }
}
