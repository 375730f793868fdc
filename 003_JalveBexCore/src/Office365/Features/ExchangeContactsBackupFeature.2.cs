/*
 * Builds the Akka.Streams stage that carries each changed contact, with its change type and a
 * string, through metadata upload, saving to the file system, storage and saved-file confirmation.
 * It ends in a tuple of the contact, its change type, two flags and an exception. Contacts are
 * grouped into batches of up to 25, or whatever arrives within 5 seconds, for the metadata and
 * confirmation calls. Each batch is then flattened back into single items. Metadata requests are
 * tied to the container's id, and CreateMetadata maps a contact's names and email addresses into
 * metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Akka;
using Akka.Streams;
using Akka.Streams.Dsl;
using JalveBex.Core.Extensions;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Request;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.DTO.SelridorRest;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.GraphApi;
using JalveBex.Core.Office365.GraphApi.Builders;
using JalveBex.Core.Office365.Helpers;
using JalveBex.Core.Services.Export;
using Microsoft.Graph;

namespace JalveBex.Core.Office365.Features
{
    public partial class ExchangeContactsBackupFeature : BackupFeatureBase<ContactFolder, Contact>
    {
        private Flow<(Contact, Office365ChangeType, string), (Contact, Office365ChangeType, bool, bool, Exception), NotUsed> ExecuteActionOnFileSystem(OfficeTaskDetails task, ProtectedObjectDetails container)
        {
            return Flow.FromGraph(GraphDsl.Create(builder =>
            {
                // A Broadcast with one output and a Merge with one input are used only as the
                // single inlet and outlet of the graph, so the whole chain forms one linear flow.
                var partition = builder.Add(new Broadcast<(Contact, Office365ChangeType, string)>(1));
                var merge = builder.Add(new Merge<(Contact, Office365ChangeType, bool, bool, Exception)>(1));

                var group = SendMetadataFiles(container, task.CancellationSource.Token);
                var save = SaveFilesToFileSystem(task);
                var storage = StorageFlow<Contact>();
                var confirmationSavedFiles = SendConfirmationSavedFiles<Contact>(task.CancellationSource.Token);

                // The order of these steps cannot change, because each stage's input tuple is the
                // output of the one before it. For example, the save stage takes the flattened
                // metadata results, and storage needs an extra empty ProtectedObjectDetails slot
                // inserted into the tuple.
                builder.From(partition)
                    .Via(Flow.Create<(Contact, Office365ChangeType, string)>()
                        .GroupedWithin(25, TimeSpan.FromSeconds(5))
                        .Via(group)
                        .SelectMany(_ => _)
                    )
                    .Via(save)
                    .Via(Flow.Create<(Contact, Office365ChangeType, bool, string, string, bool, Exception)>()
                        .Select(s => (s.Item1, s.Item2, default(ProtectedObjectDetails), s.Item3, s.Item4, s.Item5,
                            s.Item6, (s.Item7))))
                    .Via(storage)
                    .Via(Flow.Create<(Contact, Office365ChangeType, ProtectedObjectDetails, bool, string, string,
                            bool, string, bool, Exception)>()
                        .GroupedWithin(25, TimeSpan.FromSeconds(5))
                        .Via(confirmationSavedFiles)
                        .SelectMany(_ => _)
                        .Select(s => (s.Item1, s.Item2, s.Item4, s.Item5, s.Item6)))
                    .To(merge);

                // The inlet and outlet of the chain are exposed so the graph can be used as an
                // ordinary Flow.
                return new FlowShape<(Contact, Office365ChangeType, string), (Contact, Office365ChangeType, bool, bool, Exception)>(partition.In, merge.Out);
            }));
        }
        

        private Flow<IEnumerable<(Contact, Office365ChangeType, string)>, List<(Contact, Office365ChangeType, string,
                FileMetadataResponse, bool)>, NotUsed>
            SendMetadataFiles
            (ProtectedObjectDetails container, CancellationToken cancellationToken)
        {
            // With a parallelism of 1, one batch is sent at a time and results come out in batch
            // order.
            return Flow.Create<IEnumerable<(Contact, Office365ChangeType, string)>>()
                .SelectAsync(1,
                    async s =>
                    {
                        // Each contact gets its own new request, with ProtectedObjectId set to
                        // container.Id.
                        var requestMetadata =
                            s.Select(i => (new ObjectMetadataRequest()
                                {ProtectedObjectId = container.Id}, i.Item1, i.Item2, i.Item3)).ToList();

                        var list = await SaveMetadataAndSendToRepository(requestMetadata, cancellationToken);

                        // Fields 1, 3, 5, 6 and 7 of each result are kept to match this flow's
                        // declared output tuple.
                        return list.Select(l => (l.Item1, l.Item3, l.Item5, l.Item6, l.Item7)).ToList();
                    });
        }

        private ContactMetadata CreateMetadata(Contact contact)
        {
            // Name fields are copied as they are, and each email address becomes a name and
            // address pair.
            return new ContactMetadata()
            {
                DisplayName = contact.DisplayName,
                Nickname = contact.NickName,
                GivenName = contact.GivenName,
                MiddleName = contact.MiddleName,
                Surname = contact.Surname,
                EmailAddresses = contact?.EmailAddresses
                    .Select(s => new ContactMetadata.ContactEmailAddress {Name = s.Name, Address = s.Address})
                    .ToList()
            };
        }
    }
}
