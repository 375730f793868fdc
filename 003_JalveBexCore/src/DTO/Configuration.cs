/*
 * Holds the agent's runtime settings. They are first filled from local settings and the local
 * agent config, then refreshed from config sent by the server. The constructor stores the settings
 * and a partial copy before it applies the local config, because Guid and the agent name are read
 * from that copy. UpdateRemoteConfig applies the heartbeat, update time, jobs, logs and task
 * values, in that order. Job concurrency and log settings each carry a source, and a value that
 * came from File is not replaced by one marked Remote.
 */
using JalveBex.Core.Data;
using JalveBex.Core.DTO.Config;
using JalveBex.Core.Infrastructure.Logging;
using Newtonsoft.Json;
using Serilog;
using System.Diagnostics.CodeAnalysis;

namespace JalveBex.Core.DTO;

public sealed class Configuration
{
    /// <summary>
    /// A copy of the settings taken at construction. Credentials and Guid read from this copy, not
    /// from SelridorSettings.
    /// </summary>
    private SelridorSettings _originalSelridorSettings;
    /// <summary>
    /// Starts as NotSet, the enum default. It records the source of the last accepted job
    /// concurrency value, so that a File value blocks later Remote ones.
    /// </summary>
    private ConfigurationSource _jobsConcurrencySizeSource;

    /// <summary>
    /// Stays 1 until a jobs section supplies a positive value.
    /// </summary>
    public int JobConcurrencySize { get; private set; } = 1;

    /// <summary>
    /// Replaced only when a task config carries a positive ConcurrencySize.
    /// </summary>
    public int ConcurrencySize { get; private set; } = 5;

    public int ArchiveBatchSize { get; private set; } = 20;

    /// <summary>
    /// Items or folders asked for in one EWS page (FindItems, FindFolders).
    /// </summary>
    public int CountPerPage { get; private set; } = 100;

    /// <summary>
    /// Changes asked for in one EWS synchronization call (the service allows 512 at most).
    /// </summary>
    public int SyncAmount { get; private set; } = 512;

    /// <summary>
    /// Starts at DateTime.MinValue.Ticks, which is 0, and takes the server's value on each remote
    /// update.
    /// </summary>
    public long UpdateTime { get; private set; } = DateTime.MinValue.Ticks;

    /// <summary>
    /// Replaced whole, never merged, by a file or remote log section.
    /// </summary>
    public LogConfigSection Logs { get; private set; } = new LogConfigSection();

    public Configuration(SelridorSettings selridorSettings, AgentConfig agentConfig)
    {
        // selridorSettings is checked inside UpdateConfigForSelridor. agentConfig is checked here.
        ArgumentNullException.ThrowIfNull(agentConfig, nameof(agentConfig));

        // This must run before UpdateFromLocalAgentConfig, which reads _originalSelridorSettings for
        // Guid and Name.
        UpdateConfigForSelridor(selridorSettings);
        UpdateFromLocalAgentConfig(agentConfig);

        // Both values were assigned by UpdateConfigForSelridor, which throws on a null argument
        // before assigning, so these checks pass whenever that call returned.
        ArgumentNullException.ThrowIfNull(_originalSelridorSettings, nameof(_originalSelridorSettings));
        ArgumentNullException.ThrowIfNull(SelridorSettings, nameof(SelridorSettings));
    }

    #region Configuration
    public string Name { get; private set; }

    public string Guid { get; private set; }

    public SelridorSettings SelridorSettings { get; private set; }

    public string UserAgent { get; private set; }

    public bool IgnoreCertificate { get; private set; }

    public SelridorCredential Credentials => _originalSelridorSettings.GetCredential();
    #endregion

    #region Setup
    public bool LicensedUsers { get; private set; }

    public ChaosHandlerTest ChaosHandlerTest { get; private set; }
    #endregion

    #region Server
    public string ServerAddress { get; private set; }

    public int ServerRetries { get; set; }

    /// <summary>
    /// Fixed at 20 seconds; no config section sets it.
    /// </summary>
    public TimeSpan RetryTime { get; } = TimeSpan.FromMilliseconds(20000);

    public TimeSpan HeartBeatInterval { get; private set; }
    #endregion
    public TimeSpan TimeoutOverall { get; private set; }

    public TimeSpan TimeoutRequest { get; private set; }

    public int Retries { get; private set; }

    #region Task
    public TimeSpan RestoreItemInterval { get; private set; }
    #endregion

    #region Methods
    /// <summary>
    /// Timeout values are in seconds. When Timeout is null, the three TimeSpans keep their earlier
    /// values. Retries is always overwritten, 0 included. For example, Request = 30 gives 30 s for
    /// both TimeoutRequest and RestoreItemInterval.
    /// </summary>
    public void UpdateTaskConfig(TaskConfigSection taskConfig)
    {
        if (taskConfig is null)
        {
            throw new ArgumentNullException(nameof(taskConfig));
        }

        if (taskConfig.Timeout is not null)
        {
            TimeoutOverall = TimeSpan.FromSeconds(taskConfig.Timeout.Overall);
            TimeoutRequest = TimeSpan.FromSeconds(taskConfig.Timeout.Request);
            // Uses the request timeout rather than a separate setting.
            RestoreItemInterval = TimeSpan.FromSeconds(taskConfig.Timeout.Request);
        }

        Retries = taskConfig.Retries;

        if (taskConfig.ConcurrencySize > 0)
        {
            ConcurrencySize = taskConfig.ConcurrencySize;
        }
    }

