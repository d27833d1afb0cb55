/*
 * Base for integrity checks that run one SQL query in which every returned row is a violation;
 * subclasses supply the description, the query and a row-to-message mapping.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Nevermore;
using Octopus.Core.Util;

namespace CalvaDor.Orchestration.SystemIntegrityCheck.Checks
{
    public abstract class SqlQueryCheckBase : ISystemIntegrityCheck
    {
        protected readonly IRelationalTransaction relationalTransaction;

        protected SqlQueryCheckBase(IRelationalTransaction relationalTransaction)
        {
            this.relationalTransaction = relationalTransaction;
        }

        public abstract string Description { get; }
        protected abstract string Query { get; }
        protected abstract string Map(IDataReader dr);

        public virtual IResult Execute()
        {
            var errors = new List<string>();
            // Every row read is mapped to a message; no rows means success, otherwise the check
            // fails with all messages in row order.
            relationalTransaction.ExecuteReader(Query, dr =>
            {
                while (dr.Read())
                    errors.Add(Map(dr));
            });

            return errors.Any() ? Result.Failed(errors) : Result.Success();
        }
    }
}
