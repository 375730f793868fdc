/*
 * Client platform kinds with explicit values: desktop is 0, mobile 1.
 */
namespace JalveBex.Core.Selridor.Enum;

public enum Platform
{
  DESKTOP = 0,
  MOBILE = 1,
}
