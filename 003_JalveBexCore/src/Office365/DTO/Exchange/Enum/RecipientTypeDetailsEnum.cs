/*
 * Maps recipient detail kinds to fixed integers; every member has an explicit value, 0 through 40
 * without gaps, so reordering the lines does not change a stored number.
 */
namespace JalveBex.Core.Office365.DTO.Exchange.Enum
{
    public enum RecipientTypeDetailsEnum
    {
        /// <summary>
        /// None is 0, the value that default(RecipientTypeDetailsEnum) and unassigned fields take.
        /// </summary>
        None = 0,
        UserMailbox = 1,
        LinkedMailbox = 2,
        SharedMailbox = 3,
        LegacyMailbox = 4,
        RoomMailbox = 5,
        EquipmentMailbox = 6,
        MailContact = 7,
        MailUser = 8,
        MailUniversalDistributionGroup = 9,
        MailNonUniversalGroup = 10,
        MailUniversalSecurityGroup = 11,
        DynamicDistributionGroup = 12,
        PublicFolder = 13,
        SystemAttendantMailbox = 14,
        SystemMailbox = 15,
        MailForestContact = 16,
        User = 17,
        Contact = 18,
        UniversalDistributionGroup = 19,
        UniversalSecurityGroup = 20,
        NonUniversalGroup = 21,
        DisabledUser = 22,
        MicrosoftExchange = 23,
        ArbitrationMailbox = 24,
        MailboxPlan = 25,
        LinkedUser = 26,
        RoomList = 27,
        DiscoveryMailbox = 28,
        RoleGroup = 29,
        RemoteUserMailbox = 30,
        Computer = 31,
        RemoteRoomMailbox = 32,
        RemoteEquipmentMailbox = 33,
        RemoteSharedMailbox = 34,
        PublicFolderMailbox = 35,
        TeamMailbox = 36,
        RemoteTeamMailbox = 37,
        MonitoringMailbox = 38,
        GroupMailbox = 39,
        /// <summary>
        /// AllUniqueRecipientTypes holds the highest value, 40, so a new member needs 41 or above
        /// to keep values unique.
        /// </summary>
        AllUniqueRecipientTypes = 40
    }
}
