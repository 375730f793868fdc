using JalveBex.Core.Selridor.DTO.Response;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers.StageProviders
{
	/// <summary>
	/// Provider interface that handles the upload and access to files in disk.
	/// </summary>
	public interface IStageProvider : IDisposable
	{
	    /// <summary>
	    /// The batch size for the loop to upload to API
	    /// </summary>
	    int BatchSize { get; }

		/// <summary>
		/// The stage path to save the staged items
		/// </summary>
		string StagePath { get; }

		/// <summary>
		/// Create a stage file given a stream
		/// </summary>
		/// <param name="stream">the stream to save in the stage file</param>
		/// <param name="metadata">metadata of the file to stage.</param>
		/// <returns>task</returns>
		Task SaveAsync(Stream stream, FileMetadataResponse metadata, string quickXorHash, CancellationToken token);

		/// <summary>
		/// Create a stage file given a stream
		/// </summary>
		/// <param name="stream">the stream to save in the stage file</param>
		/// <param name="metadata">metadata of the file to stage.</param>
		/// <returns>task</returns>
		Task SaveAsync(Stream stream, FileMetadataResponse metadata, CancellationToken token);

        /// <summary>
        /// Gets the complete staged file name
        /// </summary>
        /// <param name="guid">File guid</param>
        /// <param name="versionGuid">version guid</param>
        /// <returns>A filename representing the file at the stage location</returns>
        string GetStageFilename(string guid, string versionGuid);

        /// <summary>
        /// Gets the file from disk staged earlier.
        /// </summary>
        /// <param name="parameters"><see cref="GuidStreamParameters"/></param>
        Task<Stream> GetReadStreamAsync(GuidStreamParameters parameters, CancellationToken cancellationToken);

        /// <summary>
        /// Notify of the fact that this version guid has been
        /// read from remote executor even in failure.
        /// </summary>
        void FinishWithStream(string versionGuid);
	}
}
