using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.DTO.Exchange.Enum;
using JalveBex.Core.Office365.Graph;
using JalveBex.Core.Office365.Infrastructure.Models;
using Microsoft.Graph;
using Serilog;
using Task = System.Threading.Tasks.Task;

namespace JalveBex.Core.Office365.Providers {
    //https://docs.microsoft.com/en-us/graph/api/resources/event?view=graph-rest-1.0
    public class ExchangeProvider<TType>
        where TType : Entity {

        public ILogger Logger { get; }

        public ExchangeProvider(ILogger logger) {
            Logger = logger;
        }

        #region Delta Helpers

        /// <summary>
        /// A skip token takes precedence over a delta token, so paging within a round finishes
        /// before the next round starts; with neither, null makes the request start a full sync.
        /// </summary>
        protected QueryOption? GetQueryOption(SynchronizationToken? token) {
            if (!string.IsNullOrEmpty(token?.SkipToken)) {
                return new QueryOption("$skiptoken", token.SkipToken);
            }

            if (!string.IsNullOrEmpty(token?.DeltaToken)) {
                return new QueryOption("$deltatoken", token.DeltaToken);
            }

            return null;
        }

        /// <summary>
        /// OneDrive takes both token kinds in the single "token" parameter; drive names without a
        /// case here throw.
        /// </summary>
        protected QueryOption? GetQueryOption(SynchronizationToken? token, WellKnownDriveName driveName = WellKnownDriveName.None) {
            switch (driveName) {
                case WellKnownDriveName.None:
                    return GetQueryOption(token);
                case WellKnownDriveName.OneDrive: {
                        // From: https://docs.microsoft.com/en-us/graph/api/driveitem-delta?view=graph-rest-1.0&tabs=http#example-3-using-a-token-with-token-query-parameter
                        // Note: In most cases, your code should use the full predefined URL. The delta function also has a simplified token
                        // query parameter, which can be used to specify a token without including the full URL, as shown in the example below:
                        // https://graph.microsoft.com/v1.0/me/drive/root/delta?token={token}
                        if (!string.IsNullOrEmpty(token?.SkipToken)) {
                            return new QueryOption("token", token.SkipToken);
                        }

                        if (!string.IsNullOrEmpty(token?.DeltaToken)) {
                            return new QueryOption("token", token.DeltaToken);
                        }

                        return null;
                    }
            }

            throw new NotImplementedException($"'{driveName}' is not implemented yet");
        }

        #endregion Delta Helpers

        public OpenTypeExtension CreateAdditionalExtension(string originalObjectId) {
            OpenTypeExtension ext = new() {
                AdditionalData = new Dictionary<string, object>()
            };

            // Tags the item with its source id under the "OriginalId" key in an open extension
            // named "JalveBex", so restored items can be traced back to the items they came
            // from.
            ext.ExtensionName = "JalveBex";
            ext.AdditionalData.Add("OriginalId", originalObjectId);
            return ext;
        }
    }
}
