/*
 * Validates an email string with the DataAnnotations EmailAddressAttribute check.
 */
using System.ComponentModel.DataAnnotations;

namespace JalveBex.Core.Infrastructure.Helpers;

public static class EmailHelper
{
    public static bool IsValid(string email)
    {
        return new EmailAddressAttribute().IsValid(email);
    }
}
