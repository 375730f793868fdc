/*
 * Streams cloud directory users from the user provider and turns those that pass validation, the
 * task's location filters and, optionally, a licence-or-shared check into request objects.
 * GetActiveUsersAsync drives the flow: for each user it calls IsValidOffice365User, then
 * SkipUserByFilter, then asks the provider for the user's purpose before deciding whether to map
 * it. LogFilterInformation runs once at the start to record the active filters. Users are yielded
 * one at a time, so a caller can consume them lazily while the provider pages through results.
 */
using JalveBex.Core.DTO;
using JalveBex.Core.Infrastructure.Extensions;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.Graph;
using JalveBex.Core.Office365.Infrastructure.Extension;
using JalveBex.Core.Office365.Providers;
using JalveBex.Core.Tasks;
using Microsoft.Graph;
using Serilog;
using UserRequest = JalveBex.Core.Selridor.DTO.Request.UserRequest;
using UserPurpose = JalveBex.Core.Office365.DTO.Graph.UserPurpose;

namespace JalveBex.Core.Office365.Services;

public class UserService(
    ILogger logger,
    IUserProvider userProvider)
{
    public delegate UserService Factory(
        ILogger logger,
        IUserProvider userProvider,
        Configuration configuration);

    /// <summary>
    ///     Could be:
    ///     Guest
    ///     Member
    /// </summary>
    private const string Office365Member = "Member";

    private readonly IUserProvider _userProvider = userProvider;

    private ILogger Logger { get; } = logger;

    /// <summary>
    /// Lazily yields mapped users; when configLicensedUsers is false, every valid user that passes
    /// the filters is yielded regardless of licence or purpose. The task's cancellation token goes
    /// to both provider calls, so cancelling stops the listing and the per-user purpose lookups
    /// alike.
    /// </summary>
    public async IAsyncEnumerable<UserRequest> GetActiveUsersAsync(IImportCloudTask cloudTask, bool configLicensedUsers)
    {
        LogFilterInformation(cloudTask);

        Logger.DebugWithSource("Get licensed users '{LicensedUsers}'", nameof(UserService), nameof(GetActiveUsersAsync), configLicensedUsers);

        var synchronizationToken = new SynchronizationToken();

        UserRequest? tallatixUser = null;

        // Counts every user the provider returns, including ones later skipped, so the final log
        // reports the raw total rather than the number yielded.
        var counter = 0;
        var users = _userProvider.GetUsersAsync(synchronizationToken, cloudTask.CancellationSource.Token);

        await foreach (var item in users)
        {
            counter++;
            Logger.DebugWithSource("Get cloud user '{Mail}'", nameof(UserService), nameof(GetActiveUsersAsync), string.IsNullOrEmpty(item.Mail) ? item.Id : item.Mail);

            // Reset on each pass so that a user who is skipped or fails mapping cannot leave the
            // previous user's mapping to be yielded a second time.
            tallatixUser = null;
            try
            {
                if (!IsValidOffice365User(item))
                {
                    Logger.DebugWithSource("Invalid Office user '{Id}'", nameof(UserService), nameof(GetActiveUsersAsync), item.Id);
                    continue;
                }

                if (SkipUserByFilter(cloudTask, item))
                {
                    continue;
                }

                // One provider call per user that survives validation and filtering, made before
                // the licence check because a shared purpose can keep an unlicensed user.
                var userPurpose = await _userProvider.GetUserPurposeAsync(item.Id, cloudTask.CancellationSource.Token);
                // A user is kept if licensed OR shared; each check overwrites tallatixUser with an
                // equal mapping, so a user matching both is still yielded once.
                if (configLicensedUsers)
                {
                    var reasons = new List<string>();
                    if (IsLicensedOffice365User(item))
                    {
                        tallatixUser = item.ToTallatixUser();
                        tallatixUser.UserPurpose = userPurpose;
                    }
                    else
                    {
                        reasons.Add("Not licensed");
                    }
                    if (userPurpose is UserPurpose.SHARED)
                    {
                        tallatixUser = item.ToTallatixUser();
                        tallatixUser.UserPurpose = userPurpose;
                    }
                    else
                    {
                        reasons.Add($"User purpose '{userPurpose}'");
                    }
                    if (tallatixUser is null)
                    {
                        Logger.DebugWithSource("Skip user '{Mail}' by '{Reason}'", nameof(UserService), nameof(GetActiveUsersAsync), item.Mail, string.Join(", ", reasons));
                    }
                }
                else
                {
                    tallatixUser = item.ToTallatixUser();
                    tallatixUser.UserPurpose = userPurpose;
                }
            }
            catch (Exception exception)
            {
                // A failure for one user is logged and leaves tallatixUser null, so that user is
                // dropped and enumeration continues with the next.
                Logger.Error(exception, "Error while binding an Office365 user to a Tallatix user");
            }

            // The yield sits outside the try because C# does not allow yield return inside a try
            // block that has a catch clause.
            if (tallatixUser is not null)
            {
                yield return tallatixUser;
            }
        }

        Logger.DebugWithSource("Cloud users count {Count}", nameof(UserService), nameof(GetActiveUsersAsync), counter);
    }

    /// <summary>
    /// A user counts as valid only with a non-blank Mail; a null user is treated as invalid.
    /// </summary>
    private static bool IsValidOffice365User(User? user) => !string.IsNullOrWhiteSpace(user?.Mail);

    /// <summary>
    /// True only for a user with a mail, a UserType equal to Member ignoring case, and at least one
    /// assigned licence; for example a Guest with licences, or a Member whose AssignedLicenses is
    /// empty or null, returns false.
    /// </summary>
    private bool IsLicensedOffice365User(User? user)
    {
        if (!IsValidOffice365User(user))
        {
            return false;
        }

        if (string.IsNullOrEmpty(user!.UserType))
        {
            // A missing UserType is the only rejection here that is logged; the other checks
            // return false silently.
            Logger.WarningWithSource("User '{Mail}' doesn't have set field {FieldName}", nameof(UserService), nameof(GetActiveUsersAsync), user.Mail, nameof(User.UserType));
            return false;
        }

        if (!(user.UserType?.Equals(Office365Member, StringComparison.InvariantCultureIgnoreCase) ?? false))
        {
            return false;
        }

        if (user.AssignedLicenses is null)
        {
            return false;
        }

        return user.AssignedLicenses.Any();
    }

    /// <summary>
    /// Logs one information line per non-empty filter list, so UsageLocation with values US and DE
    /// is logged as 'US','DE'; nothing is logged when the task has no filter.
    /// </summary>
    private void LogFilterInformation(IImportCloudTask cloudTask)
    {
        static string GetQuotedAndJoinedValues(IEnumerable<string> values)
        {
            return string.Join(',', values.Select(s => $"'{s}'"));
        }

        void LogInformationLocal(string fieldName, List<string> values)
        {
            Logger.Information(
                "Filtering users using field: '{FieldName}' with values: {Values}",
                fieldName,
                GetQuotedAndJoinedValues(values));
        }

        if (cloudTask.UserFilter is not null)
        {
            if (cloudTask.UserFilter.UsageLocation?.Count > 0)
            {
                LogInformationLocal(nameof(User.UsageLocation), cloudTask.UserFilter.UsageLocation);
            }
            if (cloudTask.UserFilter.Country?.Count > 0)
            {
                LogInformationLocal(nameof(User.Country), cloudTask.UserFilter.Country);
            }
            if (cloudTask.UserFilter.OfficeLocation?.Count > 0)
            {
                LogInformationLocal(nameof(User.OfficeLocation), cloudTask.UserFilter.OfficeLocation);
            }
        }
    }

    /// <summary>
    /// Returns true as soon as a non-empty filter list lacks the user's value for that field,
    /// compared ordinally ignoring case; all non-empty lists must match, and null or empty lists
    /// impose no condition. For example, with UsageLocation ['us'] and Country ['DE'], a user in US
    /// and FR passes the first check and is skipped by the second.
    /// </summary>
    private bool SkipUserByFilter(IImportCloudTask cloudTask, User user)
    {
        var hasFilter = false;
        if (cloudTask.UserFilter?.UsageLocation?.Count > 0)
        {
            hasFilter = true;
            if (!cloudTask.UserFilter.UsageLocation!.Contains(user.UsageLocation!, StringComparer.OrdinalIgnoreCase))
            {
                Logger.DebugWithSource("Skip user '{Mail}' by filter '{Filter}'", nameof(UserService), nameof(SkipUserByFilter), user.Mail, nameof(User.UsageLocation));
                return true;
            }
        }
        if (cloudTask.UserFilter?.Country?.Count > 0)
        {
            hasFilter = true;
            if (!cloudTask.UserFilter.Country!.Contains(user.Country!, StringComparer.OrdinalIgnoreCase))
            {
                Logger.DebugWithSource("Skip user '{Mail}' by filter '{Filter}'", nameof(UserService), nameof(SkipUserByFilter), user.Mail, nameof(User.Country));
                return true;
            }
        }
        if (cloudTask.UserFilter?.OfficeLocation?.Count > 0)
        {
            hasFilter = true;
            if (!cloudTask.UserFilter.OfficeLocation!.Contains(user.OfficeLocation!, StringComparer.OrdinalIgnoreCase))
            {
                Logger.DebugWithSource("Skip user '{Mail}' by filter '{Filter}'", nameof(UserService), nameof(SkipUserByFilter), user.Mail, nameof(User.OfficeLocation));
                return true;
            }
        }
        return false;
    }
    
    /// <summary>
    /// Pairs the task's destination external id with its destination email, in that order.
    /// </summary>
    public static (string Id, string MailAddress) GetUserIdAndEmailByUserCloudTask(IUserCloudTask userCloudTask) => (userCloudTask.DestinationExternalSourceId, userCloudTask.DestinationExternalEmail);
}
