using System;
using System.Collections.Generic;
using System.Linq;
using Oracle.DataAccess.Client;
using System.Data;
using System.Collections;

namespace MailManager
{
    /// <summary>
    /// Helps database operations set insert,query values
    /// </summary>
    public class SQLHelper : IDisposable
    {
        public OracleTransaction Transaction
        {
            get
            {
                return _trans;
            }
        }

        #region Private Variables
        OracleConnection _conn = null;
        ArrayList oracleParameterArray = null;
        OracleTransaction _trans = null;
        string _connString = null;
        private bool _disposed;
        #endregion

        #region Methods

        /// <summary>
        /// Static and overwritten by every constructor. InsertBulkData reads it rather than
        /// _connString.
        /// </summary>
        public static string ConnectionString { get; set; }

        public SQLHelper()
        {
            try
            {
                ConnectionString = System.Configuration.ConfigurationSettings.AppSettings["ConnectionString"];
                _connString = ConnectionString;
                oracleParameterArray = new ArrayList();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        // HELPER FUNCTIONS

        public void Connect()
        {
            _conn = new OracleConnection(_connString);

            _conn.Open();
        }

        public void Close()
        {
            // Throws NullReferenceException if Connect was never called.
            _conn.Close();
        }
        /// <summary>
        /// Method for Embetter Oracle client and have the command object field into it.
        /// </summary>
        /// <param name="sParamName"></param>
        /// <param name="oParamValue"></param>
        public void CreateInParameter(string sParamName, object oParamValue)
        {
            OracleParameter oraParam = new OracleParameter(sParamName, OracleDbType.Varchar2);
            oraParam.Value = oParamValue;
            oracleParameterArray.Add(oraParam);
        }

        ////Works like for Display in SP if it not a Display means It assign null values for Display
        public void CreateOutParameter(string sParamName, object oParamValue)
        {
            // Size 500 caps the returned text; oParamValue is not used.
            OracleParameter oraParam = new OracleParameter(sParamName, OracleDbType.Varchar2, 500);
            oraParam.Direction = ParameterDirection.Output;
            oracleParameterArray.Add(oraParam);
        }
        /// <summary>
        /// Adds an output ref cursor parameter.
        /// </summary>
        /// <param name="sParamName"></param>
        /// <param name="oParamValue"></param>
        public void CreateCursorParameter(string sParamName, object oParamValue)
        {
            OracleParameter oraParam = new OracleParameter(sParamName, OracleDbType.RefCursor, ParameterDirection.Output);
            oracleParameterArray.Add(oraParam);
        }

        public void CreateParameter_BLOB(string sParamName, byte[] oParamValue)
        {
            OracleParameter oraParam = new OracleParameter(sParamName, OracleDbType.Blob);
            oraParam.Value = oParamValue;
            oracleParameterArray.Add(oraParam);

        }

        /// <summary>
        /// Saving Long String in Database
        /// </summary>
        /// <param name="sParamName"></param>
        /// <param name="oParamValue"></param>
        public void CreateParameter_CLOB(string sParamName, object oParamValue)
        {

            OracleParameter oraParam = new OracleParameter(sParamName, OracleDbType.Clob);
            oraParam.Value = oParamValue;
            oracleParameterArray.Add(oraParam);
        }

        /// <summary>
        /// For Clear all the Values..
        /// </summary>
        public void ClearParameters()
        {
            oracleParameterArray.Clear();
        }
        /// <summary>
        /// For excute the ExecuteQuery and Create sp) for DataSet
        /// </summary>
        /// <param name="sProcedureName"></param>
        /// <returns></returns>
        public OracleCommand CreateCommand(string sProcedureName)
        {
            // OracleCommand binds parameters by position unless BindByName is set, and it is not
            // set here. The order of the Create calls must therefore match the procedure
            // signature; names matter only for reading PO_RETCODE back.
            OracleCommand cmd = new OracleCommand(sProcedureName, _conn);
            // A transaction is attached only while one is open from BeginTransation.
            if (_trans != null)
            {
                cmd.Transaction = _trans;
            }
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = sProcedureName;
            // Parameters are copied into the command. The shared list is not cleared here, so
            // callers clear it before building the next call.
            OracleParameter[] cmdParams = (OracleParameter[])oracleParameterArray.ToArray(typeof(OracleParameter));
            cmd.Parameters.AddRange(cmdParams);
            return cmd;
        }
        /// <summary>
        /// For execute the query for DML and use only in 1 SP. Use with commit for avoid Oracle Connection Error.
        /// </summary>
        /// <param name="sProcedureName"></param>
        /// <returns></returns>
        public string ExecuteNonquery(string sProcedureName)
        {
            using (OracleCommand cmd = CreateCommand(sProcedureName))
            {
                cmd.ExecuteNonQuery();
                // Every caller must have created a PO_RETCODE parameter, or this lookup throws.
                return cmd.Parameters["PO_RETCODE"].Value.ToString();
            }
        }

        public string ExecuteNonQueryTO(string sProcedureName)
        {
            using (OracleCommand cmd = CreateCommand(sProcedureName))
            {
               // CommandTimeout is in seconds.
               cmd.CommandTimeout = 2500;
               cmd.ExecuteNonQuery();
               return cmd.Parameters["PO_RETCODE"].Value.ToString();
            }  
        }

        public DataSet ExecuteQuery(string sProcedureName)
        {
            using (OracleCommand cmd = CreateCommand(sProcedureName))
            {
                OracleDataAdapter dap = new OracleDataAdapter(cmd);
                DataSet ds = new DataSet();
                // Each output ref cursor fills one table, in parameter order.
                dap.Fill(ds);
                return ds;
            }
        }
        #endregion

        #region Hold_Release_Queries
        /// <summary>
        /// Methods for Hold and Release the Connection...
        /// It Hold the Connection for until you Query all the SP.
        /// Hold the Connection => BeginTransaction();
        /// Release the Connection => Commit();
        /// </summary>
        /// <returns></returns>
        public OracleTransaction BeginTransation()
        {
            // Any open transaction is rolled back first, so its uncommitted work is discarded
            // rather than nested.
            Rollback();
            _trans = _conn.BeginTransaction();
            return Transaction;
        }

        public void Commit()
        {
            if (_trans != null)
            {
                _trans.Commit();
                // With _trans cleared, later commands run without a transaction until
                // BeginTransation is called again.
                _trans = null;
            }
        }

        public void Rollback()
        {
            if (_trans != null)
            {
                _trans.Rollback();
                _trans = null;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// It Dispose the Connection which is still holding.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing && _conn != null)
                {
                    // An open transaction is rolled back before the connection is disposed, so
                    // uncommitted work is lost. Calls after the first do nothing.
                    Rollback();
                    _conn.Dispose();
                    _conn = null;
                }
                _disposed = true;
            }
        }

        #endregion

        #endregion Hold_Release_Queries

        /// <summary>
        /// Use this method for Insert the bulk of data into Oracle table.
        /// </summary>
        /// <param name="TableName"></param>
        /// <param name="dt"></param>
        public void InsertBulkData(string TableName, DataTable dt)
        {
            // Uses its own connection, separate from _conn and any open transaction.
            using (OracleConnection conn = new OracleConnection(ConnectionString))
            {
                conn.Open();
                using (OracleBulkCopy bulkCopy = new OracleBulkCopy(conn))
                {
                    bulkCopy.DestinationTableName = TableName;
                    // Rows are sent to the server 25000 per batch.
                    bulkCopy.BatchSize = 25000;
                    bulkCopy.WriteToServer(dt);
                    bulkCopy.Close();
                    bulkCopy.Dispose();
                }
                conn.Close();
                conn.Dispose();
            }
        }
    }
}
