namespace JalveBex.Core.Selridor.Enum
{
}
