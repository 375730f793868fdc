namespace JalveBex.Core.Office365.Providers.StorageProviders.Microfocus;

/// <summary>
///     A Data Protector backup storage configuration.
/// </summary>
/// <param name="Client">The hostname of the computer that initiates the backup session.</param>
/// <param name="Device">The name of the device that points to the media to be used for the backup. The device must already be configured.</param>
/// <param name="LogDir">The path to the directory where the agents should be read and written.</param>
public record MicrofocusStorageProviderConfig(
    string Client,
    string Device,
    string LogDir
);
