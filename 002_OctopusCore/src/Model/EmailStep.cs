/*
 * A step holding an email's recipients, subject, body and HTML flag, plus the environments it
 * applies to. It does not override ContributeVariables, so it contributes only the base Id,
 * LogicalId and Name variables.
 */
namespace Octopus.Core.Model
{
    public class EmailStep : Step
    {
        public EmailStep()
        {
            Environments = new DocumentReferenceCollection();
        }

        public string To { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public bool IsHtml { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public DocumentReferenceCollection Environments { get; set; }

        public override Step Duplicate()
        {
            return new EmailStep()
            {
                Id = Id,
                Name = Name,
                To = To,
                Cc = Cc,
                Bcc = Bcc,
                IsHtml = IsHtml,
                Subject = Subject,
                Body = Body,
                Environments = Environments.Clone()
            };
        }

        /// <summary>
        /// Unlike the package steps, LogicalId here is the step's Name, so renaming the step
        /// changes it.
        /// </summary>
        public override string LogicalId
        {
            get { return Name; }
        }
    }
}
