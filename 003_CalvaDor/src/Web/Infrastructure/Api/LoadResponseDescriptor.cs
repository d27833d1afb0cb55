/*
 * Describes a get-by-ID endpoint, recording the model type and the resource type that the endpoint
 * returns. BaseLoadResponder.Execute sets the order of work. A subclass supplies either a search
 * string or an error response, then loads the document. The base converts the document to
 * TResource and runs every ILoadRule, any of which can replace the response. Finally it serialises
 * the optionally remapped resource as JSON. LoadResponder is the plain form, which reads "id" and
 * loads by ID only.
 */
using System;
using Nancy;
using Nevermore;
using Octopus.Data.Model;
using Octopus.Core;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class LoadResponseDescriptor<TModel, TResource> : ModelResponseDescriptor, ILoadResponseDescriptor
        where TModel : class, IId
    {
        /// <summary>
        /// The protected constructor lets a derived descriptor, such as the ID-or-slug one,
        /// substitute its own responder type while keeping the same resource registration.
        /// </summary>
        protected LoadResponseDescriptor(Type responderType) : base(typeof(TModel), responderType)
        {
            ResourceTypes.Add(typeof(TResource));
        }

        public LoadResponseDescriptor() : this(typeof(LoadResponder))
        {
        }

        public class LoadResponder : BaseLoadResponder
        {
            static readonly ParameterProperty<string> idParameter = RegisterParameter<string>("id", "ID of the resource");

            public LoadResponder(IOctopusRelationalTransaction transaction) : base(transaction)
            {
            }

            protected override Permission ActionLevelPermission => Permission.None;

            protected override (string searchString, Response errorResponse) GetSearchString()
            {
                var id = idParameter.GetValue(this);
                var errorResponse = string.IsNullOrWhiteSpace(id)
                    ? ErrorResponse.BadRequest("No ID was provided.")
                    : null;

                return (id, errorResponse);
            }

            protected override TModel LoadDocument(IOctopusRelationalTransaction transaction, string searchText)
            {
                // The ID goes straight to LoadRequired, with no slug fallback and no per-document
                // permission check here.
                return transaction.LoadRequired<TModel>(searchText);
            }
        }

        public abstract class BaseLoadResponder : Responder<LoadResponseDescriptor<TModel, TResource>>
        {
            readonly IOctopusRelationalTransaction transaction;

            public BaseLoadResponder(IOctopusRelationalTransaction transaction)
            {
                this.transaction = transaction;
            }

            /// <summary>
            /// A non-null error response stops the request before any loading, so an implementation
            /// may leave the search string unusable in that case.
            /// </summary>
            protected abstract (string searchString, Response errorResponse) GetSearchString();

            protected abstract TModel LoadDocument(IOctopusRelationalTransaction transaction, string searchText);

            protected override Response Execute()
            {
                var (searchString, getSearchStringError) = GetSearchString();

                if (getSearchStringError != null)
                    return getSearchStringError;
                
                var document = LoadDocument(transaction, searchString);
                var resource = document.ConvertTo<TResource>();

                // The first non-null response from the load rules ends the request, and neither
                // remapping nor serialisation happens.
                var ruleResponse = ExecuteRules<ILoadRule>((ctx, rule) => rule.Loaded(document, resource, ctx));
                if (ruleResponse != null)
                    return ruleResponse;

                return Response.AsOctopusJson(RemapResource(resource));
            }

            /// <summary>
            /// Override hook for changing the resource just before serialisation; by default it
            /// returns the resource unchanged. The load rules above always see the unremapped
            /// resource.
            /// </summary>
            protected virtual TResource RemapResource(TResource resource)
            {
                return resource;
            }
        }
    }
}
