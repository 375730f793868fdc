/*
 * Builds two Akka.Streams stages for the OneDrive backup feature. One sends each incoming batch of
 * drive items to a shared metadata-upload routine, and the other deletes drive items one by one.
 * Both stages use the feature's client, and the delete stage also reports progress through the
 * observer.
 */
using Akka.Streams.Dsl;
using JalveBex.Core.SelridorRestCommunication;
using JalveBex.Core.SelridorRestCommunication.DTO;
using JalveBex.Core.SelridorRestCommunication.DTO.Response;
using JalveBex.Core.Office365.DTO;
using JalveBex.Core.Office365.Enums;
using JalveBex.Core.Office365.Parameters;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ProtectedObjectType = JalveBex.Core.SelridorRestCommunication.DTO.ProtectedObjectType;

namespace JalveBex.Core.Office365.Features
{
    public sealed partial class OneDriveBackupFeature : BackupFeatureBase<DriveItem, DriveItem>
    {
        private Flow<
            IEnumerable<ValueTuple<DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails>>,
            List<ValueTuple<DriveItem, Office365ChangeType, ProtectedObjectDetails, FileMetadataResponse, bool>>,
            NotUsed
        >
        SendMetadataFiles( CancellationToken cancellationToken )
        {
            // Parallelism 1 in SelectAsync means only one batch is in flight at a time, and
            // results come out in input order.
            return Flow.Create<IEnumerable<ValueTuple<DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails>>>( )
                       .SelectAsync( 1, async tuple =>
                       {
                           // The upload routine gets a delegate for storing each item through the
                           // client. Its result is copied into a List so that downstream stages
                           // receive a fully built collection.
                           return ( await SendMetadataFilesAsync(
                               parameter: tuple,
                               putFile: async ( driveItem ) => await client.PutFileAsync( driveItem ),
                               cancellationToken ) ).ToList( );
                       } );
        }

        Flow<
            ValueTuple<DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails>,
            ValueTuple<DriveItem, Office365ChangeType, bool, bool, Exception>, NotUsed>
        DeleteItemFlow(OfficeTaskDetails task) =>
            Flow.Create<ValueTuple<DriveItem, Office365ChangeType, ProtectedObjectDetails, ProtectedObjectDetails>>( )
                .Select( tuple =>
                {
                    try
                    {
                        // Only the item, the change type and the first details object are used.
                        // The fourth element of the tuple is ignored.
                        var (driveItem, type, object_details, _) = tuple;
                        observer.OnNext( $"Deleting from OneDrive folder '{driveItem.GetLabel( )}'" );
                        
                        // For quick tasks, the restriction check runs before the delete, so a
                        // refusal stops the item before anything is removed.
                        if ( task.ModifyType == TaskModifyType.QUICK_TASK )
                            RestrictionHandler.CheckQuickTask( task: task, object_details );

                        // Wait blocks this stage until the delete finishes. If the task fails, the
                        // error comes out wrapped in an AggregateException.
                        Client.DeleteItemAsync( driveId: DataCollector.GetId( ), itemId: driveItem.Id ).Wait( );
                        return ( driveItem, type, true, true, null as Exception );
                    }
                    catch ( Exception error )
                    {
                        // Every error is rethrown. As a result, each element this stage emits
                        // carries a null Exception.
                        throw error;
                    }
                } );
    }
}
