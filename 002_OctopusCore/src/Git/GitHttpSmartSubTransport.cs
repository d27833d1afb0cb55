/*
 * Plugs into LibGit2Sharp as a smart subtransport so Git traffic over HTTP goes through
 * HttpClient. Action maps each libgit2 action to an endpoint and returns a stream object. That
 * stream is a GET when no POST content type is given and a POST otherwise. libgit2 first writes
 * the request body into the stream, which buffers it in memory, and then reads. The first Read
 * sends the request and later reads drain the same response. Free disposes the client, response
 * and buffer when libgit2 releases the stream.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using LibGit2Sharp;

namespace Octopus.Core.Git
{
    /// <summary>
    /// Carries Git's smart HTTP protocol for libgit2 over HttpClient: the ref advertisement is a GET
    /// of info/refs, each pack exchange one POST of what libgit2 wrote. A 401 asks libgit2's
    /// credentials callback for a username and password and sends the request again with them.
    /// Connects directly, without a proxy.
    /// </summary>
    public class GitHttpSmartSubTransport : RpcSmartSubtransport
    {
        /// <summary>
        /// Virtual so a subclass can supply its own handler. Each stream builds a fresh handler,
        /// and its HttpClient owns and disposes it.
        /// </summary>
        protected virtual HttpClientHandler CreateHandler() => new()
        {
            UseProxy = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        protected override SmartSubtransportStream Action(string url, GitSmartSubtransportAction action)
        {
            // A trailing slash is trimmed so the appended path has exactly one separator. For
            // example, a url ending 'repo.git/' gets '/info/refs?service=git-upload-pack' directly
            // after 'repo.git'.
            var baseUrl = url.TrimEnd('/');
            return action switch
            {
                GitSmartSubtransportAction.UploadPackList => new HttpSmartSubtransportStream(this, baseUrl + "/info/refs?service=git-upload-pack", null),
                GitSmartSubtransportAction.UploadPack => new HttpSmartSubtransportStream(this, baseUrl + "/git-upload-pack", "application/x-git-upload-pack-request"),
                GitSmartSubtransportAction.ReceivePackList => new HttpSmartSubtransportStream(this, baseUrl + "/info/refs?service=git-receive-pack", null),
                GitSmartSubtransportAction.ReceivePack => new HttpSmartSubtransportStream(this, baseUrl + "/git-receive-pack", "application/x-git-receive-pack-request"),
                _ => throw new InvalidOperationException($"Unknown smart sub transport action {action}")
            };
        }

        /// <summary>
        /// Asks libgit2's credentials callback for username and password credentials. It returns
        /// the callback's error code, which the caller treats as a failure when it is not zero.
        /// </summary>
        int AskForCredentials(out Credentials credentials, string? user) =>
            AcquireCredentials(out credentials, user!, typeof(UsernamePasswordCredentials));

        class HttpSmartSubtransportStream : SmartSubtransportStream
        {
            readonly GitHttpSmartSubTransport transport;
            readonly string endpointUrl;
            readonly string? postContentType;
            /// <summary>
            /// Collects everything libgit2 writes before the request goes out, so the whole body is
            /// sent in one POST.
            /// </summary>
            readonly MemoryStream requestBody = new();
            /// <summary>
            /// The client, the response and its stream are created on the first Read and live until
            /// Free.
            /// </summary>
            HttpClient? client;
            HttpResponseMessage? response;
            Stream? responseStream;

            public HttpSmartSubtransportStream(GitHttpSmartSubTransport transport, string endpointUrl, string? postContentType)
                : base(transport)
            {
                this.transport = transport;
                this.endpointUrl = endpointUrl;
                this.postContentType = postContentType;
            }

            public override int Write(Stream dataStream, long length)
            {
                // Copies up to length bytes in 64 KiB chunks and stops early if the source ends.
                // Nothing is sent yet, and every path returns 0.
                var buffer = new byte[64 * 1024];
                var remaining = length;
                while (remaining > 0)
                {
                    var read = dataStream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read == 0)
                        break;
                    requestBody.Write(buffer, 0, read);
                    remaining -= read;
                }

                return 0;
            }

            public override int Read(Stream dataStream, long length, out long bytesRead)
            {
                // Sending waits for the first Read because only then is the request body complete.
                // For GET endpoints nothing is written, and the body stays empty.
                responseStream ??= Send();

                // Each call hands libgit2 at most 64 KiB, or less when it asks for less. Once the
                // response is used up, bytesRead comes back as 0.
                var buffer = new byte[(int)Math.Min(length, 64 * 1024)];
                var read = responseStream.Read(buffer, 0, buffer.Length);
                dataStream.Write(buffer, 0, read);
                bytesRead = read;
                return 0;
            }

            Stream Send()
            {
                client = new HttpClient(transport.CreateHandler(), true);
                var uri = new Uri(endpointUrl);
                AuthenticationHeaderValue? authorization = null;
                // Credentials embedded in the URL are sent with the first request. The whole user
                // info, including the colon and password, is unescaped and encoded.
                if (!string.IsNullOrEmpty(uri.UserInfo))
                    authorization = Basic(Uri.UnescapeDataString(uri.UserInfo));

                // Each pass builds a fresh request from the same buffered body, because an
                // HttpRequestMessage cannot be sent twice.
                while (true)
                {
                    // The previous 401 response is disposed before the retry replaces it.
                    response?.Dispose();
                    response = client.Send(BuildRequest(authorization), HttpCompletionOption.ResponseHeadersRead);

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // The part of the URL's user info before the first colon is passed to the
                        // callback as the username. It is null when the URL has no user info.
                        var user = string.IsNullOrEmpty(uri.UserInfo) ? null : Uri.UnescapeDataString(uri.UserInfo.Split(':')[0]);
                        var error = transport.AskForCredentials(out var credentials, user);
                        if (error != 0 || credentials is not UsernamePasswordCredentials usernamePassword)
                            throw new LibGit2SharpException($"Authentication to {uri.GetLeftPart(UriPartial.Path)} failed: no credentials were given");
                        var next = Basic($"{usernamePassword.Username}:{usernamePassword.Password}");
                        // If the callback returns the same credentials that were just refused, the
                        // loop stops with an error instead of retrying forever.
                        if (authorization != null && authorization.Parameter == next.Parameter)
                            throw new LibGit2SharpException($"Authentication to {uri.GetLeftPart(UriPartial.Path)} failed");
                        authorization = next;
                        continue;
                    }

                    if (!response.IsSuccessStatusCode)
                        throw new LibGit2SharpException($"Request to {uri.GetLeftPart(UriPartial.Path)} failed with status code {(int)response.StatusCode} ({response.ReasonPhrase})");

                    // ResponseHeadersRead leaves the body unread until now, so libgit2's reads
                    // pull it from the connection as they go.
                    return response.Content.ReadAsStream();
                }
            }

            HttpRequestMessage BuildRequest(AuthenticationHeaderValue? authorization)
            {
                var request = new HttpRequestMessage(postContentType == null ? HttpMethod.Get : HttpMethod.Post, endpointUrl);
                request.Headers.UserAgent.ParseAdd("git/2.0 (libgit2)");
                request.Headers.Authorization = authorization;
                if (postContentType != null)
                {
                    var content = new ByteArrayContent(requestBody.ToArray());
                    content.Headers.ContentType = new MediaTypeHeaderValue(postContentType);
                    request.Content = content;
                    // Accept names the matching result type. For example,
                    // application/x-git-upload-pack-request asks for
                    // application/x-git-upload-pack-result.
                    request.Headers.Accept.ParseAdd(postContentType.Replace("-request", "-result"));
                }

                return request;
            }

            /// <summary>
            /// Builds a Basic header from 'user:password', encoded as UTF-8 and then base64.
            /// </summary>
            static AuthenticationHeaderValue Basic(string userInfo) =>
                new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(userInfo)));

            /// <summary>
            /// Disposes in the reverse order of creation, then lets the base class release its own
            /// resources.
            /// </summary>
            protected override void Free()
            {
                responseStream?.Dispose();
                response?.Dispose();
                client?.Dispose();
                requestBody.Dispose();
                base.Free();
            }
        }
    }
}
