/*
 * Response body that carries the mailbox folders in a Value list, which the folders request
 * deserializes.
 */
using System.Collections.Generic;

namespace JalveBex.Core.Office365.Graph.ExchangeOnlineExportImport.DTO;

public record MailboxFolderCollection(List<MailboxFolder> Value);
