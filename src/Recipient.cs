/*
 * Defines mail delivery states and recipient address kinds; Server stores statuses as their enum
 * names via ToString.
 */
using System;

namespace MailManager.Recipient
{
    public enum Status
    {
        /// <summary>
        /// The timer-driven queue run only picks up mails with this status.
        /// </summary>
        PENDING,
        FAILED,
        PROCESSED,
        SUCCESS
    }

    /// <summary>
    /// Selects which address list GetRecipients loads when a mail has none.
    /// </summary>
    public enum Type
    {
        TO,
        CC,
        BCC
    }
}
