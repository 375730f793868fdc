/*
 * Builds the agent's configuration in two stages. LoadFromFile creates an AgentConfig from
 * PropertiesProvider values and fills in default log paths. ResolveConfigurationAsync then looks
 * up stored SelridorSettings by server address and returns them with the file config. When those
 * settings call for registration, it first registers the agent on the server, stores the returned
 * name, GUID and password, and saves them through the repository. Registration posts to
 * agent/agents and retries with a numbered name while the server reports the name as taken.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalveBex.Core.Data;
using JalveBex.Core.Data.Repositories;
using JalveBex.Core.DTO;
using JalveBex.Core.DTO.Config;
using JalveBex.Core.Infrastructure.Exceptions;
using JalveBex.Core.Infrastructure.Helpers;
using JalveBex.Core.Infrastructure.Properties;
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO.Request;
using JalveBex.Core.Selridor.DTO.Response;
using JalveBex.Core.Services.Api;
using Serilog;
using BaseHttpMessageHandler = JalveBex.Core.SelridorRestCommunication.BaseHttpMessageHandler;

namespace JalveBex.Core.Services
{
    public class ConfigurationService : IConfigurationService, IDisposable
    {
        private const string ArchiveLogsPath = "archivedLogs";
        private const string LogsPath = "logs";
        
        private readonly SelridorSettingsRepository _selridorSettingsRepository;
        private readonly RestClient.WithHandler _restClientFactory;

        public ConfigurationService(JalveBexContext context, RestClient.WithHandler restClientFactory, ILogger logger)
        {
            _restClientFactory = restClientFactory;
            // The repository is created here from the injected context and released in Dispose.
            _selridorSettingsRepository = new SelridorSettingsRepository(context);
            Logger = logger;
        }
        
        private ILogger Logger { get; }
        
        public SelridorSettings? GetSettings(string serverIp)
            => _selridorSettingsRepository.Get(serverIp);

        /// <summary>
        ///     Resolves the service configuration file
        ///     Registers a new agent on the server if not registered yet
        /// </summary>
        /// <returns>Returns the result of the method along with its status</returns>
        public async Task<Configuration> ResolveConfigurationAsync(AgentConfig fileConfiguration,
            CancellationToken cancellationToken)
        {
            try
            {
                // With no server address, or no stored row for it, a fresh SelridorSettings is
                // used, and its ShouldRegister value decides whether registration runs.
                var settings = fileConfiguration.Server?.Address != null
                    ? GetSettings(fileConfiguration.Server.Address) ?? new SelridorSettings()
                    : new SelridorSettings();

                if (!settings.ShouldRegister) return new Configuration(settings, fileConfiguration);
                
                // If the server address is missing, RegisterAsync throws ArgumentNullException,
                // which the catch below wraps.
                var credentials = await RegisterAsync(fileConfiguration, cancellationToken);

                settings.Password = credentials.Password;
                settings.AgentName = credentials.Name;
                settings.AgentGuid = credentials.Guid;
                // Settings are stored under the address they were registered against, so a later
                // GetSettings call with the same address finds them.
                settings.SelridorServer = fileConfiguration.Server?.Address ?? throw new InvalidOperationException("Missing server address");

                // Checked before Save so that a cancelled call persists nothing, even after a
                // successful registration.
                cancellationToken.ThrowIfCancellationRequested();

                return new Configuration(Save(settings), fileConfiguration);
            }
            catch (Exception ex) when (ex is not ConfigurationResolutionException)
            {
                // The exception filter passes a ConfigurationResolutionException through
                // unchanged. Every other exception, including OperationCanceledException and
                // AgentRegistrationException, is wrapped here, so callers see a single exception
                // type.
                throw new ConfigurationResolutionException("Configuration resolution failed", ex);
            }
        }

        public void Dispose()
        {
            _selridorSettingsRepository?.Dispose();
        }

        private SelridorSettings Save(SelridorSettings settings)
        {
            // Chooses update versus insert by the settings ID, so a new SelridorSettings is
            // inserted and reused ones are updated.
            if (_selridorSettingsRepository.AnySettings(settings.ID))
            {
                _selridorSettingsRepository.UpdateEntity(settings);
            }
            else
            {
                // The entity returned by AddEntity replaces the local reference, and that returned
                // instance is what the caller receives.
                settings = _selridorSettingsRepository.AddEntity(settings);
            }

            // The timestamp is set after the update or insert call but before SaveChanges, in UTC.
            settings.ModificationDate = DateTime.UtcNow;
            _selridorSettingsRepository.SaveChanges();
            
            return settings;
        }
        
        public static AgentConfig LoadFromFile()
        {
            try
            {
                var agentConfig = MapFromPropertiesFile();
                // Defensive default so the later Logs and Jobs steps can dereference Agent.
                agentConfig.Agent ??= new LocalAgentConfigSection();
                
                SetUpLogData(agentConfig);

                if (agentConfig.Agent.Jobs != null)
                {
                    // Marks jobs as coming from the file, so code reading Source can tell them
                    // apart from jobs delivered by the server.
                    agentConfig.Agent.Jobs.Source = Configuration.ConfigurationSource.File;
                }

                return agentConfig;
            }
            catch (Exception ex)
            {
                throw new ConfigurationResolutionException("Failed to load agent configuration from a file", ex);
            }
        }

        /// <summary>
        /// Fills in missing log paths. If Path is "D:\agentlogs" and PathCompressedLogs is empty,
        /// both become "D:\agentlogs". If Path is empty, the paths become "logs" and
        /// "archivedLogs", unless PathCompressedLogs was already set.
        /// </summary>
        private static void SetUpLogData(AgentConfig agentConfig)
        {
            if (agentConfig.Agent?.Logs != null)
            {
                if (!string.IsNullOrEmpty(agentConfig.Agent.Logs.Path) 
                    && string.IsNullOrEmpty(agentConfig.Agent.Logs.PathCompressedLogs))
                {
                    // Runs before the Path default below, so compressed logs follow a
                    // user-supplied Path but never the "logs" default.
                    agentConfig.Agent.Logs.PathCompressedLogs = agentConfig.Agent.Logs.Path;
                }
                if (string.IsNullOrEmpty(agentConfig.Agent.Logs.Path))
                {
                    agentConfig.Agent.Logs.Path = LogsPath;
                }
                if (string.IsNullOrEmpty(agentConfig.Agent.Logs.PathCompressedLogs))
                {
                    agentConfig.Agent.Logs.PathCompressedLogs = ArchiveLogsPath;
                }
                
                agentConfig.Agent.Logs.Source = Configuration.ConfigurationSource.File;
            }
            else
            {
                // In this branch the new Logs section gets default paths only, and its Source is
                // not set to File.
                agentConfig.Agent ??= new LocalAgentConfigSection();
                agentConfig.Agent.Logs = new LogConfigSection()
                {
                    Path = LogsPath,
                    PathCompressedLogs = ArchiveLogsPath
                };
            }
        }

        /// <summary>
        /// Describes the local machine. The name can be overridden by the configured agent name in
        /// RegisterAsync.
        /// </summary>
        public static AgentRequest CreateNewAgentRequest()
            => new()
            {
                Name = DeviceHelper.GetDeviceName(), 
                Os = DeviceHelper.GetDeviceOSType(),
                Path = DeviceHelper.GetExecutableDLLPath(), 
                Version = DeviceHelper.GetVersion()
            };

        /// <summary>
        ///     Registers a new agent on the server
        /// </summary>
        /// <returns>Returns an agent GUID and password</returns>
        private async Task<AgentCredentials> RegisterAsync(AgentConfig config, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(config.Server, "config.Server");
            ArgumentNullException.ThrowIfNull(config.Server.Address, "config.Server.Address");

            var request = CreateNewAgentRequest();
            
            // An invalid or empty configured name is ignored and the device name is kept. Only the
            // first attempt's name is checked.
            if (IsAgentNameValid(config.Agent?.Name))
            {
                request.Name = config.Agent?.Name;
            }
            
            request.ActivationCode = config.Agent?.ActivationCode;

            // The handler is created lazily by the factory, and IgnoreCertificate is taken from
            // the server section.
            var client = _restClientFactory(config.Server.Address, Logger, () =>
                BaseHttpMessageHandler.Create(config.Server.IgnoreCertificate));
            
            try
            {
                // Retry names are derived from this first name rather than from the previous
                // attempt, so they do not compound. For example, "build01" becomes "build01-1",
                // then "build01-2".
                var baseName = request.Name;
                var attempt = 0;

                // There is no attempt limit. The loop ends only on success, on an exception, or on
                // cancellation, which is checked after each name collision.
                while (true)
                {
                    // Register new agent
                    var urlBuilder = new UrlBuilder("agent/agents");
                    var response = await client.SendRequestWithRestResponseAsync<AgentRequest, NewAgentResponse>(
                        urlBuilder.Build(), HttpMethod.Post, request, cancellationToken);

                    // A null response is treated as a hard failure and is not retried.
                    if (response == null)
                    {
                        Logger.Error("Agent registration failed - no response was returned from the server call");

                        throw new AgentRegistrationException("No response was returned from the server call");
                    }

                    // Successful registration
                    if (response is { Content: not null, ErrorCode: 0 })
                    {
                        var agentConfig = response.Content;
                        
                        // Throw if the password is null
                        ArgumentNullException.ThrowIfNull(agentConfig.Password, "agentConfig.Password");

                        // The name the server returns is used, which may differ from the requested
                        // name after collisions.
                        return new AgentCredentials
                        {
                            Name = agentConfig.Name,
                            Guid = agentConfig.Guid,
                            Password = agentConfig.Password,
                        };
                    }
                    
                    // Agent name already taken
                    if (response.ErrorCode == -16002) // ERROR_ALREADY_EXISTS
                    {
                        Logger.Error("Agent with a given name already exists: {Name}", request.Name);

                        // Throwing if the cancellation is requested
                        cancellationToken.ThrowIfCancellationRequested();

                        // New agent registration request
                        attempt++;
                        // The request is rebuilt rather than mutated. It keeps the OS, path,
                        // version and MAC address and re-reads the activation code from the
                        // config.
                        request = new AgentRequest()
                        {
                            Name = $"{baseName}-{attempt}",
                            Os = request.Os,
                            Path = request.Path,
                            Version = request.Version,
                            MacAddress = request.MacAddress,
                            ActivationCode = config.Agent?.ActivationCode
                        };

                        // Starting registration again
                        continue;
                    }
                    
                    // Any other error code
                    if (response.ErrorCode != 0)
                    {
                        Logger.Error("Agent registration failed - error code: {ErrorCode}", response.ErrorCode);
                        
                        // The message includes the server's error code so the wrapped exception
                        // carries it.
                        throw new AgentRegistrationException($"Registration returned an error code: {response.ErrorCode}");
                    }

                    // Unexpected error
                    Logger.Error("Agent registration unexpectedly failed with response: {@Response}", response);

                    // Reached only when ErrorCode is 0 but Content is null.
                    throw new AgentRegistrationException("Agent registration failed");
                }
            }
            finally
            {
                // Disposed on every exit path, including success, throws and cancellation.
                client?.Dispose();
            }
        }

        /// <summary>
        /// Logs the reason only for length and encoder or decoder errors. Empty names and
        /// round-trip mismatches return false without logging.
        /// </summary>
        private bool IsAgentNameValid(string? agentName)
        {
            if (string.IsNullOrWhiteSpace(agentName))
            {
                return false;
            }
            
            // The limit is in UTF-8 bytes, not characters. For example, 128 two-byte characters
            // come to 256 bytes and are rejected.
            if (Encoding.UTF8.GetByteCount(agentName) > 255)
            {
                Logger.Error("Agent's name {@AgentName} is too long. It should be between 1 and 255 UTF-8 signs", agentName);
                return false;
            }
            
            try
            {
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] encodedString = encoding.GetBytes(agentName);
                string decoded = encoding.GetString(encodedString);

                // A string that does not survive a UTF-8 round trip is rejected. For example, a
                // lone surrogate decodes back as U+FFFD, so the comparison fails.
                if (agentName != decoded)
                {
                    return false;
                }
            }
            catch (EncoderFallbackException ex)
            {
                Logger.Error("The agent name contains at least one unexpected character ({@Character}). Only UTF-8 characters are allowed", ex.CharUnknown);
                
                return false;
            }
            catch (DecoderFallbackException)
            {
                Logger.Error("The agent name contains at least one unexpected character. Only UTF-8 characters are allowed");
                
                return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// Only log settings and the server address come from the properties file. Jobs, name and
        /// activation code are left unset here.
        /// </summary>
        private static AgentConfig MapFromPropertiesFile()
            => new AgentConfig()
            {
                Agent = new LocalAgentConfigSection()
                {
                    Logs = new LogConfigSection()
                    {
                        Level = PropertiesProvider.Logs.Level.ToString(),
                        Path = PropertiesProvider.Logs.Path,
                        FileCount = PropertiesProvider.Logs.FileCount,
                        LogFileSize = PropertiesProvider.Logs.FileSizeLimit
                    }
                },
                Server = new ServerConfigSection
                {
                    Address = PropertiesProvider.Server.Address
                }
            };
        
        /// <summary>
        /// Required members force RegisterAsync to set Name, Guid and Password when it builds the
        /// object.
        /// </summary>
        private sealed class AgentCredentials
        {
            public required string Name { get; set; }
            public required string Guid { get; set; }
            public required string Password { get; set; }
        }
    }
}
