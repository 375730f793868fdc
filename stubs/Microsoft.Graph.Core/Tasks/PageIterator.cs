// Replacement for Microsoft.Graph.Core 2.x (not served here), written from the callers in Microsoft.Graph 4.54.0 and this project.
using System.Reflection;

namespace Microsoft.Graph
{
    /// <summary>
    /// Calls a callback for every item of a collection, page after page: after the items of a page it
    /// sends the page's NextPageRequest (set by the generated page classes from @odata.nextLink),
    /// until there is none or the callback returns false.
    /// </summary>
    public class PageIterator<TEntity>
    {
        private IBaseClient client;
        private ICollectionPage<TEntity> currentPage;
        private Queue<TEntity> pageItems;
        private Func<TEntity, bool> processPageItemCallback;
        private Func<IBaseRequest, IBaseRequest> requestConfigurator;

        private PageIterator()
        {
        }

        /// <summary>The @odata.deltaLink of the last page, when the collection is a delta query.</summary>
        internal string Deltalink { get; private set; }

        public static PageIterator<TEntity> CreatePageIterator(
            IBaseClient client,
            ICollectionPage<TEntity> page,
            Func<TEntity, bool> callback,
            Func<IBaseRequest, IBaseRequest> requestConfigurator = null)
        {
            return new PageIterator<TEntity>
            {
                client = client ?? throw new ArgumentNullException(nameof(client)),
                currentPage = page ?? throw new ArgumentNullException(nameof(page)),
                pageItems = new Queue<TEntity>(page.CurrentPage ?? new List<TEntity>()),
                processPageItemCallback = callback ?? throw new ArgumentNullException(nameof(callback)),
                requestConfigurator = requestConfigurator,
            };
        }

        public Task IterateAsync()
        {
            return IterateAsync(CancellationToken.None);
        }

        public async Task IterateAsync(CancellationToken token)
        {
            while (true)
            {
                while (pageItems.Count > 0)
                {
                    token.ThrowIfCancellationRequested();
                    if (!processPageItemCallback(pageItems.Dequeue()))
                    {
                        // The stub simply returns once the callback gives false and keeps no
                        // paused state, whereas the library marks the iterator paused so that
                        // ResumeAsync can continue.
                        return;
                    }
                }

                // The stub keeps Deltalink internal, while the library's PageIterator exposes it
                // publicly along with Nextlink and a State property, which this stub does not
                // track.
                Deltalink = ReadLink(currentPage, CoreConstants.Serialization.ODataDeltaLink) ?? Deltalink;
                var nextPage = await GetNextPageAsync(token).ConfigureAwait(false);
                if (nextPage == null)
                {
                    return;
                }

                currentPage = nextPage;
                foreach (var item in nextPage.CurrentPage ?? new List<TEntity>())
                {
                    pageItems.Enqueue(item);
                }
            }
        }

        private async Task<ICollectionPage<TEntity>> GetNextPageAsync(CancellationToken token)
        {
            var property = currentPage.GetType().GetProperty("NextPageRequest", BindingFlags.Public | BindingFlags.Instance);
            if (property?.GetValue(currentPage) is not IBaseRequest request)
            {
                return null;
            }

            if (requestConfigurator != null)
            {
                request = requestConfigurator(request) ?? request;
            }

            var getAsync = request.GetType().GetMethod("GetAsync", new[] { typeof(CancellationToken) });
            if (getAsync == null)
            {
                throw new InvalidOperationException($"{request.GetType().FullName} has no GetAsync(CancellationToken) to fetch the next page.");
            }

            var task = (Task)getAsync.Invoke(request, new object[] { token });
            await task.ConfigureAwait(false);
            return task.GetType().GetProperty("Result")?.GetValue(task) as ICollectionPage<TEntity>;
        }

        private static string ReadLink(ICollectionPage<TEntity> page, string name)
        {
            if (page.AdditionalData != null && page.AdditionalData.TryGetValue(name, out var link) && link != null)
            {
                return link is System.Text.Json.JsonElement element && element.ValueKind == System.Text.Json.JsonValueKind.String
                    ? element.GetString()
                    : link.ToString();
            }

            return null;
        }
    }
}
