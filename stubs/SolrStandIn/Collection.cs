// Part of the Solr stand-in (see Program.cs): one collection's documents, kept in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Fields = System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>;

namespace SolrStandIn
{
    internal class Collection
    {
        private readonly SortedDictionary<string, Fields> documents = new SortedDictionary<string, Fields>(StringComparer.Ordinal);

        /// <summary>
        /// An add (documents, atomic when a field has an update attribute) or a delete (by id, by query, or docs to update).
        /// </summary>
        public void Update(XElement command)
        {
            // Changes show in the next select at once, with no commit; Solr shows them only after
            // a commit or auto commit.
            lock (documents)
            {
                // Solr also takes commit, optimize and rollback commands; this stub refuses them
                // with a FormatException, which the handler answers with status 400.
                if (command.Name != "add" && command.Name != "delete")
                {
                    throw new FormatException("Unknown update command " + command.Name);
                }
                foreach (var element in command.Elements())
                {
                    if (element.Name == "doc")
                    {
                        update(element);
                    }
                    else if (element.Name == "id")
                    {
                        documents.Remove(element.Value);
                    }
                    else if (element.Name == "query")
                    {
                        var query = Query.Parse(element.Value);
                        foreach (var id in documents.Where(x => query(x.Value)).Select(x => x.Key).ToList())
                        {
                            documents.Remove(id);
                        }
                    }
                }
            }
        }

        private void update(XElement doc)
        {
            var fields = doc.Elements("field").ToList();
            string id = fields.Where(x => (string)x.Attribute("name") == "id" && x.Value.Length > 0).Select(x => x.Value).FirstOrDefault();
            if (id == null)
            {
                throw new FormatException("A document without id.");
            }
            Fields document;
            if (!fields.Any(x => x.Attribute("update") != null) || !documents.TryGetValue(id, out document))
            {
                document = documents[id] = new Fields();
            }
            var setFields = new HashSet<string>();
            foreach (var field in fields)
            {
                string name = (string)field.Attribute("name");
                List<string> values;
                if (!document.TryGetValue(name, out values))
                {
                    values = document[name] = new List<string>();
                }
                switch ((string)field.Attribute("update"))
                {
                    case "add":
                        values.Add(field.Value);
                        break;
                    case "remove":
                        values.RemoveAll(x => x == field.Value);
                        break;
                    default:
                        if (setFields.Add(name))
                        {
                            values.Clear();
                        }
                        if ((string)field.Attribute("null") != "true")
                        {
                            values.Add(field.Value);
                        }
                        break;
                }
                if (values.Count == 0)
                {
                    document.Remove(name);
                }
            }
            document["id"] = new List<string> { id };
        }

        /// <summary>
        /// The documents of q and every fq, paged by start and rows, with the fields of fl and the counts of each facet.field.
        /// </summary>
        public XElement Select(NameValueCollection parameters)
        {
            lock (documents)
            {
                var filters = new[] { parameters["q"] ?? "*:*" }.Concat(parameters.GetValues("fq") ?? new string[0]).Select(Query.Parse).ToList();
                var found = documents.Values.Where(x => filters.All(filter => filter(x))).ToList();
                int start = int.Parse(parameters["start"] ?? "0", CultureInfo.InvariantCulture);
                int rows = int.Parse(parameters["rows"] ?? "10", CultureInfo.InvariantCulture);
                var fieldList = (parameters["fl"] ?? "*").Split(',').Select(x => x.Trim()).ToList();
                // The response has no responseHeader, and every value is written as str, or as an
                // arr of str, whatever the field's type; Solr writes int, long, date and so on by
                // type.
                var response = new XElement("response", new XElement("result", new XAttribute("name", "response"),
                    new XAttribute("numFound", found.Count), new XAttribute("start", start),
                    found.Skip(start).Take(rows).Select(document => new XElement("doc",
                        document.Where(x => fieldList.Contains("*") || fieldList.Contains(x.Key)).Select(x => x.Value.Count == 1
                            ? new XElement("str", new XAttribute("name", x.Key), x.Value[0])
                            : new XElement("arr", new XAttribute("name", x.Key), x.Value.Select(value => new XElement("str", value))))))));
                if (parameters["facet"] == "true")
                {
                    // Facet values come out in the order first met, neither sorted by count nor
                    // cut to facet.limit as Solr does by default.
                    response.Add(new XElement("lst", new XAttribute("name", "facet_counts"), new XElement("lst", new XAttribute("name", "facet_fields"),
                        (parameters.GetValues("facet.field") ?? new string[0]).Select(field => new XElement("lst", new XAttribute("name", field),
                            found.Where(x => x.ContainsKey(field)).SelectMany(x => x[field].Distinct()).GroupBy(x => x)
                                .Select(x => new XElement("int", new XAttribute("name", x.Key), x.Count())))))));
                }
                return response;
            }
        }
    }

