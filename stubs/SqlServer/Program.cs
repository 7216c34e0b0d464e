// Stand-in for SQL Server: command line. Runs the --script files into the --db SQLite file, then serves it
// over TDS on 127.0.0.1:--port until stopped.
using System;
using System.Collections.Generic;
using System.Threading;

namespace SqlServerStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            // Defaults to port 14330 rather than SQL Server's standard 1433.
            int port = 14330;
            string db = null;
            var scripts = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--db": db = args[i + 1]; break;
                    case "--script": scripts.Add(args[i + 1]); break;
                }
            if (db == null)
            {
                Console.Error.WriteLine("usage: SqlServerStub [--port 14330] --db <file.db> [--script <file.sql>]...");
                return 2;
            }
            try { foreach (var s in scripts) TdsServer.RunScript(db, s); }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
            using var server = new TdsServer(db, port);
            server.Start();
            Console.WriteLine($"SqlServerStub listening on 127.0.0.1:{server.Port}, database {db}");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
            stop.Wait();
            return 0;
        }
    }
}
