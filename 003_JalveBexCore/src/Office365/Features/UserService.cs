/*
 * Streams the tenant's users through a per-call UserProvider and yields those eligible for
 * synchronisation as TallatixUserRequest objects tagged with their purpose. A user needs a
 * non-blank mail and a purpose other than NONE. When licensedUsers is set, the user must also
 * either be a licensed member or have the SHARED purpose. Users whose checks or conversion throw
 * are logged and skipped, so the sequence carries on.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Graph;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Providers;
using Microsoft.Graph;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Features
{
    public class UserService
    {
        private readonly UserProvider.Factory _userProviderFactory;
        private const string Office365Member = "Member";

        public UserService(ILogger logger, Configuration configuration, UserProvider.Factory userProviderFactory)
        {
            Logger = logger;
            _userProviderFactory = userProviderFactory;
            Configuration = configuration;
        }

        private ILogger Logger { get; }

        private Configuration Configuration { get; }

        public async IAsyncEnumerable<TallatixUserRequest> GetActiveUsersAsync(TaskDetailsForAgent synchTask, IMSGraphProvider graphProvider, bool licensedUsers)
        {
            using var userProvider = _userProviderFactory.Invoke(Logger, graphProvider);
            // The task's cancellation token is passed both to the provider and to
            // WithCancellation, so cancelling stops the enumeration.
            await foreach (var user in userProvider.GetUsersAsync(new SynchronizationToken(Logger), synchTask.CancellationSource.Token).WithCancellation(synchTask.CancellationSource.Token))
            {
                TallatixUserRequest srUser = default;
                try
                {
                    if (IsValidOffice365User(user))
                    {
                        // There is one purpose lookup per valid user; users without a mail skip
                        // it.
                        var userPurpose = await userProvider.GetUserPurposeAsync(synchTask, Configuration, user.Id, synchTask.CancellationSource.Token);

                        if (userPurpose is UserPurpose.NONE)
                        {
                            continue;
                        }

                        if (licensedUsers)
                        {
                            // Either condition is enough: a SHARED user without licences is still
                            // yielded, and a user who meets both is converted twice with the same
                            // outcome.
                            if (IsActiveOffice365User(user))
                            {
                                srUser = user.ToTallatixUser();
                                srUser.UserPurpose = userPurpose;
                            }

                            if (userPurpose is UserPurpose.SHARED)
                            {
                                srUser = user.ToTallatixUser();
                                srUser.UserPurpose = userPurpose;
                            }
                        }
                        else
                        {
                            srUser = user.ToTallatixUser();
                            srUser.UserPurpose = userPurpose;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    Logger.Error(e, "Error while binding an Office365 user to a Tallatix user");
                }

                // The value is still null when the user failed a check or an exception was caught.
                if (srUser is not null)
                {
                    yield return srUser;
                }
            }
        }

        /// <summary>
        /// A null user, or a null, empty or whitespace mail, makes the user invalid.
        /// </summary>
        private bool IsValidOffice365User(User user) => !string.IsNullOrWhiteSpace(user?.Mail);

        private bool IsActiveOffice365User(User user)
        {
            if (!IsValidOffice365User(user))
            {
                return false;
            }

            // A null user or a null UserType turns the comparison into null, which
            // GetValueOrDefault reads as false; for example, "member" passes, while "Guest" makes
            // the method return false.
            if (!(user?.UserType?.Equals(Office365Member, StringComparison.InvariantCultureIgnoreCase)).GetValueOrDefault())
            {
                return default;
            }

            // At least one assigned licence is required, so a null or empty list fails.
            if (user.AssignedLicenses is null)
            {
                return default;
            }

            if (!user.AssignedLicenses.Any())
            {
                return default;
            }

            return true;
        }
    }
}
