/*
 * Drives SQLHelper directly against the tests' database. One test runs the error-logging procedure
 * in a rolled-back transaction and then a committed one; the other bulk-inserts a DataTable into
 * mail_template. Both start from empty tables and read the result back through Db.
 */
using System.Data;
using Xunit;

namespace MailManager.Tests
{
    public class SQLHelperTests
    {
        /// <summary>
        /// Both calls in the transaction test reuse one helper, so ClearParameters keeps the second
        /// call from also sending the first call's parameters. The two out parameters are added
        /// first, then seven inputs, one of them the method name the test later looks for.
        /// </summary>
        private static void AddErrorParameters(SQLHelper helper, string methodName)
        {
            helper.ClearParameters();
            helper.CreateOutParameter("PO_VC_ERRORBUF", "OUT1");
            helper.CreateOutParameter("PO_RETCODE", "OUT2");
            foreach (string value in new[] { "0", "1", methodName, "", "test", "1", "11-Dec-2026" })
            {
                helper.CreateInParameter("PI", value);
            }
        }

        [Fact]
        public void BeginTransation_RollbackLeavesNoRowAndCommitKeepsIt()
        {
            Db.Clear();
            SQLHelper helper = new SQLHelper();
            helper.Connect();

            helper.BeginTransation();
            AddErrorParameters(helper, "RolledBack");
            helper.ExecuteNonquery("SEC_ERROR_INSTANCE_PKG.SEC_APP_ERR_INSERT_PRC");
            helper.Rollback();

            helper.BeginTransation();
            AddErrorParameters(helper, "Committed");
            // ExecuteNonQueryTO returns the new row's id as text, which the test compares with
            // error_instance_id after the commit.
            string id = helper.ExecuteNonQueryTO("SEC_ERROR_INSTANCE_PKG.SEC_APP_ERR_INSERT_PRC");
            helper.Commit();
            helper.Close();

            DataTable rows = Db.Query("SELECT error_instance_id, method_name FROM sec_app_err_instance");
            // A single remaining row shows the rolled-back insert left nothing behind.
            Assert.Single(rows.Rows);
            Assert.Equal(id, rows.Rows[0]["error_instance_id"].ToString());
            Assert.Equal("Committed", rows.Rows[0]["method_name"]);
        }

        [Fact]
        public void InsertBulkData_WritesEveryRow()
        {
            Db.Clear();
            DataTable templates = new DataTable();
            // The DataTable's column names match the mail_template columns that are read back.
            templates.Columns.Add("MESSAGE_ID");
            templates.Columns.Add("SUBJECT");
            templates.Rows.Add("FIRST", "One");
            templates.Rows.Add("SECOND", "Two");

            new SQLHelper().InsertBulkData("MAIL_TEMPLATE", templates);

            DataTable rows = Db.Query("SELECT message_id, subject FROM mail_template ORDER BY message_id");
            Assert.Equal(new object[] { "FIRST", "One" }, rows.Rows[0].ItemArray);
            Assert.Equal(new object[] { "SECOND", "Two" }, rows.Rows[1].ItemArray);
        }
    }
}
