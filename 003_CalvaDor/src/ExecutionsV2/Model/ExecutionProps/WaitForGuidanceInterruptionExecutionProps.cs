/*
 * Pairs guidance interruption props with the id of the interruption being waited on.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public record WaitForGuidanceInterruptionExecutionProps(GuidanceInterruptionExecutionProps GuidanceInterruptionExecutionProps,
                                                        ExecutionsInterruptionId ExecutionsInterruptionId);
