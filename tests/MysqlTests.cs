/*
 * Tests the MysqlManager query object on a live database. Values placed into {0}-style templates
 * must round-trip, an apostrophe included. Reads of one value, one row or all rows come back as
 * strings, and one query object is also used by many threads at once. Errors must be reported for
 * a failing statement and for a zero date that cannot be read, and a wrong password must throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZALDENEX.Libiray.Mysql;

namespace ZALDENEX.Libiray.Tests
{
    // Uses the database, user and password that .ci/run creates (see README.md).
    public class MysqlTests
    {
        static MysqlManager Connect(Action<Exception> onException = null, string password = "zaldenex")
        {
            return new MysqlManager("localhost", "zaldenex", password, "zaldenex_test", onException);
        }

        [Fact]
        public void QueriesStoreAndReadBackRows()
        {
            var query = Connect().NewQueryObject();
            Assert.True(query.Query("DROP TABLE IF EXISTS people"));
            Assert.True(query.Query("CREATE TABLE people (id INT PRIMARY KEY, name VARCHAR(50))"));
            // Placeholders are filled in order, with the quotes written in the template. O'Brien
            // is read back intact afterwards.
            Assert.True(query.Query("INSERT INTO people VALUES ({0}, '{1}'), ({2}, '{3}')", 1, "O'Brien", 2, "Ann"));

            Assert.Equal("O'Brien", query.GetOne("SELECT name FROM people WHERE id = {0}", 1));
            // Values come back as strings, so id 2 reads as "2".
            Assert.Equal("2", query.GetRow("SELECT id, name FROM people WHERE name = '{0}'", "Ann")["id"]);
            Assert.Equal(new[] { "O'Brien", "Ann" }, query.GetAll("SELECT name FROM people ORDER BY id").Select(o => o["name"]));

            // 200 parallel calls share one query object. Even i reads the single value "O'Brien",
            // and odd i reads the second row's id, "2".
            Parallel.For(0, 200, i => Assert.Equal(i % 2 == 0 ? "O'Brien" : "2", i % 2 == 0
                ? query.GetOne("SELECT name FROM people WHERE id = {0}", 1) : query.GetAll("SELECT id FROM people ORDER BY id")[1]["id"]));
        }

        [Fact]
        public void FailingStatementAndWrongPasswordAreReported()
        {
            var errors = new List<Exception>();
            // A failing statement returns false and reports exactly one error, whose message
            // starts with "Fatal Error: ".
            Assert.False(Connect(errors.Add).NewQueryObject().Query("SELECT * FROM {0}", "no_such_table"));
            Assert.StartsWith("Fatal Error: ", Assert.Single(errors).Message);

            var query = Connect(errors.Add).NewQueryObject();
            // An empty sql_mode lets the zero date be stored. Exactly one more error is expected
            // across these steps, and the query object must still answer afterwards.
            query.Query("SET SESSION sql_mode = ''");
            query.Query("DROP TABLE IF EXISTS stamps");
            query.Query("CREATE TABLE stamps (id INT, at DATETIME)");
            query.Query("INSERT INTO stamps VALUES (1, '0000-00-00 00:00:00')");
            query.GetAll("SELECT at FROM stamps");
            Assert.Equal(2, errors.Count);
            Assert.Equal("1", query.GetOne("SELECT id FROM stamps"));

            // A wrong password throws from the constructor rather than going to the handler. The
            // collections that follow force pending finalizers to run within this test.
            Assert.ThrowsAny<Exception>(() => Connect(password: "wrong"));
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
