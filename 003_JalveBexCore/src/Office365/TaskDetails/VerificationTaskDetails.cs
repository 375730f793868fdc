/*
 * Details for verification tasks that add nothing to the base Microsoft task details.
 */
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.DTO;
using JalveBex.Core.Selridor.DTO;

namespace JalveBex.Core.Office365.TaskDetails;

class VerificationTaskDetails : Office365TaskDetails, IVerificationTaskDetails
{
    public VerificationTaskDetails(TaskDetailsDTO taskDetails, Configuration configuration) : base(taskDetails, configuration)
    {
    }
}
