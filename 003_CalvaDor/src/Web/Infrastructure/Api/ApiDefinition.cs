/*
 * Lets subclasses declare API operations and collects them for later inspection. The constructor
 * gives each of five verb builders its HTTP method name and the same CaptureOperation method as a
 * callback, so whatever each builder reports through that callback lands in one shared list as a
 * method, route and response descriptor. The generic helpers only construct descriptor objects and
 * record nothing themselves. GetOperations exposes the accumulated list to callers without letting
 * them change it.
 */
using System.Collections.Generic;
using Octopus.Client.Model;
using Octopus.Core.Model;

namespace CalvaDor.Web.Infrastructure.Api
{
    public abstract class ApiDefinition
    {
        readonly ConventionalRouteBuilder getVerb;
        readonly ConventionalRouteBuilder putVerb;
        readonly ConventionalRouteBuilder postVerb;
        readonly ConventionalRouteBuilder deleteVerb;
        readonly ConventionalRouteBuilder optionsVerb;
        /// <summary>
        /// Entries are kept in capture order with no duplicate check, so capturing the same method
        /// and route twice yields two entries.
        /// </summary>
        readonly List<OperationDescription> descriptions = new List<OperationDescription>();

        protected ApiDefinition()
        {
            // All builders share one callback; only the verb string tells their captured
            // operations apart.
            getVerb = new ConventionalRouteBuilder("GET", CaptureOperation);
            putVerb = new ConventionalRouteBuilder("PUT", CaptureOperation);
            postVerb = new ConventionalRouteBuilder("POST", CaptureOperation);
            deleteVerb = new ConventionalRouteBuilder("DELETE", CaptureOperation);
            optionsVerb = new ConventionalRouteBuilder("OPTIONS", CaptureOperation);
        }

        /// <summary>
        /// Returns the builder made in the constructor, so every use of Get within one instance
        /// reports into the same list.
        /// </summary>
        protected ConventionalRouteBuilder Get
        {
            get { return getVerb; }
        }

        protected ConventionalRouteBuilder Put
        {
            get { return putVerb; }
        }

        protected ConventionalRouteBuilder Post
        {
            get { return postVerb; }
        }

        protected ConventionalRouteBuilder Delete
        {
            get { return deleteVerb; }
        }

        protected ConventionalRouteBuilder Options
        {
            get { return optionsVerb; }
        }

        /// <summary>
        /// orderBy goes through as given, while the descriptor's second constructor argument is
        /// always false from this helper.
        /// </summary>
        protected IndexResponseDescriptor<TModel, TResource> Index<TModel, TResource>(string orderBy)
            where TModel : class, IId
            where TResource : IResource
        {
            return new IndexResponseDescriptor<TModel, TResource>(orderBy, false);
        }

        protected ChildIndexResponseDescriptor<TParentModel, TChildModel, TParentResource, TResource> ChildIndex
            <TParentModel, TChildModel, TParentResource, TResource>(string orderBy)
            where TParentModel : class, IId
            where TChildModel : class, IId
            where TResource : IResource, new()
        {
            return new ChildIndexResponseDescriptor<TParentModel, TChildModel, TParentResource, TResource>(orderBy, false);
        }

        protected ListAllResponseDescriptor<TModel, TResource> ListAll<TModel, TResource>(string orderBy)
            where TModel : class, IDocument
            where TResource : class
        {
            return new ListAllResponseDescriptor<TModel, TResource>(orderBy);
        }

        protected LoadResponseDescriptor<TModel, TResource> Load<TModel, TResource>()
            where TModel : class, IId
        {
            return new LoadResponseDescriptor<TModel, TResource>();
        }

        protected LoadByIdOrSlugResponseDescriptor<TModel, TResource> LoadByIdOrSlug<TModel, TResource>()
            where TModel : class, IHaveSlug
        {
            return new LoadByIdOrSlugResponseDescriptor<TModel, TResource>();
        }

        protected CreateResponseDescriptor<TModel, TResource> Create<TModel, TResource>()
            where TModel : class, IId
            where TResource : IResource
        {
            return new CreateResponseDescriptor<TModel, TResource>();
        }

        protected DeleteOnBackgroundResponseDescriptor<TModel, TResource> DeleteOnBackground<TModel, TResource>()
            where TModel : class, IDocument
            where TResource : IResource
        {
            return new DeleteOnBackgroundResponseDescriptor<TModel, TResource>();
        }

        protected ModifyResponseDescriptor<TModel, TResource> Modify<TModel, TResource>()
            where TModel : class, IId
            where TResource : IResource
        {
            return new ModifyResponseDescriptor<TModel, TResource>();
        }

        /// <summary>
        /// Passes null as the resource type, which is what separates this overload from the one
        /// below that passes typeof(TResource).
        /// </summary>
        protected CustomActionResponseDescriptor<TResponder> CustomAction<TResponder>() where TResponder : CustomActionResponder<TResponder>
        {
            return new CustomActionResponseDescriptor<TResponder>(null);
        }

        protected CustomActionResponseDescriptor<TResponder> CustomAction<TResource, TResponder>()
            where TResource : IResource
            where TResponder : CustomActionResponder<TResponder>
        {
            return new CustomActionResponseDescriptor<TResponder>(typeof (TResource));
        }

        /// <summary>
        /// Unlike CustomAction, TResource here must also have a parameterless constructor, and a
        /// resource type is always supplied.
        /// </summary>
        protected CustomQueryResponseDescriptor<TResponder> CustomQuery<TResource, TResponder>()
            where TResource : IResource, new()
            where TResponder : CustomQueryResponder<TResponder>
        {
            return new CustomQueryResponseDescriptor<TResponder>(typeof(TResource));
        }

        protected NotSupportedResponseDescriptor NotSupported()
        {
            return new NotSupportedResponseDescriptor();
        }

        protected FileResponseDescriptor<TResponder> File<TResponder>()
            where TResponder : FileResponder<TResponder>
        {
            return new FileResponseDescriptor<TResponder>();
        }

        /// <summary>
        /// Stores the method, route and descriptor unchanged and validates none of them, so a null
        /// route or descriptor is recorded as is.
        /// </summary>
        void CaptureOperation(string method, string route, IResponseDescriptor responseDescriptor)
        {
            var operationDescription = new OperationDescription();
            operationDescription.Route = route;
            operationDescription.Method = method;
            operationDescription.ResponseDescriptor = responseDescriptor;
            descriptions.Add(operationDescription);
        }

        public IList<OperationDescription> GetOperations()
        {
            // AsReadOnly wraps the live list rather than copying it. Operations captured after
            // this call still appear in an earlier returned view, while callers cannot add or
            // remove entries.
            return descriptions.AsReadOnly();
        }
    }
}
