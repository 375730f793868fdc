/*
 * Contract for reading the root directory of a guid and that root's children as protected-object
 * details.
 */
using System.Collections.Generic;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.Enum;

namespace JalveBex.Core.Services
{
    public interface IUsers
    {
        /// <summary>
        /// Both methods set taskType to TaskType.USER when the caller omits it.
        /// </summary>
        ProtectedObjectDetails GetRootDirectory(string guid, TaskType taskType = TaskType.USER);
        List<ProtectedObjectDetails> GetRootDirectoryChildren(string guid, TaskType taskType = TaskType.USER);
    }
}
