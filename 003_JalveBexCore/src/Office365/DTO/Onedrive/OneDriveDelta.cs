/*
 * Delta holder for drive items, adding no members beyond its base.
 */
using JalveBex.Core.Selridor.DTO;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.DTO.Onedrive
{
    public class OneDriveDelta : GraphDelta<DriveItem>
    {
        public OneDriveDelta()
      : base()
        {
        }

    }
}