    /// <summary>
    /// Jobs, Logs and TaskConfig must each be non-null, or their update method throws. The
    /// heartbeat and update time set before that point stay changed.
    /// </summary>
    public void UpdateRemoteConfig(RemoteAgentConfig agentConfig)
    {
        ArgumentNullException.ThrowIfNull(agentConfig, nameof(agentConfig));

        // The server sends the interval in seconds.
        HeartBeatInterval = TimeSpan.FromSeconds(agentConfig.HeartbeatInterval);

        UpdateTime = agentConfig.UpdateTime;

        UpdateJobConfig(agentConfig.Jobs);

        if (UpdateLogConfig(agentConfig.Logs))
        {
            Log.Logger.Information("Log configuration update from server. Current log level: {Level}", agentConfig.Logs.Level);
        }

        UpdateTaskConfig(agentConfig.TaskConfig);

        // Writes the whole remote config as JSON, at Debug level only.
        Log.Logger.Debug("Configuration: {RemoteConfig}", JsonConvert.SerializeObject(agentConfig));
    }

    /// <summary>
    /// Non-positive sizes are ignored. Example: a file sets 4 with Source File, then the server
    /// sends 8 with Source Remote, and the size stays 4. A later File value, or a Remote value
    /// after a Remote one, replaces it.
    /// </summary>
    private void UpdateJobConfig(JobConfigSection jobConfig)
    {
        if (jobConfig is null)
        {
            throw new ArgumentNullException(nameof(jobConfig));
        }

        if (jobConfig.ConcurrencySize <= 0)
        {
            return;
        }

        if (_jobsConcurrencySizeSource == ConfigurationSource.File && jobConfig.Source == ConfigurationSource.Remote)
        {
            return;
        }

        JobConcurrencySize = jobConfig.ConcurrencySize;

        // Stores the source so the precedence check holds on later calls.
        _jobsConcurrencySizeSource = jobConfig.Source;
    }

    /// <summary>
    /// Returns true only when the section was applied and the logger was reconfigured.
    /// </summary>
    private bool UpdateLogConfig([NotNull] LogConfigSection logConfig)
    {
        ArgumentNullException.ThrowIfNull(logConfig, nameof(logConfig));

        // File-sourced log settings win over remote ones; the caller then skips its log message.
        if (Logs?.Source == ConfigurationSource.File && logConfig.Source == ConfigurationSource.Remote)
        {
            return false;
        }

        Logs = logConfig;

        // The helper reads this instance, so Logs must be assigned first.
        LoggerHelper.ChangeLoggerConfiguration(this);

        return true;
    }

    /// <summary>
    /// Keeps the given object as SelridorSettings and builds a separate copy for credentials and
    /// identity.
    /// </summary>
    private void UpdateConfigForSelridor(SelridorSettings selridorSettings)
    {
        SelridorSettings = selridorSettings ?? throw new ArgumentNullException(nameof(selridorSettings));

        // Only these fields are copied. Any other field of SelridorSettings is missing from the copy.
        _originalSelridorSettings = new SelridorSettings
        {
            ID = selridorSettings.ID,
            Password = selridorSettings.Password,
            AgentGuid = selridorSettings.AgentGuid,
            AgentName = selridorSettings.AgentName,
            SelridorServer = selridorSettings.SelridorServer,
            ModificationDate = selridorSettings.ModificationDate
        };
    }

    /// <summary>
    /// The Agent and Server sections are required; Logs and Jobs are optional. ArchiveBatchSize,
    /// LicensedUsers and UserAgent are taken as given, with no positivity check.
    /// </summary>
    private void UpdateFromLocalAgentConfig(AgentConfig agentConfig)
    {
        ArgumentNullException.ThrowIfNull(agentConfig.Agent, nameof(agentConfig.Agent));

        ArgumentNullException.ThrowIfNull(agentConfig.Server, nameof(agentConfig.Server));

        Guid = _originalSelridorSettings.AgentGuid;

        ArchiveBatchSize = agentConfig.Agent.ArchiveBatchSize;

        LicensedUsers = agentConfig.Agent.LicensedUsers;

        UserAgent = agentConfig.Agent.UserAgent;

        Name = GetAgentName(agentConfig.Agent);

        //Server
        ServerAddress = agentConfig.Server.Address;

        IgnoreCertificate = agentConfig.Server.IgnoreCertificate;

        ServerRetries = agentConfig.Server.Retries;

        //Logs
        if (agentConfig.Agent.Logs != null)
        {
            // Unlike UpdateLogConfig, this assignment does not call
            // LoggerHelper.ChangeLoggerConfiguration.
            Logs = agentConfig.Agent.Logs;

            if (Logs.Source == ConfigurationSource.File)
            {
                Log.Logger.Information("Log configuration update from file. Current log level: {Level}", Logs.Level);
            }
        }

        //Jobs
        if (agentConfig.Agent.Jobs != null)
        {
            // Goes through UpdateJobConfig, so a section with Source File locks the value against
            // remote updates.
            UpdateJobConfig(agentConfig.Agent.Jobs);
        }

        ChaosHandlerTest = agentConfig.Agent.ChaosHandlerTest;
    }

    /// <summary>
    /// Returns the stored name when it equals the local Name, and otherwise the local Name. The
    /// result therefore always equals the local value, null included.
    /// </summary>
    private string GetAgentName(LocalAgentConfigSection localAgentConfigSection)
    {
        if (_originalSelridorSettings.AgentName == localAgentConfigSection.Name)
        {
            return _originalSelridorSettings.AgentName;
        }

        return localAgentConfigSection.Name;
    }
    #endregion

    #region Enums
    /// <summary>
    /// NotSet is the default of an unassigned field of this type.
    /// </summary>
    public enum ConfigurationSource
    {
        NotSet = 0,
        File = 1,
        Remote = 2
    }
    #endregion
}
