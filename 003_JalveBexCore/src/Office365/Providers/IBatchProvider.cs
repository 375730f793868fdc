/*
 * Sends generic Graph batch requests and builds URLs for drive items found either by path or by
 * parent id plus file name, with optional drive and site ids.
 */
using JalveBex.Core.Office365.DTO.Graph;
using System;
using System.Threading.Tasks;

namespace JalveBex.Core.Office365.Providers;
public interface IBatchProvider : IDisposable
{
  Task<BatchResponse<TKey, TType>> Send<TKey, TType>(BatchRequest<TKey, TType> body);
  string GetUrlForDriveItemByPath(string userId, string path, string driveId = null, string siteId = null);
  string GetUrlForDriveItemByParentId(string userId, string parentId, string filename, string driveId = null, string siteId = null);
}
