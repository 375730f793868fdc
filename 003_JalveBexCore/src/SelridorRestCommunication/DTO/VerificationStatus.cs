/*
 * Outcome of verifying a version: not verified, OK, corrupted or fixed.
 */
using JalveBex.Core.Selridor.Enum;

namespace JalveBex.Core.SelridorRestCommunication.DTO;

public enum VerificationStatus
{
  NOT_VERIFIED,
  OK,
  CORRUPTED,
  FIXED
}
