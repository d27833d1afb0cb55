/*
 * Returns the created server task as a TaskResource, which the Required attribute marks as
 * mandatory in the response contract.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.Create.MessageContracts;

[MessageContract]
public class CreateServerTaskResponse
{
    public CreateServerTaskResponse(TaskResource serverTask)
    {
        ServerTask = serverTask;
    }

    [Required]
    public TaskResource ServerTask { get; set; }
}
