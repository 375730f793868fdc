/*
 * Builds an Akka Streams sub-graph that decorates each OneDrive item with its change type, then
 * sends it either through backup upload or a skip branch. Both branches rejoin, and the outer
 * container is dropped, so the flow emits the item, its change type, two flags and an exception.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;

using Akka;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;

using JalveBex.Core.Infrastructure.Collections;
using JalveBex.Core.Infrastructure.Feature;
using JalveBex.Core.Selridor.DTO;
using JalveBex.Core.Tasks;
using JalveBex.Core.Office365.Services;

using Microsoft.Graph;

using MimeKit;

using static Microsoft.Graph.CoreConstants;
using JalveBex.Core.Office365.Enums;
using System.IO;

namespace JalveBex.Core.Office365.Features.OneDrive
{
	/// <summary>
	/// Feature to handle backup of users OneDrive files
	/// </summary>
	public sealed partial class OneDriveBackupFeature : BackupFeatureAkkaBase<DriveItem, DriveItem>, IBackupTask
	{

		private Flow<DriveItem, (DriveItem, Office365ChangeType, bool, bool, Exception), NotUsed> SynchronizeDriveFile(ICloudTask task, LockingList<ProtectedObjectDetails> workingContainers, User sourceAccount) =>
			Flow.FromGraph(GraphDsl.Create(builder =>
				{
					// The one-output Broadcast and one-input Merge only pass items through, giving
					// the flow shape plain inlet and outlet ports.
					var broadcast = builder.Add(new Broadcast<DriveItem>(1));
					var merge = builder.Add(new Merge<(DriveItem, Office365ChangeType, bool, bool, Exception)>(1));

					// Every decorated item goes to both outputs, and the complementary Unknown
					// filters let only one branch keep it. Broadcast waits for demand on both
					// outputs, so a slow upload branch also holds back skipped items.
					var madePublic = builder.Add(new Broadcast<(ProtectedObjectDetails, DriveItem, Office365ChangeType, ProtectedObjectDetails)>(2));
					var mergePublic = builder.Add(new Merge<(ProtectedObjectDetails, DriveItem, Office365ChangeType, bool, bool, Exception)>(2));

					var decorateChangedItem = DecorateDriveFileWithAction(task, workingContainers);

					//First decorate all the files with item changetype and container, then split them by changetype
					var uploadIfSupportedDriveItem = Flow.Create<(ProtectedObjectDetails, DriveItem, Office365ChangeType, ProtectedObjectDetails)>()
									.Where(current => current.Item3 != Office365ChangeType.Unknown);

					// An item decorated as Unknown skips upload and leaves with flags false, false
					// and a null exception.
					var skipIfNonSupportedDriveItem = Flow.Create<(ProtectedObjectDetails dataContainer, DriveItem driveItem, Office365ChangeType currentChange, ProtectedObjectDetails container)>()
						.Where(current => current.currentChange == Office365ChangeType.Unknown)
						.Select(current => (current.dataContainer, current.driveItem, current.currentChange, false, false, (Exception)null));

					var uploadFilesToBackup = UploadFilesToBackup(task, sourceAccount);

					//Go via the uploadFilesToBackup only if the changeType is not "Unknown". The current.Item3 is ChangeType
					builder.From(broadcast)
						.Via(decorateChangedItem)
						.Via(madePublic)
						.Via(uploadIfSupportedDriveItem)
						.Via(uploadFilesToBackup)
						.Via(mergePublic)
						.Via(Flow.Create<(ProtectedObjectDetails, DriveItem, Office365ChangeType, bool, bool, Exception)>()
							.Select(s => (s.Item2, s.Item3, s.Item4, s.Item5, s.Item6)))
						.To(merge);

					// The second broadcast output feeds the skip branch into the second merge
					// input.
					builder.From(madePublic)
						.Via(skipIfNonSupportedDriveItem)
						.To(mergePublic);

					// The merge emits in arrival order, so uploaded and skipped items may leave in
					// a different order than they entered.
					return new FlowShape<DriveItem, (DriveItem, Office365ChangeType, bool, bool, Exception)>(broadcast.In, merge.Out);
				})
			);
	}
}
