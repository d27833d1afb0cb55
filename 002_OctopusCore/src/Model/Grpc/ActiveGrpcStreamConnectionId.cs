/*
 * Wraps a Guid as a typed connection id. The public constructor draws a new value from
 * SequentialGuidValueGenerator, and the private one wraps an existing Guid.
 */
using System;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Grpc
{
    public class ActiveGrpcStreamConnectionId : GuidTinyType
    {
        public ActiveGrpcStreamConnectionId() : base(SequentialGuidValueGenerator.Single())
        {
        }

        private ActiveGrpcStreamConnectionId(Guid value) : base(value)
        {
        }
    }
}
