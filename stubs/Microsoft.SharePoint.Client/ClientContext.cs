// Replacement for Microsoft.SharePoint.Client (SharePoint Online CSOM, not served here): only the members the agent calls, written from its callers.
//
// THE WIRE (this replacement's own, served by stubs/M365/SharePointClientEndpoints.cs)
//
// ClientContext(url) talks to the site (web) at url. Load(...), and methods that create server objects
// (Web.EnsureUser), only queue queries; ExecuteQueryAsync() sends the queue in one request:
//
//   POST {url}/_vti_bin/client.svc/ProcessQuery
//   Content-Type: application/json; charset=utf-8
//   + every header that an ExecutingWebRequest handler added to WebRequestExecutor.RequestHeaders
//     (the agent adds "Authorization: Bearer <token>")
//
//   {"queries":[
//     {"path":[{"property":"Web"},{"method":"EnsureUser","args":["alice@contoso.com"]}],"select":null},
//     {"path":[{"property":"Web"},{"method":"EnsureUser","args":["alice@contoso.com"]}],"select":[]},
//     {"path":[{"property":"Web"}],"select":["WebTemplate","AllProperties"]}
//   ]}
//
//   path    how to reach the object from the context: "property" steps (Web, Site, AllProperties, File, Lists,
//           RootFolder, Navigation, QuickLaunch...; "Tenant" first on the admin site) and "method" steps with their
//           arguments (EnsureUser, GetById, GetItemById, GetNodeById, GetByUrl, SetProperty, SetFieldValue, Update,
//           DeleteObject...), in order. Arguments: strings, numbers, booleans, Guids as strings; a creation info as a
//           JSON object of its properties; a client object as {"path":[...]}; a stream as base64.
//           A method step that makes an object (AddItem, Add, CreateSite...) or runs an action once carries
//           "id":<number>: within one request the server runs it once, and later queries of the request that repeat
//           it reach the object it made. Its result holds "path", the object's own path (e.g.
//           [{"property":"Web"},{"property":"Lists"},{"method":"GetById","args":["<guid>"]},{"method":"GetItemById","args":[7]}]),
//           which the client sends instead of the creation step from then on.
//   select  null: evaluate the path only (the method runs, nothing comes back);
//           []: load the object's default scalar properties (of each element, for a collection), or, for a
//               method that returns a value (OpenBinaryStream, GetSiteScriptFromWeb), that value;
//           ["A","B.C"]: load these properties; a dotted name loads a property of an object-valued property.
//
// The server runs the queries in order and answers 200 with one result per query (null for select null, except
// {"isNull":false,"path":[...]} when the path ends with a creation step):
//
//   {"results":[null,
//     {"isNull":false,"properties":{"Id":7,"Title":"Alice","LoginName":"i:0#.f|membership|alice@contoso.com",...}},
//     {"isNull":false,"properties":{"WebTemplate":"GROUP",
//                                   "AllProperties":{"isNull":false,"properties":{"GroupType":"Public"}}}}]}
//
// Scalar values are JSON strings, numbers and booleans (Guids and ResourcePaths as strings, dates as ISO 8601
// strings, enums as numbers). An object-valued property comes back as a nested result; a PropertyValues object's
// properties, and a list item's "FieldValues", are field values. A collection's result holds "items": one result per
// element, each with its "path" (an element without one is reached as GetByIndex(i) of the collection). A method
// that returns a value answers {"isNull":false,"value":...} (binary content as a base64 string).
//
// A query that fails on the server stops the batch and the answer is 200 with
//
//   {"error":{"code":-2146232832,"typeName":"Microsoft.SharePoint.SPException","message":"..."}}
//
// which ExecuteQueryAsync throws as ServerException (ServerErrorCode = code). An HTTP error status (401 without a
// bearer token, 404 for no web at the URL, 429/503 when throttled) surfaces as the WebException of HttpWebRequest
// ("The remote server returned an error: (404) Not Found.", Response = HttpWebResponse). Queued queries stay
// queued until an answer arrives (so a retry after a WebException sends them again); an answer, results or
// error, empties the queue.
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Queues queries on client objects and sends them in one request (the wire above).
    /// </summary>
    public class ClientRuntimeContext : IDisposable
    {
        internal const string ProcessQueryPath = "/_vti_bin/client.svc/ProcessQuery";

        private readonly object _pendingLock = new();
        private readonly List<PendingQuery> _pending = new();
        private readonly Dictionary<long, JsonArray> _createdPaths = new();
        private bool _disposed;

        protected ClientRuntimeContext(string webFullUrl)
        {
            if (string.IsNullOrWhiteSpace(webFullUrl))
            {
                throw new ArgumentNullException(nameof(webFullUrl));
            }

            if (!Uri.TryCreate(webFullUrl, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                throw new ArgumentException($"'{webFullUrl}' is not an absolute http(s) URL.", nameof(webFullUrl));
            }

            Url = webFullUrl.TrimEnd('/');
        }

        /// <summary>The URL of the web the context was made with.</summary>
        public string Url { get; }

        /// <summary>Raised before each request is sent; handlers add headers (Authorization) to it.</summary>
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        /// <summary>
        /// Queues the loading of <paramref name="clientObject"/>: its default scalar properties, or only the
        /// properties the retrieval expressions name (<c>w =&gt; w.WebTemplate</c>, <c>w =&gt; w.AllProperties</c>,
        /// <c>i =&gt; i.File.UniqueId</c>).
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            ArgumentNullException.ThrowIfNull(clientObject);
            if (!ReferenceEquals(clientObject.Context, this))
            {
                throw new InvalidOperationException("The object belongs to another context.");
            }

            var select = new List<string>();
            foreach (var retrieval in retrievals ?? Array.Empty<Expression<Func<T, object>>>())
            {
                select.Add(MemberPath(retrieval));
            }

            clientObject.LoadedSelect = select;
            AddQuery(clientObject.Path, select, clientObject);
        }

        /// <summary>Sends the queued queries and fills the loaded objects from the answer.</summary>
        public async Task ExecuteQueryAsync()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            List<PendingQuery> batch;
            lock (_pendingLock)
            {
                batch = _pending.ToList();
            }

            if (batch.Count == 0)
            {
                return;
            }

            string body;
            lock (_pendingLock)
            {
                body = BuildRequestBody(batch, _createdPaths);
            }

            var request = (HttpWebRequest)WebRequest.Create(Url + ProcessQueryPath);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";

            ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs(new WebRequestExecutor(request.Headers)));

            var bytes = Encoding.UTF8.GetBytes(body);
            request.ContentLength = bytes.Length;
            await using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
            {
                await stream.WriteAsync(bytes).ConfigureAwait(false);
            }

            // A status outside 2xx throws WebException here, and the queue is kept for a retry.
            string answer;
            using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
            await using (var responseStream = response.GetResponseStream())
            using (var reader = new StreamReader(responseStream, Encoding.UTF8))
            {
                answer = await reader.ReadToEndAsync().ConfigureAwait(false);
            }

            lock (_pendingLock)
            {
                foreach (var query in batch)
                {
                    _pending.Remove(query);
                }
            }

            ApplyAnswer(batch, answer);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            lock (_pendingLock)
            {
                _pending.Clear();
                _createdPaths.Clear();
            }

            _disposed = true;
        }

        /// <summary>Queues a query; <paramref name="select"/> null only evaluates the path (a method call).</summary>
        internal void AddQuery(ObjectPath path, List<string> select, ClientObject target)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            lock (_pendingLock)
            {
                _pending.Add(new PendingQuery(path, select, target));
            }
        }

        private static string MemberPath(LambdaExpression retrieval)
        {
            var body = retrieval.Body;
            while (body is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } unary)
            {
                body = unary.Operand;
            }

            var names = new List<string>();
            while (body is MemberExpression member)
            {
                names.Insert(0, member.Member.Name);
                body = member.Expression;
            }

            if (body is not ParameterExpression || names.Count == 0)
            {
                throw new NotSupportedException($"The retrieval '{retrieval}' is not a chain of properties of its parameter.");
            }

            return string.Join(".", names);
        }

        private static string BuildRequestBody(List<PendingQuery> batch, IReadOnlyDictionary<long, JsonArray> createdPaths)
        {
            var queries = new JsonArray();
            foreach (var query in batch)
            {
                JsonNode select = null;
                if (query.Select != null)
                {
                    select = new JsonArray(query.Select.Select(name => (JsonNode)JsonValue.Create(name)).ToArray());
                }

                queries.Add(new JsonObject
                {
                    ["path"] = query.Path.ToJson(createdPaths),
                    ["select"] = select
                });
            }

            return new JsonObject { ["queries"] = queries }.ToJsonString();
        }

        private void ApplyAnswer(List<PendingQuery> batch, string answer)
        {
            JsonNode root;
            try
            {
                root = JsonNode.Parse(answer);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException("The server's answer to ProcessQuery is not JSON.", ex);
            }

            if (root?["error"] is JsonObject error)
            {
                throw new ServerException(
                    error["message"]?.GetValue<string>() ?? "The server reported an error.",
                    error["code"]?.GetValue<int>() ?? -1,
                    error["typeName"]?.GetValue<string>());
            }

            if (root?["results"] is not JsonArray results || results.Count != batch.Count)
            {
                throw new InvalidOperationException("The server's answer to ProcessQuery does not hold one result per query.");
            }

            for (var i = 0; i < batch.Count; i++)
            {
                if (results[i] is not JsonObject result)
                {
                    continue;
                }

                // The object a creation step made is reached by its own path from now on.
                if (batch[i].Path.CreationId is { } creationId && result["path"] is JsonArray createdPath)
                {
                    lock (_pendingLock)
                    {
                        _createdPaths[creationId] = (JsonArray)createdPath.DeepClone();
                    }
                }

                batch[i].Target?.ApplyResult(result);
            }
        }

        private sealed record PendingQuery(ObjectPath Path, List<string> Select, ClientObject Target);
    }

    /// <summary>The context of one SharePoint web, made from its URL.</summary>
    public class ClientContext : ClientRuntimeContext
    {
        private Web _web;
        private Site _site;

        public ClientContext(string webFullUrl) : base(webFullUrl)
        {
        }

        /// <summary>The web at the context's URL.</summary>
        public Web Web => _web ??= new Web(this, ObjectPath.Root.Property("Web"));

        /// <summary>The site collection holding the web.</summary>
        public Site Site => _site ??= new Site(this, ObjectPath.Root.Property("Site"));
    }

    /// <summary>Passed to <see cref="ClientRuntimeContext.ExecutingWebRequest"/> handlers.</summary>
    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs(WebRequestExecutor webRequestExecutor)
        {
            WebRequestExecutor = webRequestExecutor;
        }

        public WebRequestExecutor WebRequestExecutor { get; }
    }

    /// <summary>The request about to be sent; its headers go out with it.</summary>
    public class WebRequestExecutor
    {
        internal WebRequestExecutor(WebHeaderCollection requestHeaders)
        {
            RequestHeaders = requestHeaders;
        }

        public WebHeaderCollection RequestHeaders { get; }
    }
}
