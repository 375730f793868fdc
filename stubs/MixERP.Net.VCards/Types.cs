// Replacement for MixERP.Net.VCards (not served here): only the members the agent calls, written from its callers.
namespace MixERP.Net.VCards.Types
{
    public enum VCardVersion
    {
        /// <summary>vCard 2.1, the only version the agent writes.</summary>
        V2_1
    }

    /// <summary>TEL type parameters; flags, so one number may carry several.</summary>
    [Flags]
    public enum TelephoneType
    {
        Cell = 1,
        Home = 2,
        Work = 4
    }

    /// <summary>ADR type parameters; flags, so one address may carry several.</summary>
    [Flags]
    public enum AddressType
    {
        Home = 1,
        Work = 2,
        /// <summary>Written as INTL.</summary>
        International = 4
    }

    public enum EmailType
    {
        /// <summary>Written as INTERNET.</summary>
        Smtp
    }
}
