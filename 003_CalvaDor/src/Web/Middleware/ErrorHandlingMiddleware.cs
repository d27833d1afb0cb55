/*
 * Catches any exception that escapes later middleware, logs it at a level chosen by its type, and
 * turns it into an ErrorFeature holding a web API error and an HTTP status code on the request
 * features instead of rethrowing. A static constructor builds one shared ExceptionErrorMapper,
 * links it as a child of ExceptionKnowledgeBase and GitExceptionErrorMapper, and registers
 * per-type mappings that choose the message, the error kind and whether the details are marked
 * Safe. InvokeAsync peels off AggregateException, a DomainException wrapped in
 * InvalidOperationException, and DependencyResolutionException chains before logging and mapping.
 * An exception with no mapping becomes an unsafe internal error built from the pretty-printed
 * exception.
 */
using System.ComponentModel.DataAnnotations;
using ValidationException = System.ComponentModel.DataAnnotations.ValidationException;
using System.Text.RegularExpressions;
using Autofac.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.SqlServer.Internal;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core;
using Octopus.Core.Features.GitHub;
using Octopus.Core.Grpc;
using Octopus.Core.Grpc.Stream;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Packages.Docker;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.ShouldNeverHappen;
using Octopus.Diagnostics;
using Octopus.Diagnostics.ExceptionErrorMapping;
using Octopus.Git;
using Octopus.Ocl;
using Octopus.Observability;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.FeatureToggles;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Web.Middleware
{
    internal sealed class ErrorHandlingMiddleware
    {
        /// <summary>
        /// Shared by EntityNotFoundException without a custom message and by
        /// MismatchedSpaceIdException, so a resource in another space gets the same 404 text as one
        /// that does not exist.
        /// </summary>
        const string ResourceNotFoundErrorMessage = "Resource is not found or it doesn't exist in the current space context. Please contact your administrator for more information.";
        /// <summary>
        /// Passing the message as a property keeps it as a structured log field rather than a
        /// literal template.
        /// </summary>
        const string ExceptionMessageTemplate = "{ExceptionMessage}";
        private readonly ReportUnsafeApiErrorsFeatureToggle reportUnsafeErrorsToggle;
        private readonly RequestDelegate next;
        private readonly ILogger logger;

        public ErrorHandlingMiddleware(RequestDelegate next, ILogger logger, ReportUnsafeApiErrorsFeatureToggle reportUnsafeErrorsToggle)
        {
            this.reportUnsafeErrorsToggle = reportUnsafeErrorsToggle;
            this.next = next;
            this.logger = logger;
        }

        /// <summary>
        /// Runs once for the type, so every instance and request shares the same mapper;
        /// ApiErrorMapper is assigned only after all registrations are done.
        /// </summary>
        static ErrorHandlingMiddleware()
        {
            // This error mapper controls how errors are exposed to users in API responses.
            // Overall, it is safest to expose as little detail as possible.
            // Specific errors can be exposed but this should be limited to scenarios where we are confident that the risk is low.

            var apiErrorMapper = new ExceptionErrorMapper();
            ExceptionKnowledgeBase.Instance.AddLinkedChild(apiErrorMapper);
            GitExceptionErrorMapper.Instance.AddLinkedChild(apiErrorMapper);

            apiErrorMapper.Register<GitHubAppException>(e => new ErrorInfo(
                $"GitHub App returned an error: {e.UserMessage ?? e.Message}",
                ErrorKind.Internal,
                ErrorSafety.Safe
            ));

            apiErrorMapper.Register<UserDoesNotHaveAccessException>(e => new ErrorInfo(e.Message, ErrorKind.Unauthorized, ErrorSafety.Safe)
            {
                HelpText = e.HelpText
            });

            apiErrorMapper.Register<UserSessionExpiredException>(e => new ErrorInfo(e.Message, ErrorKind.Unauthorized, ErrorSafety.Safe));

            // Only an EntityNotFoundException whose HasCustomMessage is true passes this predicate
            // and shows its own message; the registration below supplies the generic text for the
            // rest.
            apiErrorMapper.Register<EntityNotFoundException>(
                e => e.HasCustomMessage,
                e => new ErrorInfo(e.Message, ErrorKind.NotFound, ErrorSafety.Safe));

            apiErrorMapper.Register<EntityNotFoundException>(
                _ => new ErrorInfo(ResourceNotFoundErrorMessage, ErrorKind.NotFound, ErrorSafety.Safe));

            apiErrorMapper.Register<GitRefNotFoundException>(
                e => new ErrorInfo(e.Message, ErrorKind.NotFound, ErrorSafety.Safe));

            apiErrorMapper.Register<MismatchedSpaceIdException>(
                _ => new ErrorInfo(ResourceNotFoundErrorMessage, ErrorKind.NotFound, ErrorSafety.Safe));

            // Reused for three exception types below: the headline is fixed and generic, but
            // Errors still carries the raw exception message.
            Func<Exception, ErrorInfo> unsafeClientError = e =>
                new ErrorInfo("There was a problem with your request.", ErrorKind.BadRequest, ErrorSafety.Safe)
                {
                    // This intentionally uses the exception message as the first error string.
                    // Some exception messages are displayed directly in the UI.
                    Errors = [e.Message]
                };
            apiErrorMapper.Register<UniqueConstraintViolationException>(unsafeClientError);
            apiErrorMapper.Register<OclException>(unsafeClientError);
            apiErrorMapper.Register<GitException>(unsafeClientError);

            apiErrorMapper.Register<UnaryGrpcRequestException>(e =>
            {
                var errors = new List<string>();

                // A RequestError contributes its Message and a string is added as is; any other
                // value, including null, leaves Errors empty.
                switch (e.RequestError)
                {
                    case RequestError requestError:
                        errors.Add(requestError.Message);

                        break;
                    case string error:
                        errors.Add(error);

                        break;
                }

                return new ErrorInfo(e.Message, ErrorKind.Internal, ErrorSafety.Safe)
                {
                    Errors = errors.ToArray()
                };
            });

            // Errors come from the validation result grouped by property, with both detailed and
            // plain forms passed to ParseRawError.
            apiErrorMapper.Register<DomainValidationException>(e => ErrorInfo.ParseRawError(
                e.Result.GetErrorDetailsGroupedByProperty(),
                e.Result.GetErrorsGroupedByProperty(),
                ErrorKind.BadRequest,
                ErrorSafety.Safe));

            apiErrorMapper.Register<ValidationException>(e => new ErrorInfo(
                e.Message,
                ErrorKind.BadRequest,
                ErrorSafety.Safe));

            // Uses the exception's own title, data and message list rather than a fixed headline.
            apiErrorMapper.Register<AggregateDomainException>(e => ErrorInfo.ParseRawError(
                e.Data,
                e.Messages,
                ErrorKind.BadRequest,
                ErrorSafety.Safe,
                e.ErrorMessageTitle
            ));

            // Falls back to the generic headline when ErrorMessageTitle is null, and maps to
            // Conflict (409).
            apiErrorMapper.Register<DuplicateIdException>(e => new ErrorInfo(
                e.ErrorMessageTitle ?? "There was a problem with your request.",
                ErrorKind.Conflict,
                ErrorSafety.Safe)
            {
                // This intentionally uses the exception message as the first error string.
                // Some exception messages are displayed directly in the UI.
                Errors = [e.Message]
            });

            apiErrorMapper.Register<ConflictException>(e => new ErrorInfo(
                e.Message,
                ErrorKind.Conflict,
                ErrorSafety.Safe));

            apiErrorMapper.Register<DomainException>(e => ErrorInfo.ParseRawError(
                e.Data,
                [e.Message],  // This intentionally uses the exception message as the first error string.
                ErrorKind.BadRequest,
                ErrorSafety.Safe));

            apiErrorMapper.Register<ApplicationException>(e => new ErrorInfo(e.Message, ErrorKind.Internal, ErrorSafety.Safe));
            apiErrorMapper.Register<ControlledFailureException>(e => new ErrorInfo(e.Message, ErrorKind.Internal, ErrorSafety.Safe));

            // Marked Unsafe, so in InvokeAsync it can trigger the "Emitting unsafe API error"
            // warning when the toggle is on.
            apiErrorMapper.Register<ArgumentException>(e => ErrorInfo.ParseRawError(
                e.Data,
                [e.Message],  // This intentionally uses the exception message as the first error string.
                ErrorKind.BadRequest,
                ErrorSafety.Unsafe));

            apiErrorMapper.Register<OperationCanceledException>(
                _ => new ErrorInfo(
                    "The operation was canceled",
                    ErrorKind.Internal,
                    ErrorSafety.Safe));

            // The three SqlException registrations are told apart by message text compared
            // ordinally; this one looks at GetBaseException, the innermost exception, e.g. an
            // inner OperationCanceledException gives "The operation was cancelled".
            apiErrorMapper.Register<SqlException>(
                e => e.GetBaseException() is OperationCanceledException ||
                     e.GetBaseException().Message.StartsWith("Operation cancelled by user", StringComparison.Ordinal),
                _ => new ErrorInfo("The operation was cancelled", ErrorKind.Internal, ErrorSafety.Safe));

            // Only a message starting exactly with "Execution Timeout Expired" maps to "Database
            // operation timed out"; a different case or a leading space does not match.
            apiErrorMapper.Register<SqlException>(
                e => e.Message.StartsWith("Execution Timeout Expired", StringComparison.Ordinal),
                _ => new ErrorInfo("Database operation timed out", ErrorKind.Internal, ErrorSafety.Safe));

            apiErrorMapper.Register<SqlException>(
                e => e.Message.StartsWith("The connection is broken", StringComparison.Ordinal) ||
                     e.Message.StartsWith("A transport-level error has occurred", StringComparison.Ordinal),
                _ => new ErrorInfo("Database connection failed", ErrorKind.Internal, ErrorSafety.Safe));

            // Matches only when the message equals SqlServerStrings.TransientExceptionDetected
            // exactly; other InvalidOperationExceptions are not mapped here.
            apiErrorMapper.Register<InvalidOperationException>(
                e => e.Message == SqlServerStrings.TransientExceptionDetected,
                _ => new ErrorInfo(
                    "An exception has been raised that is likely due to a transient failure. Please try again.",
                    ErrorKind.Internal,
                    ErrorSafety.Safe));

            // When TryGetLegacyErrorMessage yields a message, that message is returned as Safe;
            // otherwise the raw exception message is returned and the error is marked Unsafe.
            apiErrorMapper.Register<DbUpdateConcurrencyException>(
                e => e.TryGetLegacyErrorMessage(out var message)
                    ? new ErrorInfo(
                        "There was a problem with your request.",
                        ErrorKind.Conflict,
                        ErrorSafety.Safe)
                    {
                        Errors = [message]
                    }
                    : new ErrorInfo(
                        "There was a problem with your request.",
                        ErrorKind.Conflict,
                        ErrorSafety.Unsafe)
                    {
                        Errors = [e.Message]
                    });

            apiErrorMapper.Register<RegexMatchTimeoutException>(
                _ => new ErrorInfo(
                    "Internal Error: Timed out matching a regular expression.",
                    ErrorKind.Internal,
                    ErrorSafety.Safe));

            // Both connection-not-found exceptions map to 404 and carry the exception's HelpLink
            // through to the response.
            Func<Exception, ErrorInfo> exceptionWithHelpLink = e => new ErrorInfo(e.Message, ErrorKind.NotFound, ErrorSafety.Safe)
            {
                HelpLink = e.HelpLink
            };
            apiErrorMapper.Register<StreamConnectionNotFoundException>(exceptionWithHelpLink);
            apiErrorMapper.Register<MonitorConnectionNotFoundException>(exceptionWithHelpLink);

            apiErrorMapper.Register<DockerOAuthException>(e => new ErrorInfo(e.Message, ErrorKind.Internal, ErrorSafety.Safe));

            ApiErrorMapper = apiErrorMapper;
        }

        public static ExceptionErrorMapper ApiErrorMapper { get; }

        public async Task InvokeAsync(HttpContext context)
        {
            try
            {
                await next.Invoke(context);
            }
            catch (Exception ex)
            {
                // This local logger shadows the field and adds the user name, or "<anonymous>"
                // when there is no identity, and the request method.
                var logger = this.logger
                    .ForContext("Username", context.User?.Identity?.Name ?? "<anonymous>")
                    .ForContext("RequestMethod", context.Request.Method);

                if (ex is AggregateException aggregateException)
                {
                    logger.Warning(ex, "An AggregateException was thrown. These should be handled closer to where they are thrown. {ExceptionMessage}", ex.Message);
                    // Only the first inner exception is kept; when there is none, the
                    // AggregateException itself is handled.
                    ex = aggregateException.InnerException ?? ex;
                }

                // Unwraps a single level only, and only when the outer exception is an
                // InvalidOperationException.
                if (ex is InvalidOperationException && ex.InnerException is DomainException)
                {
                    //Unwrap the inner exception if it's Domain Exception. It will contain actual error message occurs during logic execution
                    //For example during deployment, it could contains invalid target or chosen target roles
                    ex = ex.InnerException;
                }

                // This should never happen, but doesn't hurt to unwrap and try to extract something useful
                while (ex is DependencyResolutionException && ex.InnerException != null)
                {
                    logger.Information("Unwrapping DependencyResolutionException...");
                    // Each pass removes one level and stops at the first exception that is not a
                    // DependencyResolutionException or has no inner exception.
                    ex = ex.InnerException!;
                }

                // RouteTemplate is logged only when endpoint routing has resolved a RouteEndpoint
                // for the request.
                if (context.GetEndpoint() is RouteEndpoint routeEndpoint)
                {
                    logger = logger.ForContext("RouteTemplate", routeEndpoint.RoutePattern.RawText);
                }

                // The switch only picks the log level; mapping below happens for every case. Type
                // patterns also match derived types, so a TaskCanceledException takes the first
                // branch.
                switch (ex)
                {
                    case OperationCanceledException:
                        var requestAborted = context.RequestAborted;

                        // These exceptions are often thrown on request abort, so cancellation is probably desired. We don't need stack traces.
                        if (requestAborted.IsCancellationRequested)
                        {
                            // An aborted request is logged at Debug without the exception, so no
                            // stack trace is recorded.
                            logger.Debug("The connection underlying this request was aborted");
                        }
                        else
                        {
                            logger.Information(ex, ExceptionMessageTemplate, ex.Message);
                        }

                        break;

                    // These types are treated as expected client-side failures and logged at
                    // Information with the stack trace.
                    case UniqueConstraintViolationException:
                    case DomainException:
                    case DbUpdateConcurrencyException:
                    case ValidationException:
                    case FluentValidation.ValidationException:
                    case OclException:
                    case GitException:
                    case RegexMatchTimeoutException:
                        logger.Information(ex, ExceptionMessageTemplate, ex.Message);

                        break;
                    // Logged at Error with the Since and Offender values as structured fields.
                    case ThisShouldNeverHappenException shouldNeverHappenException:
                        logger.Error(ex,
                            "ThisShouldNeverHappen since {Since}, but {OffendingType} caused it to: {ExceptionMessage}",
                            shouldNeverHappenException.Since,
                            shouldNeverHappenException.Offender,
                            ex.Message);

                        break;
                    default:
                        logger.Error(ex, "Unhandled error on request: {ExceptionMessage}", ex.Message);

                        break;
                }

                // Always map the unpacked errors
                var unpackedException = ex.UnpackFromContainers();
                if (!ApiErrorMapper.TryMap(unpackedException, out var errorInfo))
                {
                    // With no mapping, the pretty-printed exception becomes the message, kind is
                    // Internal (500) and safety Unsafe.
                    errorInfo = new ErrorInfo(ex.PrettyPrint(), ErrorKind.Internal, ErrorSafety.Unsafe)
                    {
                        HelpLink = ex.HelpLink
                    };
                }

                // The toggle is awaited only for errors not marked Safe, with the request-abort
                // token; it controls this warning only and does not change errorInfo.
                if (errorInfo.Safety is not ErrorSafety.Safe && await reportUnsafeErrorsToggle.IsEnabled(context.RequestAborted))
                {
                    // Uses the field logger, so this warning lacks the Username, RequestMethod and
                    // RouteTemplate properties added above.
                    this.logger.Warning(
                        "Emitting unsafe API error. ExceptionType={ExceptionType} ErrorMessage={ErrorMessage} Errors={@Errors}",
                        ex.GetType(),
                        errorInfo.ErrorMessage,
                        errorInfo.Errors
                    );
                }

                // The exception is swallowed here; the outcome of the request is carried only by
                // the ErrorFeature stored in context.Features.
                context.Features.Set(CreateErrorFeature(errorInfo));
            }
        }

        private static ErrorFeature CreateErrorFeature(ErrorInfo errorInfo)
        {
            // Unauthorized maps to 403 rather than 401, and any kind not listed falls back to 500;
            // e.g. ErrorKind.Conflict gives 409.
            var statusCode = errorInfo.ErrorKind switch
            {
                ErrorKind.Internal => 500,
                ErrorKind.Unauthorized => 403,
                ErrorKind.NotFound => 404,
                ErrorKind.BadRequest => 400,
                ErrorKind.Conflict => 409,
                ErrorKind.Timeout => 408,
                _ => 500
            };
            return new ErrorFeature(errorInfo.ToWebApiError(), statusCode);
        }
    }
}
