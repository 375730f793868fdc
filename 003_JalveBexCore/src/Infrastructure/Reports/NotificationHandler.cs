/*
 * Carries a task state change as a MediatR notification, and forwards it to a REST service built
 * for that task and feature. A new service is obtained from the factory for each event, keyed by
 * the event's task and feature ids.
 */
using JalveBex.Core.Selridor;
using JalveBex.Core.Selridor.DTO;
using MediatR;

namespace JalveBex.Core.Infrastructure.Reports;

public class TaskStatusEvent : INotification
{
    public TaskStatusEvent(string taskId, string featureId, TaskState taskState)
    {
        TaskId = taskId;
        FeatureId = featureId;
        TaskState = taskState;
    }

    public TaskState TaskState { get; }
    public string TaskId { get; }
    public string FeatureId { get; }
}

public class NotificationHandler : INotificationHandler<TaskStatusEvent>
{
    private readonly SelridorRestService.Factory _restServiceFactory;

    public NotificationHandler(SelridorRestService.Factory restServiceFactory)
    {
        _restServiceFactory = restServiceFactory;
    }

    public async Task Handle(TaskStatusEvent notification,
        CancellationToken cancellationToken)
    {
        // The task id is used twice: once to build the service and once as an argument to the
        // call.
        await _restServiceFactory(notification.TaskId, notification.FeatureId)
            .SendTaskStateAsync(notification.TaskId, notification.TaskState, cancellationToken);
    }
}
