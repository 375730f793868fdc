/*
 * Import task contract: four boolean flags choose sites, groups, users or teams, and a nested
 * filter holds three string lists for user attributes.
 */
using System.Collections.Generic;
using System;

namespace JalveBex.Core.Tasks
{
    public interface IImportCloudTask : ICloudTask, IDisposable
    {
        bool ImportSites { get; }
        bool ImportGroups { get; }
        bool ImportUsers { get; }
        bool ImportTeams { get; }
        

        /// <summary>
        /// This interface is nested, so code outside refers to it as IImportCloudTask.IUserFilter.
        /// </summary>
        public interface IUserFilter
        {
            List<string> UsageLocation { get; }
            List<string> Country { get; }
            List<string> OfficeLocation { get; }
        }
        
        IUserFilter UserFilter { get; }
    }
}
