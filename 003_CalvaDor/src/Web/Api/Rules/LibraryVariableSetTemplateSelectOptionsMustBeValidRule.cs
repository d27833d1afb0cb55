/*
 * Before a library variable set resource is mapped, checks every template marked as a Select
 * control. Each such template must have non-empty Octopus.SelectOptions, and every line of those
 * options must be a value|text pair without spaces around the pipe. All problems are collected in
 * one list and sent back together as a single bad-request veto, so one submission reports every
 * fault rather than only the first.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Templates;

namespace CalvaDor.Web.Api.Rules
{
    public class LibraryVariableSetTemplateSelectOptionsMustBeValidRule :
        PersistenceRule<LibraryVariableSet, LibraryVariableSetResource>
    {
        public override string Description => "Validates that options provided for a select (dropdown) box are formatted correctly";

        protected override void BeforeMap(LibraryVariableSet model, LibraryVariableSetResource resource, ISpecialRuleContext context)
        {
            var codes = new List<string>();

            foreach (var item in resource.Templates)
            {
                // Templates without the control-type key, or with any control type other than
                // "Select", are skipped. The else below belongs to the inner if, not to this one.
                if (item.DisplaySettings.ContainsKey(ControlType.ControlTypeKey)
                    && item.DisplaySettings[ControlType.ControlTypeKey] == "Select")
                    if (!item.DisplaySettings.ContainsKey("Octopus.SelectOptions"))
                    {
                        codes.Add("Variable template '" + item.Name + "' does not have drop down options set.");
                    }
                    else
                    {
                        var optionsValue = item.DisplaySettings["Octopus.SelectOptions"];
                        var lineCount = 0;
                        if (string.IsNullOrEmpty(optionsValue))
                        {
                            codes.Add("Variable template '" + item.Name + "' does not have drop down options set.");
                        }
                        else
                        {
                            // CRLF is turned into LF before splitting so Windows line endings
                            // leave no trailing \r on each option. A trailing newline yields a
                            // final empty line, and that line then fails the delimiter check.
                            var options = optionsValue.Replace("\r\n", "\n").Split('\n');

                            foreach (var option in options)
                            {
                                // Counted from 1, so messages match the line numbers a user sees
                                // in the options box.
                                lineCount++;
                                var errorMessage = string.Format("Options for variable template '{0}' are invalid - line {1}",
                                    item.Name, lineCount);

                                // The checks are independent, so one line can add several
                                // messages. For example, "|" alone adds both the missing-value and
                                // the missing-text messages, while "a | b" adds only the spacing
                                // message.
                                if (!option.Contains("|"))
                                    codes.Add(errorMessage + " does not contain a | delimiter.");

                                if (option.Contains(" |") ||
                                    option.Contains("| "))
                                {
                                    codes.Add(errorMessage +
                                              " contains spaces next to the | delimiter, which can cause binding issues.");
                                }

                                if (option.StartsWith("|"))
                                    codes.Add(errorMessage + " does not contain a value preceding the | delimiter.");

                                if (option.EndsWith("|"))
                                    codes.Add(errorMessage + " does not contain display text after the | delimiter.");
                            }
                        }
                    }
            }

            if (codes.Any())
            {
                // Setting VetoResponse is how this rule rejects the request. When nothing was
                // collected it is left untouched.
                context.VetoResponse = ErrorResponse.BadRequest(codes.ToArray());
            }
        }
    }
}
