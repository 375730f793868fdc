/*
 * Declares an async contract that takes an MSGraphConfig and yields a list of MailboxInformation
 * entries.
 */
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using System.Collections.Generic;
using System.Management.Automation;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers
{
    public interface IExchangeManagementShellProvider
    {
        Task<List<MailboxInformation>> GetMailboxInformationsAsync(MSGraphConfig config);
    }
}
