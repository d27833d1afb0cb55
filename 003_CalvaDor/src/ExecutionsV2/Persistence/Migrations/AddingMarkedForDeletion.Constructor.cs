/*
 * Gives this partial Migration subclass an explicit public parameterless constructor with an empty
 * body.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    public partial class AddingMarkedForDeletion : Migration
    {
        /// <summary>
        /// Only the base Migration constructor runs here.
        /// </summary>
        public AddingMarkedForDeletion()
        {
        }
    }
}
