using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using FluentValidation;
using FluentValidation.Results;

namespace Octopus.Manager.Server.Infrastructure
{
    /// <summary>
    /// View model base for the manager's screens: property change notification (from the shared
    /// manager library) plus validation. Rules are grouped into rule sets; a rule set joins the
    /// validation once pushed, and stays in it, so later pages also check what earlier pages asked.
    /// Once a rule set has been pushed, every property change validates again, so IsValid follows
    /// the user's input.
    /// </summary>
    public abstract class ViewModel : Octopus.Manager.Core.Infrastructure.ViewModel, IDataErrorInfo
    {
        readonly List<string> ruleSets = new List<string>();
        IList<ValidationFailure> failures = new List<ValidationFailure>();
        bool isValid = true;
        bool validating;

        public IValidator Validator { get; protected set; }

        public bool IsValid
        {
            get => isValid;
            private set
            {
                if (value == isValid) return;
                isValid = value;
                OnPropertyChanged(nameof(IsValid));
            }
        }

        public void PushRuleSet(string ruleSet)
        {
            if (string.IsNullOrWhiteSpace(ruleSet) || ruleSets.Contains(ruleSet)) return;
            ruleSets.Add(ruleSet);
        }

        public void Validate()
        {
            if (Validator == null || validating) return;

            validating = true;
            try
            {
                var context = ruleSets.Count == 0
                    ? new ValidationContext<object>(this)
                    : ValidationContext<object>.CreateWithOptions(this, o => o.IncludeRuleSets(ruleSets.ToArray()));
                failures = Validator.Validate(context).Errors;
                IsValid = failures.Count == 0;
                OnPropertyChanged(nameof(Error));
            }
            finally
            {
                validating = false;
            }
        }

        /// <summary>
        /// All messages of the last validation, one per line.
        /// </summary>
        public string Error => string.Join(System.Environment.NewLine, failures.Select(f => f.ErrorMessage).Distinct());

        public string this[string columnName] => string.Join(System.Environment.NewLine, failures.Where(f => f.PropertyName == columnName).Select(f => f.ErrorMessage));

        protected override void OnPropertyChanged(string? propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (ruleSets.Count > 0 && propertyName != nameof(IsValid) && propertyName != nameof(Error))
                Validate();
        }
    }
}
