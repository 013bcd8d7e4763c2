/*
 * Sets up each test's environment. A temporary folder gets a copy of the vault file and of
 * innovator.xml, with the text 8983 replaced by a free port. The constructor logs in to that
 * database through IOM and starts SolrStandIn.exe under mono on the same port. The factory methods
 * build SolrHelper, ArasHelper and TaskManager objects with one shared Logger, so every message
 * they write lands in Log. Dispose ends the Solr process, closes the optional proxy and deletes
 * the folder. The assembly attribute runs tests one at a time, so the process-wide singletons and
 * processes are never shared by concurrent tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Aras.IOM;
using ArasES_Models;
using ArasES_TaskManager;
using ElraBex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The stand-ins of one test: a copy of tests/data as the Innovator database, and the Solr stand-in
    /// (with a file processor of vault V1) on a free port, which the database's ES_SolrUrl points at.
    /// </summary>
    public sealed class Stands : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The concurrent queue allows entries from any thread; tests search it with Contains.
        /// </summary>
        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        /// <summary>
        /// An Action of message, method and type; each entry is stored as "method: message", and
        /// the type is dropped.
        /// </summary>
        public readonly Delegate Logger;
        /// <summary>
        /// A Guid in "N" format gives every instance its own folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "aes-" + Guid.NewGuid().ToString("N"));
        public readonly string DatabasePath;
        public readonly int Port;
        public string SolrUrl => string.Format("http://127.0.0.1:{0}/solr/aes", Port);
        public readonly Innovator Innovator;
        private Process solr;
        private HttpListener proxy;

        public Stands(bool withFileProcessor = true)
        {
            Logger = new Action<string, string, string>((message, method, type) => Log.Enqueue(method + ": " + message));
            // The port is chosen before the database copy is written, so the copy can point at it.
            Port = FreePort();
            Directory.CreateDirectory(Path.Combine(Folder, "vault", "FL1"));
            File.Copy(Path.Combine(Bin, "data", "vault", "FL1", "notes.txt"), Path.Combine(Folder, "vault", "FL1", "notes.txt"));
            DatabasePath = Path.Combine(Folder, "innovator.xml");
            // Every occurrence of that text in the database file is replaced by the chosen port.
            File.WriteAllText(DatabasePath, File.ReadAllText(Path.Combine(Bin, "data", "innovator.xml")).Replace("8983", Port.ToString()));
            HttpServerConnection connection = IomFactory.CreateHttpServerConnection(DatabasePath, "db", "admin", "password");
            connection.Login();
            Innovator = IomFactory.CreateInnovator(connection);
            StartSolr(withFileProcessor);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Points ES_SolrUrl at a proxy of the Solr stand-in that refuses every update and passes on the rest.
        /// </summary>
        public void RefuseSolrUpdates()
        {
            // The proxy listens on another free port, separate from the Solr process.
            string url = string.Format("http://127.0.0.1:{0}/", FreePort());
            proxy = new HttpListener();
            proxy.Prefixes.Add(url);
            proxy.Start();
            new Thread(() =>
            {
                HttpListenerContext context;
                // The loop ends when next returns null, which happens once the listener is closed
                // in Dispose.
                while ((context = next(proxy)) != null)
                {
                    // Each answer starts empty with status 500. Only a forwarded non-update
                    // request that succeeds sets 200, and a WebException keeps the 500.
                    byte[] answer = new byte[0];
                    string target = string.Format("http://127.0.0.1:{0}{1}", Port, context.Request.Url.PathAndQuery);
                    context.Response.StatusCode = 500;
                    try
                    {
                        using (var client = new WebClient())
                        {
                            client.Headers[HttpRequestHeader.ContentType] = context.Request.ContentType;
                            if (!context.Request.Url.AbsolutePath.EndsWith("/update"))
                            {
                                // A POST body is read to its declared length and forwarded with
                                // the same content type; any other method is forwarded as a GET.
                                answer = context.Request.HttpMethod == "POST"
                                    ? client.UploadData(target, new BinaryReader(context.Request.InputStream).ReadBytes((int)context.Request.ContentLength64))
                                    : client.DownloadData(target);
                                context.Response.StatusCode = 200;
                            }
                        }
                    }
                    catch (WebException)
                    {
                    }
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            // The stored value keeps the solr/aes path of SolrUrl, so clients that read it reach
            // the same core through the proxy.
            Edit("Variable", "VAR1", "value", url + "solr/aes");
        }

        /// <summary>
        /// Any exception, such as the one GetContext throws after Close, becomes null and stops the
        /// proxy loop.
        /// </summary>
        private static HttpListenerContext next(HttpListener listener)
        {
            try
            {
                return listener.GetContext();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void StartSolr(bool withFileProcessor = true)
        {
            // Extra arguments are added only with the file processor; without them the process
            // gets just the port.
            solr = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1}{2}", Path.Combine(Bin, "SolrStandIn.exe"), Port, withFileProcessor ? " aes V1 4" : ""))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the process writes its first line, so no request is sent before it is
            // listening.
            solr.StandardOutput.ReadLine();
        }

        public void StopSolr()
        {
            // WaitForExit after Kill lets StartSolr reuse the same port once the old process is
            // gone.
            solr.Kill();
            solr.WaitForExit();
        }

        public ArasHelper Aras()
        {
            return new ArasHelper(Logger, DatabasePath, "db", "admin", "password");
        }

        public SolrHelper Solr()
        {
            return new SolrHelper(Logger, SolrUrl);
        }

        /// <summary>
        /// A document of the type, its root P1 and the fields given as name, value pairs.
        /// </summary>
        public static Document Doc(string id, string type, params string[] fields)
        {
            // Root P1 of type Part is fixed for every document. The fields are read as pairs, so
            // Doc("D1", "Document", "aes_root_ids", "P1") gives aes_doc_type Document and
            // aes_root_ids P1. An odd count throws on the last index.
            var result = new Document(id, "P1", "Q", type, "Part");
            result.AddProperty("aes_doc_type", type);
            for (int i = 0; i < fields.Length; i += 2)
            {
                result.AddProperty(fields[i], fields[i + 1]);
            }
            return result;
        }

        /// <summary>
        /// All documents are queued, then sent in one flush that must succeed.
        /// </summary>
        public void Seed(params Document[] documents)
        {
            SolrHelper solr = Solr();
            foreach (var document in documents)
            {
                solr.UpdateSet(document.sId, document.lstProperties);
            }
            Assert.True(solr.SendSolrUpdate());
        }

        /// <summary>
        /// The values of a field of a Solr document, or null when there is no such document.
        /// </summary>
        public string[] Values(string id, string field)
        {
            // SingleOrDefault gives null for a missing document, and ?. passes that on. An
            // existing document without the field gives an empty array instead, which is how tests
            // tell "deleted" from "cleared".
            Document document = Aras().GetDocPropValues(Solr().GetSolrDocuments(new List<string> { id })).SingleOrDefault();
            // Values are turned into strings, so an integer 5 reads as "5".
            return document?.lstProperties.Where(x => x.Key == field).Select(x => x.Value.ToString()).ToArray();
        }

        /// <summary>
        /// Reads one stored Innovator item.
        /// </summary>
        public Item Get(string type, string property, string value)
        {
            Item item = Innovator.newItem(type, "get");
            item.setProperty(property, value);
            // The result of apply is returned unchecked; callers read properties from it or test
            // for an error.
            return item.apply();
        }

        public void Edit(string type, string id, string property, string value)
        {
            Item item = Innovator.newItem(type, "edit");
            item.setID(id);
            item.setProperty(property, value);
            // An error result from the edit fails the test.
            Assert.False(item.apply().isError());
        }

        public TaskManager Agent()
        {
            return new TaskManager(Logger, Aras(), "AGENT", "admin", "hash", "db");
        }

        public string State(string crawlerId, string property)
        {
            // An absent property reads as an empty string, which the WaitFor conditions compare
            // against.
            return Get("ES_CrawlerState", "source_id", crawlerId).getProperty(property, string.Empty);
        }

        /// <summary>
        /// Makes the crawler the agent's only active one, and runs a round of the scheduler, which starts it.
        /// </summary>
        public TaskManager Start(string crawlerId)
        {
            // CR_CLEAN is switched off before the requested crawler is switched on, so
            // Start("CR_CLEAN") ends with it active again.
            Edit("ES_Crawler", "CR_CLEAN", "crawler_state", "Inactive");
            Edit("ES_Crawler", crawlerId, "crawler_state", "Active");
            CrawlersStates.Instance.Remove(crawlerId);
            TaskManager agent = Agent();
            agent.RunRound();
            return agent;
        }

        /// <summary>
        /// Runs the crawler as the scheduler does and waits until its run ends.
        /// </summary>
        public TaskManager Run(string crawlerId)
        {
            TaskManager agent = Start(crawlerId);
            // ca_finish is filled when the run ends, so polling it waits for the background run.
            WaitFor(() => State(crawlerId, "ca_finish") != string.Empty);
            return agent;
        }

        /// <summary>
        /// Checks the condition every 200 ms and fails the test with "Timed out." once the limit,
        /// 120 seconds by default, has passed.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 120)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "Timed out.");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // The process may already be gone after a test called StopSolr, so it is killed only
            // while it is still running.
            if (!solr.HasExited)
            {
                StopSolr();
            }
            // proxy is null unless RefuseSolrUpdates ran; closing it makes GetContext throw, which
            // ends the forwarding thread.
            proxy?.Close();
            Directory.Delete(Folder, true);
        }
    }
}
