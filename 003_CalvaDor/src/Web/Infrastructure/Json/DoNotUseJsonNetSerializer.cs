/*
 * A Nancy serializer that accepts every content type but throws NotSupportedException from each
 * Serialize call, telling callers to use AsOctopusJson instead of AsJson.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Nancy;

namespace CalvaDor.Web.Infrastructure.Json
{
    public sealed class DoNotUseJsonNetSerializer : ISerializer
    {
        public IEnumerable<string> Extensions { get; private set; }

        public bool CanSerialize(string contentType)
        {
            return true;
        }
        
        public void Serialize<TModel>(string contentType, TModel model, Stream outputStream)
        {
            throw new NotSupportedException("Don't use AsJson(). Use AsOctopusJson()");
        }
    }
}
