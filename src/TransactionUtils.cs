/*
 * Creates a TransactionScope that joins any ambient transaction or starts one, using
 * read-committed isolation and the machine's maximum timeout.
 */
using System.Transactions;

namespace MailManager
{
    public class TransactionUtils
    {
        public static TransactionScope CreateTransactionScope()
        {
            var options = new TransactionOptions();
            options.IsolationLevel = IsolationLevel.ReadCommitted;
            options.Timeout = TransactionManager.MaximumTimeout;
            return new TransactionScope(TransactionScopeOption.Required, options);
        }
    }
}
