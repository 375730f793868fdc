using System;

using JalveBex.Core.Infrastructure.Feature;

namespace JalveBex.Core.Office365.Features.Sharepoint
{
    public partial class DocumentLibraryBackupFeature : IAsyncDisposable, IBackupTask
    {
    }
}
