/*
 * Picks how to authenticate to Microsoft Graph and SharePoint by checking for a PEM certificate
 * and key pair in one directory, falling back to the client secret. The file paths are resolved
 * once at construction, but the files' existence is checked on every factory call, so files added
 * or removed later change the choice. Each choice is logged with the config's TaskId.
 */
using Azure.Core;
using Azure.Identity;
using JalveBex.Core.Office365.DTO;
using Serilog;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace JalveBex.Core.Office365.Infrastructure.AzureAuth;

/// <summary>
/// Resolves Microsoft 365 client authentication. Certificate authentication is preferred when
/// both certificate files are present; otherwise the client secret flow remains available.
/// </summary>
internal sealed class AzureAuthentication
{
    /// <summary>
    /// These file names are shared with CertTokenAuthentication's public constructor, which looks
    /// for them relative to the current directory.
    /// </summary>
    internal const string CertificateFilename = "AzureAuthentication.crt";
    internal const string CertificateKeyFilename = "AzureAuthentication.key";

    private readonly string _certificatePath;
    private readonly string _certificateKeyPath;

    /// <summary>
    /// The directory is captured when the object is constructed, not when a credential is created.
    /// </summary>
    public AzureAuthentication()
        : this(Directory.GetCurrentDirectory())
    {
    }

    internal AzureAuthentication(string certificateDirectory)
    {
        // The paths are made absolute here, so a later change of working directory does not move
        // them.
        _certificatePath = Path.GetFullPath(Path.Combine(certificateDirectory, CertificateFilename));
        _certificateKeyPath = Path.GetFullPath(Path.Combine(certificateDirectory, CertificateKeyFilename));
    }

    /// <summary>
    /// Both files are required; if only one is present, the secret flow is used.
    /// </summary>
    private bool CertificateFilesExist => File.Exists(_certificatePath) && File.Exists(_certificateKeyPath);

    /// <summary>
    /// Creates the token credential used for Microsoft Graph. Certificate files take precedence
    /// over the client secret when both are present.
    /// </summary>
    public TokenCredential CreateGraphCredential(MSGraphConfig config)
    {
        if (CertificateFilesExist)
        {
            LogAuthenticationMethod(config, "Microsoft Graph", "certificate");
            var certificate = LoadCertificate(_certificatePath, _certificateKeyPath);
            // The certificate is loaded on each call, so every returned credential holds its own
            // instance.
            return new ClientCertificateCredential(config.TenantId, config.ClientId, certificate);
        }

        LogAuthenticationMethod(config, "Microsoft Graph", "client ID and client secret");
        return new ClientSecretCredential(config.TenantId, config.ClientId, config.ClientSecret);
    }

    public IClientAuthentication CreateSharePointAuthentication(
        Uri siteUrl,
        MSGraphConfig config,
        string tenantName,
        bool isTenantAdmin)
    {
        if (CertificateFilesExist)
        {
            LogAuthenticationMethod(config, "SharePoint", "certificate");
            // Passes the paths rather than a loaded certificate, because CertTokenAuthentication
            // reloads the files on every token fetch.
            return new CertTokenAuthentication(siteUrl, config, _certificatePath, _certificateKeyPath);
        }

        LogAuthenticationMethod(config, "SharePoint", "client ID and client secret");
        // The secret flow reuses OfficeTokenAuthentication in SharePoint mode, which changes its
        // client id, resource and endpoint.
        return new OfficeTokenAuthentication(config, tenantName, isTenantAdmin,
            OfficeTokenAuthentication.ResourceType.SharePoint);
    }

    internal static X509Certificate2 LoadCertificate(string certificatePath, string certificateKeyPath)
    {
        // The certificate and private key are read from separate PEM files; an unreadable or
        // mismatched pair fails with an exception.
        return X509Certificate2.CreateFromPemFile(certificatePath, certificateKeyPath);
    }

    private static void LogAuthenticationMethod(MSGraphConfig config, string api, string method)
    {
        Log.ForContext<AzureAuthentication>()
            .ForContext("TaskId", config.TaskId)
            .Information("Using {AuthenticationMethod} authentication for {Api}.", method, api);
    }
}
