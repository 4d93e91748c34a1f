/*
 * Holds MySQL credentials, opens one root connection when constructed and hands out MysqlQuery
 * objects that run SQL on it. Query errors reach callers through CallBack_Exception.
 * CallBack_OnFiledConnection receives only the message text when a query object cannot reopen its
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;

namespace ZALDENEX.Libiray.Mysql
{
    public class MysqlManager
    {
        public string Host { get; private set; } = string.Empty;
        public string User { get; private set; } = string.Empty;
        private string Password = string.Empty;
        public string Base { get; private set; } = string.Empty;

        public MySqlConnection RootConnection { get; private set; }

        public Action<Exception> CallBack_Exception { get; private set; }

        public Action<string> CallBack_OnFiledConnection { get; set; }


        public Queue<MysqlQuery> SqlQueue { get; set; } = new Queue<MysqlQuery>();
        public List<MySqlConnection> Connections { get; set; } = new List<MySqlConnection>();

        public MysqlManager(string host, string user, string pass, string database, Action<Exception> callBack_Exception = null)
        {
            Host = host;
            User = user;
            Password = pass;
            Base = database;

            CallBack_Exception = callBack_Exception;

            // Opening here means bad host or credentials make the constructor throw, not the
            // exception callback fire.
            RootConnection = OpenNewConnection();
        }

        ~MysqlManager()
        {
            Host = null;
            User = null;
            Password = null;
            Base = null;

            CallBack_Exception = null;

            RootConnection?.Close();
        }

        public MysqlQuery NewQueryObject()
        {
            return new MysqlQuery(this);
        }

        internal MySqlConnection OpenNewConnection()
        {
            // CharSet=utf8 is set on every connection. This method does not add the connection to
            // Connections, so the number it prints comes from that list as others fill it.
            var connection = new MySqlConnection(string.Format("Database={0};Data Source={1};User Id={2};Password={3};CharSet=utf8", Base, Host, User, Password));
            connection.Open();

            Console.WriteLine(string.Format("[MysqlManager] OpenNewConnection #{0}", Connections.Count));
            return connection;
        }

        /// <summary>
        /// Forwards to CallBack_Exception. When no callback was given, the exception is dropped.
        /// </summary>
        public void Exception(Exception exc)
        {
            CallBack_Exception?.Invoke(exc);
        }
    }
}
