/*
 * Writes a sequence of records to the response body as a CSV attachment. It sets the content type
 * and a Content-Disposition header carrying the download name, then streams the rows through a
 * writer from the CsvWriterFactory service.
 */
using System;
using System.Collections;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Net.Http.Headers;
using CalvaDor.Web.Infrastructure.Csv;

namespace CalvaDor.Web.Infrastructure
{
    public class CsvFileResult : FileResult
    {
        readonly IEnumerable records;
        readonly string downloadFileName;

        public CsvFileResult(IEnumerable records, string downloadFileName)
            : base("text/csv")
        {
            this.records = records;
            this.downloadFileName = downloadFileName;
        }

        public override void ExecuteResult(ActionContext context)
        {
            // A missing factory registration throws a plain Exception before any header is set.
            var csvWriterFactory = context.HttpContext.RequestServices.GetService<CsvWriterFactory>() ?? throw new Exception("CsvWriterFactory service not found");
            context.HttpContext.Response.ContentType = "text/csv";

            var contentDisposition = new ContentDispositionHeaderValue("attachment");
            // SetHttpFileName automatically encodes the filename
            contentDisposition.SetHttpFileName(downloadFileName);

            context.HttpContext.Response.Headers[HeaderNames.ContentDisposition] = contentDisposition.ToString();

            // leaveOpen keeps the response body open after the writer is disposed. A null encoding
            // makes StreamWriter use UTF-8 without a byte order mark.
            using var writer = new StreamWriter(context.HttpContext.Response.Body, encoding: null, leaveOpen: true);

            // Using declarations dispose in reverse order: the CSV writer first, then the
            // StreamWriter. This flushes buffered text into the body.
            using var csv = csvWriterFactory.Create(writer);
            csv.WriteRecords(records);
        }
    }
}
