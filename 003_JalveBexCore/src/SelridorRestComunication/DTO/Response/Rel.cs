/*
 * Lists link relation names in lowercase; declared order gives values 0 through 4.
 */
namespace JalveBex.Core.SelridorRestComunication.DTO.Response
{
    public enum Rel
    {
        self,
        first,
        prev,
        next,
        last
    }
}
