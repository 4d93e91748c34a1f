// dotnet run --project example [-- host user password database]
using System;
using System.IO;
using System.Threading;
using ZALDENEX.Libiray.Logger;
using ZALDENEX.Libiray.Mysql;
using ZALDENEX.Libiray.Network;
using ZALDENEX.Libiray.Plugins;

var logger = new LoggerManager(AppContext.BaseDirectory, "example", false);
logger.Clear();
// Each line goes both to the console and to the log file.
void Print(string line)
{
    Console.WriteLine(line);
    logger.Write(line);
}

// The client's reply handler sets this, so the main thread can wait for the full round trip before
// it disconnects.
var answered = new ManualResetEventSlim();
var server = new Server("example", 14242);
server.OnConnected += (s, connection) => Print("server: a client connected");
server.OnDisconnected += (s, connection) => Print("server: a client disconnected");
server.OnReceivedMessage += (s, connection, message) =>
{
    // The reads must match the order and types the client wrote: string, int, bool, double.
    // Reading them in another order gives wrong values.
    Print($"server got: {message.ReadString()} {message.ReadInt32()} {message.ReadBoolean()} {message.ReadDouble()}");
    // The casts fix the types as Int16 and float, so the client's ReadInt16 and ReadFloat line up
    // with them.
    s.SendMessage(connection, "welcome", (short) 7, 2.5f);
};
// A taken port is only reported and the program goes on.
if (!server.Start())
    Print("server: port 14242 is taken");

var client = new Client("example");
// The greeting is sent only from the connected event, so it cannot go out before the connection
// exists.
client.OnConnected += (c, connection) => c.SendMessage("hello", 42, true, 1.25);
client.OnDisconnected += (c, connection) => Print("client: disconnected");
client.OnReceivedMessage += (c, connection, message) =>
{
    Print($"client got: {message.ReadString()} {message.ReadInt16()} {message.ReadFloat()}");
    answered.Set();
};
client.Connect("localhost", 14242);
// The wait lasts at most ten seconds, and the program continues with or without an answer.
answered.Wait(TimeSpan.FromSeconds(10));
client.Disconnect();

// Plugin load failures are printed, not thrown.
var plugins = new PluginManager(Path.Combine(AppContext.BaseDirectory, "plugins"), exc => Print(exc.Message));
// For Greeter this calls the static Hello and prints "Hello, example!".
plugins.OnLoadPlugin += (manager, plugin) => Print($"plugin {plugin.Name}: {plugin.CallHook("Hello", "example")}");
plugins.Initialization();

if (args.Length == 4)
{
    var query = new MysqlManager(args[0], args[1], args[2], args[3], exc => Print(exc.Message)).NewQueryObject();
    query.Query("CREATE TABLE IF NOT EXISTS example_notes (id INT AUTO_INCREMENT PRIMARY KEY, note VARCHAR(200))");
    // The argument fills {0}, and its apostrophe is stored as text, the same round trip MysqlTests
    // checks with O'Brien.
    query.Query("INSERT INTO example_notes (note) VALUES ('{0}')", "It's stored");
    var row = query.GetRow("SELECT id, note FROM example_notes ORDER BY id DESC LIMIT 1");
    Print($"mysql row {row["id"]}: {row["note"]}");
}

// The pause gives the server's disconnect notice time to be printed before Stop.
Thread.Sleep(1500);
server.Stop();
Console.WriteLine("log: " + Path.Combine(AppContext.BaseDirectory, "example.log"));
