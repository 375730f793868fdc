/*
 * Reads a version's content synchronously as a stream for a task and feature, and records a
 * version's verification status asynchronously.
 */
using JalveBex.Core.SelridorRestCommunication.DTO;
using System.IO;
using System.Threading.Tasks;

namespace JalveBex.Core.Services;
public interface IProtectedObjectVersions
{
  Stream GetProtectedObjectVersionContent(string versionGuid, string taskGuid, string featureId);

  Task SetVerificationStatusAsync(string protectedObjectVersionGuid, VerificationStatus verificationStatus);
}
