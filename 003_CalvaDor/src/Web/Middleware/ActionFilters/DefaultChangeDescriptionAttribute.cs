namespace CalvaDor.Web.Middleware.ActionFilters
{
    /// <summary>
    /// Gives a commit command type the commit message GitCommitFilter uses when the command's own
    /// ChangeDescription is blank.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public sealed class DefaultChangeDescriptionAttribute : Attribute
    {
        public DefaultChangeDescriptionAttribute(string defaultChangeDescription)
        {
            DefaultChangeDescription = defaultChangeDescription;
        }

        public string DefaultChangeDescription { get; }
    }
}
