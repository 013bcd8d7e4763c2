// Stand-in for Apache Solr and for the agent's file processor (neither can be had here): one program
// on 127.0.0.1 and a port from its command line. Not Solr: an in-memory store that does the work the
// agent asks of Solr under /solr/<collection>/ (update, select, admin/ping), and a file processor
// (update/extract, status) that registers itself in a collection.
//   SolrStandIn <port> [<collection> <vault id> <instance power>]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace SolrStandIn
{
    public static class Program
    {
        private static readonly Dictionary<string, Collection> collections = new Dictionary<string, Collection>();
        private static int instancePower;
        private static int load;

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            if (args.Length > 3)
            {
                instancePower = int.Parse(args[3]);
                register(args[1], port, args[2]);
            }
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}", port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(x => handle(context));
            }
        }

        private static Collection collection(string name)
        {
            lock (collections)
            {
                Collection found;
                if (!collections.TryGetValue(name, out found))
                {
                    found = collections[name] = new Collection();
                }
                return found;
            }
        }

        private static void register(string collectionName, int port, string vaultId)
        {
            collection(collectionName).Update(new XElement("add", new XElement("doc",
                field("id", "fp-" + port), field("ai_d_s_queue_type", "FileProcessorRecord"), field("ai_d_s_host", "127.0.0.1"),
                field("ai_d_s_port", port.ToString()), field("ai_d_s_vault_id", vaultId),
                field("ai_d_i_instance_power", instancePower.ToString()), field("ai_d_s_timestamp", DateTime.UtcNow.Ticks.ToString()))));
        }

        private static XElement field(string name, string value, string update = null)
        {
            var element = new XElement("field", new XAttribute("name", name), value);
            if (update != null)
            {
                element.Add(new XAttribute("update", update));
            }
            return element;
        }

        private static void handle(HttpListenerContext context)
        {
            int status = 200;
            XElement answer;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                // A form POST takes its parameters from the body alone; Solr also reads those of
                // the URL's query string.
                NameValueCollection parameters = context.Request.HttpMethod == "POST" && !(context.Request.ContentType ?? "").StartsWith("text/xml")
                    ? HttpUtility.ParseQueryString(body) : context.Request.QueryString;
                string handler = string.Join("/", path.Skip(2));
                if (path[0] == "status")
                {
                    answer = new XElement("response", number("instance_power", instancePower), number("load", load));
                }
                else if (path[0] != "solr" || path.Length < 3)
                {
                    status = 404;
                    answer = new XElement("response", new XElement("str", new XAttribute("name", "error"), "Not found"));
                }
                else if (handler == "admin/ping")
                {
                    answer = new XElement("response", new XElement("str", new XAttribute("name", "status"), "OK"));
                }
                else if (handler == "update")
                {
                    collection(path[1]).Update(XElement.Parse(body));
                    // Solr's update response has a responseHeader with status and QTime; here only
                    // a status of 0 is sent.
                    answer = new XElement("response", number("status", 0));
                }
                else if (handler == "select")
                {
                    answer = collection(path[1]).Select(parameters);
                }
                else if (handler == "update/extract")
                {
                    answer = extract(collection(path[1]), parameters);
                }
                else
                {
                    status = 404;
                    answer = new XElement("response", new XElement("str", new XAttribute("name", "error"), "Unknown handler " + handler));
                }
            }
            catch (Exception exception)
            {
                status = exception is FormatException ? 400 : 500;
                answer = new XElement("response", new XElement("str", new XAttribute("name", "error"), exception.Message));
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static XElement number(string name, int value)
        {
            return new XElement("int", new XAttribute("name", name), value);
        }

        /// <summary>
        /// The file processor: reads the file from its URL, sets its text and the given fields on the document,
        /// then removes the item's in-progress queue records, and answers its load.
        /// </summary>
        private static XElement extract(Collection target, NameValueCollection parameters)
        {
            Interlocked.Increment(ref load);
            try
            {
                string id = parameters["literal.id"];
                string text;
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    // The file's bytes are read as UTF-8 text and stored as they are; Solr's
                    // extract handler parses formats such as PDF into text first.
                    text = client.DownloadString(parameters["stream.url"]);
                }
                var document = new XElement("doc", field("id", id), field(parameters["fmap.content"], text, "set"));
                foreach (string key in parameters.AllKeys.Where(x => x.StartsWith("literal.") && x != "literal.id"))
                {
                    foreach (string value in parameters.GetValues(key))
                    {
                        document.Add(field(key.Substring("literal.".Length), value, "set"));
                    }
                }
                target.Update(new XElement("add", document));
                target.Update(new XElement("delete", new XElement("query", string.Format(
                    "ai_d_s_queue_type:QueueRecord AND ai_d_s_indexed_id:\"{0}\" AND ai_d_s_status:InProgress", id))));
            }
            finally
            {
                Interlocked.Decrement(ref load);
            }
            return new XElement("response", number("load", load));
        }
    }
}
