using System.Configuration;
using System.Data;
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

        public static void Clear()
        {
            Query("TRUNCATE mail_header, mail_recipient, mail_attachment, mail_template, sec_app_err_instance");
        }
    }
}
