/*
 * Lists the mailboxes that Get-Mailbox returns, through a remote Exchange PowerShell session, and
 * maps each one to a MailboxInformation. The steps run in a fixed order. On Windows the execution
 * policy is saved and set to RemoteSigned. The password becomes a SecureString inside a
 * PSCredential. A Basic-authentication session is then opened and imported, and Get-Mailbox is
 * piped into Select-Object. The finally block writes the saved policy back and removes the session
 * once one exists. Missing credentials skip all of this and return an empty list.
 */
using JalveBex.Core.Infrastructure.Helpers.Powershell;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Exchange;
using JalveBex.Core.Office365.Infrastructure.Exceptions;
using Microsoft.PowerShell;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers
{
    public class ExchangeManagementShellProvider : IExchangeManagementShellProvider
    {
        /// <summary>
        /// Passed as ConnectionUri together with AllowRedirection, so the service may move the
        /// session to another host.
        /// </summary>
        private const string _connectionUrl = "https://outlook.office365.com/powershell-liveid/";

        public ExchangeManagementShellProvider(ILogger logger)
        {
            Logger = logger;
        }

        private ILogger Logger { get; }

        public async Task<List<MailboxInformation>> GetMailboxInformationsAsync(MSGraphConfig config)
        {
            var mailboxInformations = new List<MailboxInformation>();

            // A null or empty username or password returns the empty list before any PowerShell
            // runs, so callers get no mailboxes rather than an error.
            if (string.IsNullOrEmpty(config.Username) || string.IsNullOrEmpty(config.UserPassword))
            {
                Logger.Information("User credentials are not set. Disabled shared mailbox synchronization.");
                return mailboxInformations;
            }

            // The helper stays alive until after the finally block, whose cleanup commands still
            // run through it.
            using (var ph = new PowerShellHelper())
            {
                // On Windows this starting value is replaced by the policy read below. The finally
                // block writes back whatever value it then holds.
                var currExecutionPolicy = ExecutionPolicy.Restricted;
                // Stays null until New-PSSession succeeds, so the finally block removes only a
                // session that was actually opened.
                PSSession psSession = null;

                try
                {
                    // The policy is read and changed only on Windows. The finally block tests the
                    // same condition, so other platforms never touch it.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        // First save current Powershell Exection Policy
                        currExecutionPolicy = await ph.InvokeCommandAsync<ExecutionPolicy>("Get-ExecutionPolicy", null);
                        // Then set the execution policy
                        await ph.InvokeCommandAsync("Set-ExecutionPolicy",
                            new KeyValuePair<string, object>("", ExecutionPolicy.RemoteSigned));
                    }

                    // Create secure password for Powershell auth
                    var securePassword = await ph.InvokeCommandAsync<SecureString>("ConvertTo-SecureString", 
                        new KeyValuePair<string, object>("String", config.UserPassword),
                        new KeyValuePair<string, object>("AsPlainText", null),
                        new KeyValuePair<string, object>("Force", null));

                    var psCredential = new PSCredential(config.Username, securePassword);

                    // Invoke command for Exchange Management Shell access
                    try
                    {
                        // A CmdletInvocationException is caught first and rethrown as it is, even
                        // if its message contains the credential phrase checked below.
                        psSession = await ph.InvokeCommandAsync<PSSession>("New-PSSession",
                            new KeyValuePair<string, object>("Credential", psCredential),
                            new KeyValuePair<string, object>("ConfigurationName", "Microsoft.Exchange"),
                            new KeyValuePair<string, object>("ConnectionUri", _connectionUrl),
                            new KeyValuePair<string, object>("Authentication", "Basic"),
                            new KeyValuePair<string, object>("AllowRedirection", null));
                    }
                    catch (CmdletInvocationException)
                    {
                        // already handled exception in Feature level
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Matching is by message text. Only failures carrying this phrase become
                        // IncorrectCredentialsException, and any other failure propagates
                        // unchanged.
                        if (e.Message.Contains("Basic Authorization failed"))
                        {
                            throw new IncorrectCredentialsException();
                        }
                        else throw;
                    }

                    // import the exchange management shell commands
                    await ph.InvokeCommandAsync("Import-PSSession",
                        new KeyValuePair<string, object>("", psSession),
                        new KeyValuePair<string, object>("DisableNameChecking", null));

                    // Built after Import-PSSession, so Get-Mailbox refers to the imported command.
                    // The using declaration disposes the pipeline at the end of the try block,
                    // before the finally block runs.
                    using var pipeline = ph.CreatePipelineHelper();

                    pipeline.AddCommand("Get-Mailbox");
                    // Trims each mailbox object to the three properties that the mapping below
                    // reads.
                    pipeline.AddCommand("Select-Object", new[]
                    {
                        new KeyValuePair<string, object>("Property", new [] { "MicrosoftOnlineServicesID", "ExternalDirectoryObjectId", "RecipientTypeDetails" })
                    });

                    var exchangeMailboxes = pipeline.Invoke();

                    try
                    {
                        // Select is deferred, so ToList must run inside this try for mapping
                        // errors to be caught here. A missing property makes SingleOrDefault
                        // return null, and reading its Value throws NullReferenceException. A
                        // duplicated property name makes SingleOrDefault throw
                        // InvalidOperationException instead. A null type string makes Enum.Parse
                        // throw ArgumentNullException.
                        mailboxInformations = exchangeMailboxes
                            .Select(s => new MailboxInformation
                            {
                                MicrosoftOnlineServicesId = (string)s.Properties.SingleOrDefault(a => a.Name == "MicrosoftOnlineServicesID").Value,
                                ExternalDirectoryObjectId = (string)s.Properties.SingleOrDefault(b => b.Name == "ExternalDirectoryObjectId").Value,
                                RecipientTypeDetails = MailboxInformation.GetRecipientTypeDetails((string)s.Properties.SingleOrDefault(c => c.Name == "RecipientTypeDetails").Value)
                            })
                            .ToList();
                    }
                    catch (NullReferenceException)
                    {
                        // Only the NullReferenceException case is turned into this exception, and
                        // the original is not attached as the inner exception.
                        throw new InvalidCastException("Can't get proper mailbox information from Exchange Management Shell");
                    }
                }
                finally
                {
                     // Writes the saved policy back on Windows even when a step above failed.
                     if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        await ph.InvokeCommandAsync("Set-ExecutionPolicy", new KeyValuePair<string, object>("", currExecutionPolicy));
                    }

                    // Runs after the policy reset, so an exception from Set-ExecutionPolicy would
                    // skip this removal.
                    if (psSession != null)
                    {
                        await ph.InvokeCommandAsync("Remove-PSSession", new KeyValuePair<string, object>("", psSession));
                    }
                }
            }
            return mailboxInformations;
        }
    }
}
