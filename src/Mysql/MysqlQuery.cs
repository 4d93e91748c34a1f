/*
 * Runs SQL on the manager's connection and turns results into strings. Each method fills the SQL
 * template's {0}-style placeholders with escaped arguments and locks the connection object, so
 * query objects sharing it do not interleave commands. On error it reports through the manager's
 * CallBack_Exception instead of throwing. Results come back as a scalar string, one row
 * dictionary, a list of rows or a success flag.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;


namespace ZALDENEX.Libiray.Mysql
{
    public class MysqlQuery
    {
        private MySqlConnection _connection = null;

        public MysqlManager Manager { get; internal set; }

        /// <summary>
        /// _connection is never assigned in this class, so this falls back to the manager's
        /// RootConnection and every query object shares that one connection.
        /// </summary>
        internal MySqlConnection Connection
        {
            get
            {
                if (_connection == null)
                    return Manager.RootConnection;

                return _connection;
            }
        }


        /// <summary>
        /// Reopens the shared connection if it has closed. A failure is reported through both
        /// manager callbacks, and the object is still created.
        /// </summary>
        internal MysqlQuery(MysqlManager manager)
        {
            try
            {
                Manager = manager;
                if (Connection.State == System.Data.ConnectionState.Closed)
                    Connection.Open();
            }
            catch (Exception exc)
            {
                Manager.CallBack_OnFiledConnection?.Invoke(exc.Message);
                Manager?.Exception(new Exception("MysqlQuery dont created! Exception to created: " + exc.Message));
            }
        }

        ~MysqlQuery()
        {
            Close();

            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }

            Manager = null;
        }

        /// <summary>
        /// Closes only a private connection; the shared root connection stays open.
        /// </summary>
        public void Close()
        {
            _connection?.Close();
        }

        /// <summary>
        /// Returns the first column of the first row as text. With no rows ExecuteScalar gives
        /// null, so the ToString call throws, and the catch reports it and returns an empty string,
        /// as it does for any other error.
        /// </summary>
        public string GetOne(string SQL, params object[] args)
        {
            SQL = string.Format(SQL, FilterArgs(args));

            try
            {
                lock (Connection)
                {
                    return new MySqlCommand(SQL, Manager.RootConnection).ExecuteScalar().ToString();
                }
            }
            catch (Exception exc)
            {
                Manager.CallBack_Exception?.Invoke(new Exception("Fatal Error: HTTP_Mysql.GetOne('" + SQL + "'): " + exc.Message));
                return "";
            }
        }

        /// <summary>
        /// Builds one dictionary per row, keyed by column name. Callers must handle three cases:
        /// null when the query yields no rows, an empty list when an error occurs before any row is
        /// read, and only the rows read so far when an error occurs midway.
        /// </summary>
        public List<Dictionary<string, string>> GetAll(string SQL, params object[] args)
        {
            SQL = string.Format(SQL, FilterArgs(args));

            var Result = new List<Dictionary<string, string>>();
            try
            {
                lock (Connection)
                {
                    using (var DataReader = new MySqlCommand(SQL, Connection).ExecuteReader())
                    {
                        var isNullResult = true;
                        if (DataReader.HasRows)
                        {
                            while (DataReader.Read())
                            {
                                isNullResult = false;
                                Result.Add(new Dictionary<string, string>());
                                for (int i = 0; i < DataReader.FieldCount; i++)
                                {
                                    var fieldName = DataReader.GetName(i);


                                    // When two columns share a name, such as id from two joined
                                    // tables, only the first column's value is kept.
                                    if (!Result[Result.Count - 1].ContainsKey(fieldName))
                                        Result[Result.Count - 1].Add(fieldName, DataReader.GetValue(i).ToString());
                                }
                            }
                        }

                        DataReader.Close();

                        if (isNullResult)
                            return null;
                    }
                }
            }
            catch (Exception exc)
            {
                Manager.CallBack_Exception?.Invoke(new Exception("Fatal Error: HTTP_Mysql.GetAll('" + SQL + "'): " + exc.Message));
            }
            return Result;
        }

        /// <summary>
        /// Reads only the first row. With no rows or an error, the result is an empty dictionary,
        /// never null.
        /// </summary>
        public Dictionary<string, string> GetRow(string SQL, params object[] args)
        {
            SQL = string.Format(SQL, FilterArgs(args));

            var Result = new Dictionary<string, string>();
            try
            {
                lock (Connection)
                {
                    using (var DataReader = new MySqlCommand(SQL, Connection).ExecuteReader())
                    {
                        if (DataReader.HasRows)
                        {
                            DataReader.Read();
                            for (int i = 0; i < DataReader.FieldCount; i++)
                            {
                                var fieldName = DataReader.GetName(i);

                                if (!Result.ContainsKey(fieldName))
                                    Result.Add(fieldName, DataReader.GetValue(i).ToString());
                            }
                        }
                    }
                }

            }
            catch (Exception exc)
            {
                Manager.CallBack_Exception?.Invoke(new Exception("Fatal Error: HTTP_Mysql.GetRow('" + SQL + "'): " + exc.Message));
            }
            return Result;
        }

        /// <summary>
        /// True only when ExecuteNonQuery finishes without throwing; the affected-row count is
        /// discarded.
        /// </summary>
        public bool Query(string SQL, params object[] args)
        {
            SQL = string.Format(SQL, FilterArgs(args));

            bool Result = false;
            try
            {
                lock (Connection)
                {
                    new MySqlCommand(SQL, Connection).ExecuteNonQuery();
                    Result = true;
                }
            }
            catch (Exception exc)
            {
                Manager.CallBack_Exception?.Invoke(new Exception("Fatal Error: HTTP_Mysql.Query('" + SQL + "'): " + exc.Message));
            }

            return Result;
        }

        /// <summary>
        /// Each argument becomes a string and passes through MySqlHelper.EscapeString, which
        /// escapes quote and backslash characters. The caller's params array is overwritten in
        /// place. A null argument becomes an empty string. Values are not quoted here, so the
        /// template supplies the quotes, as in WHERE name='{0}'.
        /// </summary>
        private static object[] FilterArgs(object[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                args[i] = MySqlHelper.EscapeString(Convert.ToString(args[i]));
            }
            return args;
        }
    }
}
