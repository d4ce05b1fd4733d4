using System.Configuration;
using System.Data;
using System.Linq;
using Npgsql;
using Xunit;

// The tests share one database and one Attachments folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MailManager.Tests
{
    /// <summary>
    /// Reads and clears the queue tables for the tests.
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// Opens a fresh connection for each call and closes it afterwards. Statements with no
        /// result, such as TRUNCATE, load an empty table.
        /// </summary>
        public static DataTable Query(string sql)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConfigurationManager.AppSettings["ConnectionString"]))
            {
                conn.Open();
                DataTable table = new DataTable();
                table.Load(new NpgsqlCommand(sql, conn).ExecuteReader());
                return table;
            }
        }

        /// <summary>
        /// The rows of a query as text: columns joined by ',', rows by '|'.
        /// </summary>
        public static string Rows(string sql)
        {
            // Rows (a,1) and (b,2) give "a,1|b,2", and no rows give "".
            return string.Join("|", Query(sql).Rows.Cast<DataRow>().Select(row => string.Join(",", row.ItemArray)));
        }

        public static void Clear()
        {
            // One statement empties all five tables. The files written under the Attachments
            // folder are left in place.
            Query("TRUNCATE mail_header, mail_recipient, mail_attachment, mail_template, sec_app_err_instance");
        }
    }
}
