using System.Threading.Tasks;
using System.Threading;

namespace JalveBex.Core.SelridorRestCommunication
{
    /// <summary>
    /// Represents a delay mechanism
    /// </summary>
    public delegate Task DelayAsync(int ms, CancellationToken cancellationToken);
}
