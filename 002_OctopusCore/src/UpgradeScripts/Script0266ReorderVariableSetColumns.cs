/*
 * Rebuilds the VariableSet table with its columns in a fixed order by copying every row into a new
 * table, dropping the old one and renaming the copy. It first logs an estimate of the disk space
 * needed, then runs the whole rebuild as one SQL batch.
 */
using DbUp.Engine.Output;
using Octopus.Core.Initialization;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0266ReorderVariableSetColumns : DbCommandExecutorUpgradeScript
    {
        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            LogSpaceUsed(commandExecutor, log);
            // The old primary key is renamed first so the new table can take the name
            // PK_VariableSet_Id, since constraint names are unique per schema. Rows are copied
            // 10,000 at a time by ROW_NUMBER over Id. With 25,000 rows the batches cover 1–10,000,
            // 10,001–20,000 and 20,001–25,000, and the fourth batch inserts nothing, which ends
            // the loop. The SpaceId index is recreated after the rename.
            commandExecutor.ExecuteNonQuery(@"
EXEC sp_rename 'PK_VariableSet_Id', 'PK_VariableSet_Id_Old', 'OBJECT'

CREATE TABLE dbo.Tmp_VariableSet
	(
	Id nvarchar(150) NOT NULL,
	OwnerType varchar(20) NOT NULL,
	OwnerId nvarchar(150) NOT NULL,
	Version int NOT NULL,
	IsFrozen bit NOT NULL,
	JSON nvarchar(MAX) NOT NULL,
	RelatedDocumentIds nvarchar(MAX) NULL,
	SpaceId nvarchar(50) NOT NULL
	)  ON [PRIMARY]
	TEXTIMAGE_ON [PRIMARY]

ALTER TABLE dbo.Tmp_VariableSet ADD CONSTRAINT
	PK_VariableSet_Id PRIMARY KEY CLUSTERED
	(
	Id
	) WITH( PAD_INDEX = OFF, FILLFACTOR = 80, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]

ALTER TABLE dbo.Tmp_VariableSet SET (LOCK_ESCALATION = TABLE)

DECLARE @id_control INT
DECLARE @batchSize INT
DECLARE @results INT

SET @results = 1
SET @batchSize = 10000
SET @id_control = 0

WHILE (@results > 0)
BEGIN
	INSERT INTO dbo.Tmp_VariableSet (Id, OwnerType, OwnerId, Version, IsFrozen, JSON, RelatedDocumentIds, SpaceId)
	SELECT Id, OwnerType, OwnerId, Version, IsFrozen, JSON, RelatedDocumentIds, SpaceId
	FROM
	(SELECT Id as Id, OwnerType, OwnerId, Version, IsFrozen, JSON, RelatedDocumentIds, SpaceId, ROW_NUMBER() OVER (ORDER BY Id) as rownum
		FROM dbo.VariableSet WITH (HOLDLOCK TABLOCKX)) as t2
		WHERE rownum > @id_control
		AND rownum <= @id_control + @batchSize
	SET @results = @@ROWCOUNT
	-- next batch
	SET @id_control = @id_control + @batchSize
END
DROP TABLE dbo.VariableSet

EXECUTE sp_rename N'dbo.Tmp_VariableSet', N'VariableSet', 'OBJECT' 

CREATE NONCLUSTERED INDEX IX_VariableSet_SpaceId ON dbo.VariableSet
	(
	SpaceId
	) WITH( PAD_INDEX = OFF, FILLFACTOR = 80, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
");
        }

        static void LogSpaceUsed(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            // Any failure here is caught and ignored, so the estimate never blocks the rebuild
            // that follows.
            try
            {
                var usedSpaceQuery = @"
SELECT 
    CEILING(CONVERT(DECIMAL,SUM(a.used_pages))  * 8 / 1024 /1024) AS UsedSpaceGB
FROM 
    sys.tables t
INNER JOIN      
    sys.indexes i ON t.OBJECT_ID = i.object_id
INNER JOIN 
    sys.partitions p ON i.object_id = p.OBJECT_ID AND i.index_id = p.index_id
INNER JOIN 
    sys.allocation_units a ON p.partition_id = a.container_id
WHERE 
    t.NAME = 'VariableSet'
	AND t.schema_id = SCHEMA_ID('dbo')
    AND t.is_ms_shipped = 0
    AND i.OBJECT_ID > 255 
GROUP BY 
    t.Name";

                // Sums the used 8 KB pages and converts them to GB, rounding up, so 131,072 pages
                // gives 1 GB.
                var usedSpaceInGB = (int)commandExecutor.ExecuteScalar<decimal>(usedSpaceQuery);

                log.LogInformation($"Reorganizing columns in the VariableSet table, this operation requires approximately {usedSpaceInGB}GB of free disk space on your database server.");
            }
            catch
            {
            }
        }
    }
}
