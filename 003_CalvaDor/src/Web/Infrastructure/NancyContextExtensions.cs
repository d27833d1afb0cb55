/*
 * Extension methods on Nancy's response formatter that build JSON responses serialized by an
 * OctopusJsonNetSerializer, created per call from the formatter's context, with a status code that
 * defaults to 200 OK; a third helper returns a response with no body and only a status code.
 */
using Nancy;
using Nancy.Responses;
using CalvaDor.Web.Infrastructure.Json;

namespace CalvaDor.Web.Infrastructure
{
  public static class NancyContextExtensions
  {
    /// <summary>
    /// The generic overload keeps the model's compile-time type for JsonResponse&lt;TModel&gt;; the
    /// object overload below serves callers that hold only an object.
    /// </summary>
    public static Response AsOctopusJson<TModel>(this IResponseFormatter formatter, TModel model, HttpStatusCode statusCode = HttpStatusCode.OK)
    {
      var serializer = new OctopusJsonNetSerializer(formatter.Context);
      var response = new JsonResponse<TModel>(model, serializer);
      response.StatusCode = statusCode;
      return response;
    }

    public static Response AsOctopusJson(this IResponseFormatter formatter, object model, HttpStatusCode statusCode = HttpStatusCode.OK)
    {
      var serializer = new OctopusJsonNetSerializer(formatter.Context);
      var response = new JsonResponse(model, serializer);
      // Deliberately do not dispose of the serializer here, because the object might not be written until later.
      response.StatusCode = statusCode;
      return response;
    }

    public static Response AsStatusCode(this IResponseFormatter formatter, HttpStatusCode statusCode)
    {
      return new Response {StatusCode = statusCode};
    }
  }
}
