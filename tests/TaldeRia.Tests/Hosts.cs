using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using SqlServerStub;
using WebServerStub;
using Xunit;

namespace TaldeRia.Tests
{
    [CollectionDefinition("hosts")]
    public class HostsCollection : ICollectionFixture<Hosts> { }

    /// <summary>
    /// The two stand-ins and a working folder for TaldeRia: every Reset gives a fresh database
    /// (schema and sample data of 002_TaldeRia/db plus the test's rows) and a fresh web stand-in.
    /// </summary>
    public sealed class Hosts : IDisposable
    {
        public static readonly string Root = FindRoot();
        public const string CloudToken = "renrenor-token";
        public readonly string WorkDir = Directory.CreateTempSubdirectory("talderia-").FullName;
        readonly string template;
        int resets;
        TdsServer sql;
        WebApplication web;
        public string WebUrl { get; private set; }
        public string ConnectionString { get; private set; }

        public Hosts()
        {
            template = Path.Combine(WorkDir, "template.db");
            TdsServer.RunScript(template, Path.Combine(Root, "002_TaldeRia", "db", "schema.sql"));
            TdsServer.RunScript(template, Path.Combine(Root, "002_TaldeRia", "db", "sample-data.sql"));
        }

        /// <summary>Fresh database with the given rows, the web stand-in with the given data file content.</summary>
        public void Reset(string sqlRows = null, string webData = "{}")
        {
            Stop();
            string db = Path.Combine(WorkDir, "db" + ++resets + ".db");
            foreach (string ext in new[] { "", "-wal", "-shm" })
                if (File.Exists(template + ext)) File.Copy(template + ext, db + ext);
            sql = new TdsServer(db, 0);
            sql.Start();
            string data = Path.Combine(WorkDir, "web" + resets + ".json");
            File.WriteAllText(data, webData);
            web = StubServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", data, "--token", "pelnenor-token," + CloudToken });
            web.Start();
            WebUrl = web.Urls.First();
            ConnectionString = $"Data Source=127.0.0.1,{sql.Port};Initial Catalog=TaldeRia;User ID=sa;Password=TaldeRia;Encrypt=False";
            WriteSettings($"127.0.0.1,{sql.Port}");
            using var con = Db();
            con.Execute("UPDATE eParametry SET api_url = @WebUrl", new { WebUrl });
            if (sqlRows != null) con.Execute(sqlRows);
        }

        public void WriteSettings(string server) => File.WriteAllText(Path.Combine(WorkDir, "TaldeRia.xml"),
            $"<SQL><DB><server>{server}</server><database>TaldeRia</database><user>sa</user><password>TaldeRia</password>" +
            "<VIPmes>0</VIPmes><VIProk>0</VIProk><klient_where></klient_where></DB></SQL>");

        /// <summary>Runs TaldeRia's Program.Main in the working folder, always with -q.</summary>
        public int Run(params string[] args)
        {
            Environment.CurrentDirectory = WorkDir;
            return (int)typeof(App).Assembly.EntryPoint.Invoke(null, new object[] { args.Append("-q").ToArray() });
        }

        public SqlConnection Db()
        {
            var con = new SqlConnection(ConnectionString);
            con.Open();
            return con;
        }

        /// <summary>What the web stand-in holds at the path (e.g. synchronizace/staty).</summary>
        public JToken Get(string path)
        {
            using var client = new HttpClient();
            return JToken.Parse(client.GetStringAsync(WebUrl + "/" + path).Result);
        }

        /// <summary>The lines TaldeRia logged in this working folder ("" before its first run).</summary>
        public string Log()
        {
            string dir = Path.Combine(WorkDir, "_SynchroLog");
            return Directory.Exists(dir) ? string.Join("\n", Directory.GetFiles(dir, "synchro-*.log").Select(File.ReadAllText)) : "";
        }

        /// <summary>Runs TaldeRia and returns its exit code and the lines it logged in this run.</summary>
        public (int Code, string Log) RunLogged(params string[] args)
        {
            int before = Log().Length;
            int code = Run(args);
            return (code, Log().Substring(before));
        }

        void Stop()
        {
            SqlConnection.ClearAllPools();
            sql?.Dispose();
            (web as IDisposable)?.Dispose();
        }

        public void Dispose()
        {
            Stop();
            try { Directory.Delete(WorkDir, true); } catch (IOException) { }
        }

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "TaldeRia.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
