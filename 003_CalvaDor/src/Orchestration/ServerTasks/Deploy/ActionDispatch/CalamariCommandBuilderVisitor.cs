/*
 * Pulls the built command out of a command builder. Visiting an ICalamariCommandBuilder calls
 * Build and stores the result, while raw shell, script and custom action commands throw
 * NotSupportedException.
 */
using System;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch
{
    public class CalamariCommandBuilderVisitor : IActionCommandVisitor
    {
        /// <summary>
        /// Null until a Calamari builder has been visited; reading it earlier returns null despite
        /// the non-nullable type.
        /// </summary>
        public CalamariCommand CalamariCommand { get; private set; } = null!;

        public void Visit(ICalamariCommandBuilder builder)
        {
            CalamariCommand = builder.Build();
        }

        public void Visit(IRawShellCommandBuilder builder)
        {
            throw new NotSupportedException($"{nameof(IRawShellCommandBuilder)} is not supported");
        }

        public void Visit(IScriptCommandBuilder builder)
        {
            throw new NotSupportedException($"{nameof(IScriptCommandBuilder)} is not supported");
        }

        public void Visit(ICustomActionCommand customActionCommand)
        {
            throw new NotSupportedException($"{nameof(ICustomActionCommand)} is not supported");
        }
    }
}
