/*
 * Immutable pair of an error message and the name of the property it concerns, both fixed at
 * construction.
 */
namespace CalvaDor.Orchestration.Deploy
{
    public class ValidationError
    {
        public ValidationError(string errorMessage, string propertyName)
        {
            ErrorMessage = errorMessage;
            PropertyName = propertyName;
        }
        
        public string ErrorMessage { get; }
        public string PropertyName { get; }
    }
}