    /// <summary>
    /// The query forms the agent sends: *:*, field:value, field:"value", field:[* TO *], field:[* TO NOW-nMINUTES],
    /// (a OR b), a AND b, -a.
    /// </summary>
    internal class Query
    {
        private readonly List<string> tokens = new List<string>();
        private int position;

        public static Func<Fields, bool> Parse(string text)
        {
            var query = new Query(text);
            var result = query.or();
            // Two clauses side by side, which Solr's standard parser joins with its default
            // operator, leave tokens unread here and throw.
            if (query.position != query.tokens.Count)
            {
                throw new FormatException("Can't parse the query " + text);
            }
            return result;
        }

        private Query(string text)
        {
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '(' || c == ')' || c == '-')
                {
                    tokens.Add(c.ToString());
                    i++;
                }
                else
                {
                    var token = new StringBuilder();
                    while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != ')')
                    {
                        char end = text[i] == '"' ? '"' : text[i] == '[' ? ']' : '\0';
                        token.Append(text[i++]);
                        while (end != '\0' && i < text.Length && text[i] != end)
                        {
                            if (text[i] == '\\' && end == '"')
                            {
                                token.Append(text[i++]);
                            }
                            token.Append(text[i++]);
                        }
                        if (end != '\0' && i < text.Length)
                        {
                            token.Append(text[i++]);
                        }
                    }
                    tokens.Add(token.ToString());
                }
            }
        }

        private string peek()
        {
            return position < tokens.Count ? tokens[position] : null;
        }

        private Func<Fields, bool> or()
        {
            var left = and();
            while (peek() == "OR")
            {
                position++;
                var first = left;
                var right = and();
                left = x => first(x) || right(x);
            }
            return left;
        }

        private Func<Fields, bool> and()
        {
            var left = unary();
            while (peek() == "AND")
            {
                position++;
                var first = left;
                var right = unary();
                left = x => first(x) && right(x);
            }
            return left;
        }

        private Func<Fields, bool> unary()
        {
            string token = peek();
            position++;
            if (token == "-")
            {
                var inner = unary();
                return x => !inner(x);
            }
            if (token == "(")
            {
                var inner = or();
                if (peek() != ")")
                {
                    throw new FormatException("A query without ')'.");
                }
                position++;
                return inner;
            }
            if (token == null || token == ")")
            {
                throw new FormatException("A query without a term.");
            }
            return term(token);
        }

        private static Func<Fields, bool> term(string token)
        {
            if (token == "*:*")
            {
                return x => true;
            }
            int colon = token.IndexOf(':');
            if (colon < 1)
            {
                throw new FormatException("A term without field: " + token);
            }
            string field = token.Substring(0, colon);
            string value = token.Substring(colon + 1);
            Func<Fields, IEnumerable<string>> values = x => x.ContainsKey(field) ? x[field] : Enumerable.Empty<string>();
            if (value == "*")
            {
                return x => values(x).Any();
            }
            // Only inclusive [a TO b] ranges compared as dates are taken; Solr also has exclusive
            // {a TO b} bounds and compares string fields in text order.
            if (value.StartsWith("[") && value.EndsWith("]"))
            {
                string[] bounds = value.Substring(1, value.Length - 2).Split(new[] { " TO " }, StringSplitOptions.None);
                DateTime? low = date(bounds[0].Trim()), high = date(bounds[1].Trim());
                return x => values(x).Any(v =>
                {
                    DateTime parsed;
                    if (low == null && high == null)
                    {
                        return true;
                    }
                    return DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out parsed)
                        && (low == null || parsed >= low) && (high == null || parsed <= high);
                });
            }
            if (value.StartsWith("\"") && value.EndsWith("\"") && value.Length > 1)
            {
                value = value.Substring(1, value.Length - 2);
            }
            value = value.Replace("\\\"", "\"").Replace("\\\\", "\\");
            // The value must equal a stored value exactly; Solr would analyse text fields and
            // expand wildcards such as abc*.
            return x => values(x).Contains(value);
        }

        /// <summary>
        /// A range bound: *, a date, NOW or NOW-n(MINUTES|HOURS|DAYS).
        /// </summary>
        private static DateTime? date(string bound)
        {
            if (bound == "*")
            {
                return null;
            }
            if (!bound.StartsWith("NOW"))
            {
                return DateTime.Parse(bound, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }
            DateTime now = DateTime.UtcNow;
            if (bound.Length == 3)
            {
                return now;
            }
            string unit = new string(bound.Skip(4).SkipWhile(char.IsDigit).ToArray());
            int count = int.Parse(new string(bound.Skip(4).TakeWhile(char.IsDigit).ToArray()), CultureInfo.InvariantCulture) * (bound[3] == '-' ? -1 : 1);
            // Solr date math also takes SECONDS, MONTHS, YEARS and rounding such as NOW/DAY; those
            // throw here.
            switch (unit)
            {
                case "MINUTES":
                    return now.AddMinutes(count);
                case "HOURS":
                    return now.AddHours(count);
                case "DAYS":
                    return now.AddDays(count);
                default:
                    throw new FormatException("Unknown date unit " + unit);
            }
        }
    }
}
