/*
 * Fills the shared exception knowledge base with mappings from specific exceptions to user-facing
 * ErrorInfo messages that carry help text and a help link. Some registrations take a predicate as
 * well as a factory. This lets one exception type map to different messages depending on its error
 * code, message prefix or stack trace. The HTTP listener access-denied mapping is registered for a
 * different exception type on Windows than on other platforms.
 */
using System;
using System.Net.Sockets;
using Microsoft.AspNetCore.Server.HttpSys;
using Microsoft.Identity.Client;
using Microsoft.Rest.Azure;
using Octopus.Core.Model;
using Octopus.Core.Security.MasterKey;
using Octopus.Diagnostics;
using Octopus.Diagnostics.ExceptionErrorMapping;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Links;

namespace CalvaDor.Web
{
    internal static class ExceptionKnowledgeBaseInitializer
    {
        public static void Initialize()
        {
            // Registrations go into the shared Instance, so they affect every later use of
            // ExceptionKnowledgeBase.Instance in the process.
            var kb = ExceptionKnowledgeBase.Instance;

            // There is no predicate here, so every MasterKeyMismatchException gets this message,
            // and the factory ignores the exception itself.
            kb.Register<MasterKeyMismatchException>(_ => new ErrorInfo("The master key does not match the encryption used in the database", ErrorKind.Error, ErrorSafety.Safe)
                                                    {
                                                        HelpText = "A new install creates a new master key. If you then restore data from another instance with a different master key you will get this exception. " +
                                                                   "This error can also occur if you try to upgrade a 2.5 instance to 3.0 without first upgrading to 2.6.",
                                                        HelpLink = OctoLink.Create("SecurityAndEncryption")
                                                    });

            // The three MsalServiceException registrations share one type and are told apart by
            // the pair of ErrorCode and message prefix. An exception that matches none of the
            // pairs is not covered by them.
            kb.Register<MsalServiceException>(ex => ex.ErrorCode == "invalid_request" && ex.Message.StartsWith("AADSTS90002"),
                                              _ => new ErrorInfo("Incorrect Tenant ID -", ErrorKind.Error, ErrorSafety.Safe)
                                              {
                                                  HelpText = "Please check the values you have provided are correct.",
                                                  HelpLink = OctoLink.Create("AzureServicePrincipalAccount")
                                              });
            kb.Register<MsalServiceException>(ex => ex.ErrorCode == "unauthorized_client" && ex.Message.StartsWith("AADSTS70001"),
                                              _ => new ErrorInfo("Incorrect Client\\Application ID -", ErrorKind.Error, ErrorSafety.Safe)
                                              {
                                                  HelpText = "Please check the values you have provided are correct.",
                                                  HelpLink = OctoLink.Create("AzureServicePrincipalAccount")
                                              });
            kb.Register<MsalServiceException>(ex => ex.ErrorCode == "invalid_client" && ex.Message.StartsWith("AADSTS70002"),
                                              _ => new ErrorInfo("Incorrect password -", ErrorKind.Error, ErrorSafety.Safe)
                                              {
                                                  HelpText = "Please check the values you have provided are correct.",
                                                  HelpLink = OctoLink.Create("AzureServicePrincipalAccount")
                                              });

            // Only a CloudException whose response body code is exactly AuthorizationFailed is
            // mapped; other cloud errors fall through this registration.
            kb.Register<CloudException>(ex => ex.Body.Code == "AuthorizationFailed",
                                        _ => new ErrorInfo("Authorization Failed -", ErrorKind.Error, ErrorSafety.Safe)
                                        {
                                            HelpText = "Please check that the application you're trying to register has permission to work with your Azure resources.",
                                            HelpLink = OctoLink.Create("AzureResourcePermissionsAccount")
                                        });

            // Unlike the fixed texts above, the help text is the certificate exception's own
            // message, so the user sees what the parser rejected.
            kb.Register<CertificateParseException>(e => new ErrorInfo("Invalid certificate detected -", ErrorKind.Error, ErrorSafety.Safe)
                                                   {
                                                       HelpText = e.Message,
                                                       HelpLink = OctoLink.Create("TroubleshootingInvalidCertificates")
                                                   });

#pragma warning disable CA1416
            if (OperatingSystem.IsWindows())
            {
                // Matches only when the error code is 0X5 and the stack trace passes through
                // UrlGroup.RegisterPrefix. The ?. together with == true turns a null stack trace
                // into false instead of an exception.
                kb.Register<HttpSysException>(ex => ex.ErrorCode == 0X5
                                                    && ex.StackTrace?.Contains("UrlGroup.RegisterPrefix") == true,
                                              _ => new ErrorInfo("An Access Denied error was received trying to start the HttpListener.", ErrorKind.Error, ErrorSafety.Safe)
                                              {
                                                  HelpText = "Please ensure that a Url Reservation exists (netsh http add urlacl url=<URL> user=<USER>) or re-run as a user that is a member of the local administrators group.",
                                                  HelpLink = OctoLink.Create("AccessDeniedStartingHttpListener"),
                                                  LogUnderlyingExceptionToConsole = false
                                              });
            }
            else
            {
                // Matches error code 0X0D thrown inside Socket.DoBind. The third check can call
                // StackTrace.Contains without ?. because && stops as soon as the null-safe second
                // check is false.
                kb.Register<SocketException>(ex => ex.ErrorCode == 0X0D
                                                   && ex.StackTrace?.Contains("System.Net.Sockets.Socket.UpdateStatusAfterSocketErrorAndThrowException(")==true
                                                   && ex.StackTrace.Contains("System.Net.Sockets.Socket.DoBind("),
                                             _ => new ErrorInfo("An Access Denied error was received trying to start the HttpListener.", ErrorKind.Error, ErrorSafety.Safe)
                                             {
                                                 HelpText = "Please ensure you have sufficient privileges and re-run this command.",
                                                 HelpLink = OctoLink.Create("AccessDeniedStartingHttpListener"),
                                                 LogUnderlyingExceptionToConsole = false
                                             });
            }
#pragma warning restore CA1416
        }
    }
}
