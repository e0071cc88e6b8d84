/*
 * Every public query goes through Run. Run borrows the transaction's connection, or opens one just
 * for that call, and binds each DBParam value in list order. It then runs a delegate that decides
 * how the command is executed and read, and returns that result or the call's failure value.
 * Between BeginTrans and CommitTrans or RollbackTrans, all calls share one connection and
 * transaction. Because false can also mean no rows, a caller that must tell an error apart checks
 * Exception.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace BaseClass.Data
{
    /// <summary>
    /// 查詢參數：依加入順序對應 SQL 的 ? 標記，名稱不送到資料庫
    /// </summary>
    public class DBParam
    {
        public string Name;
        public object Value;

        public DBParam(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// 查詢參數清單
    /// </summary>
    public class DBParams : List<DBParam>
    {
    }

    /// <summary>
    /// 資料庫存取：連線字串的 providerName 決定資料庫，錯誤時保留在 Exception 並回傳 false/預設值
    /// </summary>
    public class DB
    {
        private DbProviderFactory m_Factory;
        private string m_ConnectionString;
        /// <summary>
        /// Both fields are non-null only between BeginTrans and EndTrans. Run takes a non-null
        /// connection to mean a transaction is open.
        /// </summary>
        private DbConnection m_TransConnection;
        private DbTransaction m_Transaction;

        /// <summary>最後一次的錯誤，成功後為 null</summary>
        public Exception Exception { get; private set; }

        public static DB CreateDB(ConnectionStringSettings settings)
        {
            DB db = new DB();
            // GetFactory throws for a provider name that is not registered. This happens outside
            // Run, so the error propagates instead of landing in Exception.
            db.m_Factory = DbProviderFactories.GetFactory(settings.ProviderName);
            db.m_ConnectionString = settings.ConnectionString;
            return db;
        }

        private DbConnection OpenConnection()
        {
            DbConnection conn = m_Factory.CreateConnection();
            conn.ConnectionString = m_ConnectionString;
            conn.Open();
            return conn;
        }

        /// <summary>
        /// 執行命令：交易中用交易的連線，否則每次開一條連線
        /// </summary>
        private T Run<T>(string sSql, DBParam[] aParams, Func<DbCommand, T> work, T failed)
        {
            DbConnection conn = m_TransConnection;
            try
            {
                // Opening inside the try means a failed connect is stored in Exception rather than
                // thrown.
                if (conn == null) conn = OpenConnection();
                using (DbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sSql;
                    cmd.Transaction = m_Transaction;
                    foreach (DBParam p in aParams ?? new DBParam[0])
                    {
                        DbParameter dp = cmd.CreateParameter();
                        // A C# null becomes DBNull.Value, so the ? marker receives SQL NULL.
                        dp.Value = p.Value ?? DBNull.Value;
                        cmd.Parameters.Add(dp);
                    }
                    T result = work(cmd);
                    Exception = null;
                    return result;
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
                return failed;
            }
            finally
            {
                // Only a connection that this call opened is disposed. The transaction's
                // connection stays open for later calls until EndTrans.
                if (conn != null && conn != m_TransConnection) conn.Dispose();
            }
        }

        /// <summary>
        /// 讀出資料表 (不依結構設定主鍵，join 的結果才不會被合併)
        /// </summary>
        private static DataTable Fill(DbCommand cmd)
        {
            DataTable dt = new DataTable();
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                foreach (DataRow drColumn in reader.GetSchemaTable().Rows)
                {
                    // If two result columns share a name, Columns.Add throws, and Run reports that
                    // as a failure.
                    dt.Columns.Add((string)drColumn["ColumnName"], (Type)drColumn["DataType"]);
                }
                object[] aValues = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(aValues);
                    dt.Rows.Add(aValues);
                }
            }
            return dt;
        }

        /// <summary>查詢到資料表，有資料時回傳 true</summary>
        public bool Query(ref DataTable dt, string sSql, DBParam[] aParams = null)
        {
            DataTable result = Run(sSql, aParams, Fill, null);
            if (result == null) return false;
            dt = result;
            // On error, dt keeps what the caller passed in. With zero rows, dt is replaced by the
            // empty table but false is returned.
            return dt.Rows.Count > 0;
        }

        /// <summary>有資料列時回傳 true</summary>
        public bool Query(string sSql, DBParam[] aParams)
        {
            return Run(sSql, aParams, cmd =>
            {
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    // Read moves to the first row only; later rows are never fetched.
                    return reader.Read();
                }
            }, false);
        }

        /// <summary>第一列第一欄，沒有資料、NULL 或錯誤時回傳 dflt</summary>
        public T QueryFld<T>(string sSql, DBParam[] aParams, T dflt)
        {
            return Run(sSql, aParams, cmd =>
            {
                object value = cmd.ExecuteScalar();
                if (value == null || value is DBNull) return dflt;
                // ChangeType handles a scalar of another numeric type, such as a count that comes
                // back as long but is read as int. A conversion that throws is caught by Run,
                // which gives dflt and sets Exception.
                return value is T ? (T)value : (T)System.Convert.ChangeType(value, typeof(T));
            }, dflt);
        }

        /// <summary>查詢到資料表，只有錯誤時回傳 false</summary>
        public bool GetDataTable(ref DataTable dt, string sSql, DBParam[] aParams)
        {
            DataTable result = Run(sSql, aParams, Fill, null);
            if (result == null) return false;
            dt = result;
            // Unlike Query, an empty result still returns true.
            return true;
        }

        /// <summary>執行異動，有資料列被異動時回傳 true</summary>
        public bool ExecuteSQL(string sSql, DBParam[] aParams)
        {
            // An update that matches no rows returns false with Exception null. Basic.synDoctor
            // relies on this to fall back to an insert.
            return Run(sSql, aParams, cmd => cmd.ExecuteNonQuery() > 0, false);
        }

        /// <summary>資料表的欄位結構 (ColumnName, ColumnSize, ...)</summary>
        public bool GetTableInfo(ref DataTable dt, string sTable)
        {
            DataTable result = Run("select * from " + sTable, null, cmd =>
            {
                // SchemaOnly fetches no data; the schema table has one row per column of sTable.
                using (DbDataReader reader = cmd.ExecuteReader(CommandBehavior.SchemaOnly))
                {
                    return reader.GetSchemaTable();
                }
            }, null);
            if (result == null) return false;
            dt = result;
            return dt.Rows.Count > 0;
        }

        public void BeginTrans()
        {
            // This runs outside Run, so a failure to connect or begin throws to the caller.
            m_TransConnection = OpenConnection();
            m_Transaction = m_TransConnection.BeginTransaction();
        }

        public void CommitTrans()
        {
            // Requires a prior BeginTrans. Without one, m_Transaction is null and this line
            // throws.
            m_Transaction.Commit();
            EndTrans();
        }

        public void RollbackTrans()
        {
            // Works with no open transaction, so it can be called in a catch block whether or not
            // BeginTrans succeeded.
            if (m_Transaction != null) m_Transaction.Rollback();
            EndTrans();
        }

        private void EndTrans()
        {
            if (m_TransConnection != null) m_TransConnection.Dispose();
            m_TransConnection = null;
            m_Transaction = null;
        }
    }
}
