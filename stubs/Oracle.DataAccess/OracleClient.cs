// Stand-in for Oracle's ODP.NET client (Oracle.DataAccess.Client), holding only the members
// that MailManager calls. No Oracle server runs here: the work is handed to PostgreSQL through Npgsql.
// A stored procedure PKG.PROC runs the function pkg.proc with the input parameters in their order.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Npgsql;
using NpgsqlTypes;

namespace Oracle.DataAccess.Client
{
    /// <summary>
    /// Maps the ODP.NET calls onto Npgsql: a command becomes a SELECT on a PostgreSQL function
    /// whose input parameters go in order as arguments p0, p1 and on, ExecuteNonQuery copies the
    /// first result row into output parameters by column name, Fill loads the result rows, and bulk
    /// copy becomes row-by-row INSERTs.
    /// </summary>
    public enum OracleDbType
    {
        Varchar2,
        Clob,
        Blob,
        RefCursor
    }

    public class OracleConnection : IDisposable
    {
        internal NpgsqlConnection Connection { get; private set; }

        public OracleConnection(string connectionString)
        {
            Connection = new NpgsqlConnection(connectionString);
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Close()
        {
            Connection.Close();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }

        public OracleTransaction BeginTransaction()
        {
            return new OracleTransaction(Connection.BeginTransaction());
        }
    }

    public class OracleTransaction
    {
        internal NpgsqlTransaction Transaction { get; private set; }

        internal OracleTransaction(NpgsqlTransaction transaction)
        {
            Transaction = transaction;
        }

        public void Commit()
        {
            Transaction.Commit();
        }

        public void Rollback()
        {
            Transaction.Rollback();
        }
    }

    public class OracleParameter : IDisposable
    {
        public string ParameterName { get; private set; }
        public OracleDbType OracleDbType { get; private set; }
        public ParameterDirection Direction { get; set; }
        public object Value { get; set; }

        public OracleParameter(string parameterName, OracleDbType type)
            : this(parameterName, type, ParameterDirection.Input)
        {
        }

        /// <summary>
        /// The size argument is dropped in this stub, whereas ODP.NET stores it in the parameter's
        /// Size.
        /// </summary>
        public OracleParameter(string parameterName, OracleDbType type, int size)
            : this(parameterName, type, ParameterDirection.Input)
        {
        }

        public OracleParameter(string parameterName, OracleDbType type, ParameterDirection direction)
        {
            ParameterName = parameterName;
            OracleDbType = type;
            Direction = direction;
        }

        /// <summary>
        /// Builds the PostgreSQL argument: a Blob goes as bytes, anything else as its string form.
        /// </summary>
        internal NpgsqlParameter ToNpgsql(string name)
        {
            if (OracleDbType == OracleDbType.Blob)
            {
                return new NpgsqlParameter(name, NpgsqlDbType.Bytea) { Value = Value ?? DBNull.Value };
            }
            object text = (Value == null || Value is DBNull) ? (object)DBNull.Value : Convert.ToString(Value, CultureInfo.InvariantCulture);
            return new NpgsqlParameter(name, NpgsqlDbType.Text) { Value = text };
        }

        public void Dispose()
        {
        }
    }

    public class OracleParameterCollection : List<OracleParameter>
    {
        public OracleParameter this[string parameterName]
        {
            get { return this.First(p => p.ParameterName == parameterName); }
        }
    }

    public class OracleCommand : IDisposable
    {
        public OracleConnection Connection { get; private set; }
        public OracleTransaction Transaction { get; set; }
        public CommandType CommandType { get; set; }
        public string CommandText { get; set; }
        public int CommandTimeout { get; set; }
        public OracleParameterCollection Parameters { get; private set; }

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
            Parameters = new OracleParameterCollection();
        }

        /// <summary>
        /// The procedure call as a PostgreSQL function call, its input parameters in their order.
        /// </summary>
        internal NpgsqlCommand ToNpgsql()
        {
            NpgsqlCommand cmd = new NpgsqlCommand();
            cmd.Connection = Connection.Connection;
            if (Transaction != null)
            {
                cmd.Transaction = Transaction.Transaction;
            }
            if (CommandTimeout > 0)
            {
                cmd.CommandTimeout = CommandTimeout;
            }
            List<string> args = new List<string>();
            foreach (OracleParameter param in Parameters.Where(p => p.Direction == ParameterDirection.Input))
            {
                string name = "p" + args.Count;
                cmd.Parameters.Add(param.ToNpgsql(name));
                args.Add("@" + name);
            }
            cmd.CommandText = CommandType == CommandType.StoredProcedure
                ? "SELECT * FROM " + CommandText.ToLowerInvariant() + "(" + string.Join(", ", args) + ")"
                : CommandText;
            return cmd;
        }

        /// <summary>
        /// Runs the procedure; its output parameters take the result's columns of the same name.
        /// </summary>
        public int ExecuteNonQuery()
        {
            // Output parameters are set here only from a returned row whose column names match
            // theirs, not bound by the database as in ODP.NET.
            using (NpgsqlCommand cmd = ToNpgsql())
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        foreach (OracleParameter param in Parameters.Where(p => p.Direction == ParameterDirection.Output
                            && string.Equals(p.ParameterName.Trim(), reader.GetName(i), StringComparison.OrdinalIgnoreCase)))
                        {
                            param.Value = reader.GetValue(i);
                        }
                    }
                }
                return reader.RecordsAffected;
            }
        }

        public void Dispose()
        {
        }
    }

    public class OracleDataAdapter
    {
        private OracleCommand command;

        public OracleDataAdapter(OracleCommand command)
        {
            this.command = command;
        }

        /// <summary>
        /// Fills the DataSet with the rows that the procedure's cursor returns.
        /// </summary>
        public int Fill(DataSet dataSet)
        {
            // Unlike the ODP.NET adapter, which opens a closed connection for Fill itself, this
            // stub needs the connection already open.
            using (NpgsqlCommand cmd = command.ToNpgsql())
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                DataTable table = new DataTable("Table");
                table.Load(reader);
                dataSet.Tables.Add(table);
                return table.Rows.Count;
            }
        }
    }

    public class OracleBulkCopy : IDisposable
    {
        private OracleConnection connection;

        public string DestinationTableName { get; set; }
        public int BatchSize { get; set; }

        public OracleBulkCopy(OracleConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Inserts every row of the table into DestinationTableName, its columns by name.
        /// </summary>
        public void WriteToServer(DataTable table)
        {
            List<DataColumn> columns = table.Columns.Cast<DataColumn>().ToList();
            string sql = "INSERT INTO " + DestinationTableName + " (" + string.Join(", ", columns.Select(c => c.ColumnName))
                + ") VALUES (" + string.Join(", ", columns.Select(c => "@p" + c.Ordinal)) + ")";
            // BatchSize is ignored here: each row goes as its own INSERT inside one transaction,
            // unlike ODP.NET's bulk copy, which sends rows in batches of that size.
            using (NpgsqlTransaction transaction = connection.Connection.BeginTransaction())
            {
                foreach (DataRow row in table.Rows)
                {
                    using (NpgsqlCommand cmd = new NpgsqlCommand(sql, connection.Connection, transaction))
                    {
                        foreach (DataColumn column in columns)
                        {
                            object value = row[column];
                            cmd.Parameters.Add(value is string
                                ? new NpgsqlParameter("p" + column.Ordinal, NpgsqlDbType.Unknown) { Value = value }
                                : new NpgsqlParameter("p" + column.Ordinal, value));
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }
}
