/*
 * Holds the data steps that schema migrations run when tables or columns change shape. Each method
 * takes the migration's MigrationBuilder and queues one or more raw SQL batches with Sql. The
 * batches run in the order they are added, when the migration is applied. The methods share no
 * state and do not call one another. Most of them copy or reshape rows in the dbo and Executions
 * schemas: they parse JSON columns with cursors and OPENJSON, or they use NEWID keys held in temp
 * tables and OUTPUT table variables to link new parent and child rows. Two of them cancel matching
 * server tasks and empty the execution tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalvaDor.ExecutionsV2.Persistence.Migrations
{
    /// <summary>
    /// Static holder for the data steps. The migration that owns each method calls it between its
    /// schema operations, so each step sees the columns that exist at that point in that migration.
    /// </summary>
    static class MigrationHelper
    {
        /// <summary>
        /// Empties three dbo tables outright. The true argument is suppressTransaction, so each
        /// delete runs outside the migration's transaction and is not rolled back if a later
        /// operation fails.
        /// </summary>
        public static void DataMigrationForCalamariInstallation(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("delete from dbo.MachineExecution", true);
            migrationBuilder.Sql("delete from dbo.ScriptExecution", true);
            migrationBuilder.Sql("delete from dbo.DeploymentExecution", true);
        }

        /// <summary>
        /// Overwrites three StepExecutionBase columns with the empty string in every row. Each
        /// update runs outside the migration transaction.
        /// </summary>
        public static void DataMigrationForPackageAcquisitionStaging(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("UPDATE Executions.StepExecutionBase SET Step = ''", suppressTransaction: true);
            migrationBuilder.Sql("UPDATE Executions.StepExecutionBase SET DependenciesRequiredByAction = ''", suppressTransaction: true);
            migrationBuilder.Sql("UPDATE Executions.StepExecutionBase SET AcquisitionTaskPlans = ''", suppressTransaction: true);
        }

        public static void DataMigrationForExecutionTargetDetailsOwnTable(MigrationBuilder migrationBuilder)
        {
            // Splits the ExecutionTargetDetails JSON column into its own table, one row per
            // MachineExecution, keyed by that execution's Id. JSON_VALUE returns NULL for a
            // property missing from the JSON, so those columns are inserted as NULL instead of
            // failing.
            migrationBuilder.Sql(@"
INSERT INTO [dbo].[ExecutionTargetDetails]
	([MachineExecutionId]
	,[OperatingSystemMajorVersion]
	,[OperatingSystemMinorVersion]
	,[OperatingSystemName]
	,[Architecture]
	,[SupportsSetSid]
	,[BootstrapperName])
select 
	[Id] as [MachineExecutionId],
	JSON_VALUE(ExecutionTargetDetails, '$.OperatingSystemMajorVersion') as [OperatingSystemMajorVersion],
	JSON_VALUE(ExecutionTargetDetails, '$.OperatingSystemMinorVersion') as [OperatingSystemMinorVersion],
	JSON_VALUE(ExecutionTargetDetails, '$.OperatingSystemName') as [OperatingSystemName],
	JSON_VALUE(ExecutionTargetDetails, '$.Architecture') as [Architecture],
	JSON_VALUE(ExecutionTargetDetails, '$.SupportsSetSid') as [SupportsSetSid],
	JSON_VALUE(ExecutionTargetDetails, '$.BootstrapperName') as [BootstrapperName]
from [dbo].[MachineExecution]
");
        }

        public static void DataMigrationForServiceMessagesOwnTable(MigrationBuilder migrationBuilder)
        {
            // Uses three nested cursors: each ScriptExecution, then each element of its
            // ServiceMessages JSON array, then each key/value pair of that element's Properties
            // object. The new message Id is held in a variable so that its property rows can point
            // back to it. For example, [{"Name":"n","Properties":{"a":"1","b":"2"}}] becomes one
            // ServiceMessage named n and two properties, a=1 and b=2. The inner cursors are closed
            // and deallocated on every pass; without that, the next DECLARE of the same cursor
            // name would fail.
            migrationBuilder.Sql(@"
SET NOCOUNT ON;

DECLARE @ScriptExecutionId uniqueidentifier;
DECLARE @ServiceMessages NVARCHAR(MAX);
DECLARE @ServiceMessageName NVARCHAR(MAX);
DECLARE @ServiceMessageProperties NVARCHAR(MAX);
DECLARE @ServiceMessageId UNIQUEIDENTIFIER;
DECLARE @PropertyName NVARCHAR(MAX);
DECLARE @PropertyValue NVARCHAR(MAX);

DECLARE ScriptExecutionCursor CURSOR FOR
SELECT Id, ServiceMessages
FROM dbo.ScriptExecution

OPEN ScriptExecutionCursor

FETCH NEXT FROM ScriptExecutionCursor INTO @ScriptExecutionId, @ServiceMessages

WHILE @@FETCH_STATUS = 0
BEGIN    
	
    DECLARE ServiceMessageCursor CURSOR FOR
    SELECT 
		JSON_VALUE([value],'$.Name'), 
		JSON_QUERY([value],'$.""Properties""')
	FROM OPENJSON(@ServiceMessages,'$')

    OPEN ServiceMessageCursor
    FETCH NEXT FROM ServiceMessageCursor INTO @ServiceMessageName, @ServiceMessageProperties

    WHILE @@FETCH_STATUS = 0
    BEGIN

		set @ServiceMessageId = NEWID();

		INSERT INTO [dbo].[ServiceMessage]
           ([Id]
           ,[Name]
           ,[ScriptExecutionId])
		 VALUES
			   (@ServiceMessageId
			   ,@ServiceMessageName
			   ,@ScriptExecutionId)

		DECLARE PropertyCursor CURSOR FOR
		SELECT 
			[key], 
			[value]
		FROM OPENJSON(@ServiceMessageProperties)

		OPEN PropertyCursor
		FETCH NEXT FROM PropertyCursor INTO @PropertyName, @PropertyValue

		WHILE @@FETCH_STATUS = 0
		BEGIN
			INSERT INTO [dbo].[ServiceMessageProperty]
				   ([Id]
				   ,[Name]
				   ,[Value]
				   ,[ServiceMessageId])
			 VALUES
				   (newid()
				   ,@PropertyName
				   ,@PropertyValue
				   ,@ServiceMessageId)
				   					 
			FETCH NEXT FROM PropertyCursor INTO @PropertyName, @PropertyValue
			END

		CLOSE PropertyCursor
		DEALLOCATE PropertyCursor


		FETCH NEXT FROM ServiceMessageCursor INTO @ServiceMessageName, @ServiceMessageProperties
        END

    CLOSE ServiceMessageCursor
    DEALLOCATE ServiceMessageCursor
        
    FETCH NEXT FROM ScriptExecutionCursor INTO @ScriptExecutionId, @ServiceMessages
END
CLOSE ScriptExecutionCursor;
DEALLOCATE ScriptExecutionCursor;
");
        }

        public static void DataMigrationForRenameMachineExecutionToCalamariExecution(MigrationBuilder migrationBuilder)
        {
            // Copies every MachineExecution row column for column into CalamariExecution and keeps
            // the same Id. Later steps depend on that shared Id to match the two tables.
            migrationBuilder.Sql(@"
INSERT INTO [dbo].[CalamariExecution]
           ([Id]
           ,[DeploymentExecutionId]
           ,[MachineId]
           ,[ServerTaskCorrelationId]
           ,[CalamariExecutionParameters]
           ,[HasCompleted]
           ,[HasPassedPrecheck]
           ,[CurrentScriptExecutionId]
           ,[BootstrapperScriptGeneratorName]
           ,[Error]
           ,[Platform]
           ,[RunningPackageCheckFragment]
           ,[RunningToolInstallation]
           ,[ToolFlavourIdsRequired]
           ,[ToolInstallationAttempts]
           ,[ToolExecutionAttempts])     
SELECT [Id]
      ,[DeploymentExecutionId]
      ,[MachineId]
      ,[ServerTaskCorrelationId]
      ,[CalamariExecutionParameters]
      ,[HasCompleted]
      ,[HasPassedPrecheck]
      ,[CurrentScriptExecutionId]
      ,[BootstrapperScriptGeneratorName]
      ,[Error]
      ,[Platform]
      ,[RunningPackageCheckFragment]
      ,[RunningToolInstallation]
      ,[ToolFlavourIdsRequired]
      ,[ToolInstallationAttempts]
      ,[ToolExecutionAttempts]
  FROM [dbo].[MachineExecution]
");
        }

        public static void DataMigrationForUseDefaultEFBehaviours(MigrationBuilder migrationBuilder)
        {
            // Copies target details from their own table back into the flattened
            // ExecutionTargetDetails_ columns of the matching CalamariExecution. Because the join
            // is an inner join, calamari executions that have no details row keep their current
            // values.
            migrationBuilder.Sql(@"
UPDATE [Executions].[CalamariExecution]
SET [ExecutionTargetDetails_Architecture] = [ETD].[Architecture],
    [ExecutionTargetDetails_BootstrapperName] = [ETD].[BootstrapperName],
    [ExecutionTargetDetails_OperatingSystemMajorVersion] = [ETD].[OperatingSystemMajorVersion],
    [ExecutionTargetDetails_OperatingSystemMinorVersion] = [ETD].[OperatingSystemMinorVersion],
    [ExecutionTargetDetails_OperatingSystemName] = [ETD].[OperatingSystemName],
    [ExecutionTargetDetails_SupportsSetSid] = [ETD].[SupportsSetSid]
FROM [Executions].[CalamariExecution] AS [CE] INNER JOIN [Executions].[ExecutionTargetDetails] AS [ETD] 
ON [CE].[Id] = [ETD].[CalamariExecutionId];
                ");
        }

        /// <summary>
        /// Builds the step and machine level above CalamariExecution. Each deployment gets one new
        /// StepExecution, and each CalamariExecution gets a MachineExecution that reuses its Id and
        /// takes the Ids of its deployment and step.
        /// </summary>
        public static void DataMigrationForAddStepExecutionAndMachineExecution(MigrationBuilder migrationBuilder)
        {
            // Creates one StepExecution per deployment execution, with a fresh Id and the
            // deployment's correlation id.
            migrationBuilder.Sql(@"
INSERT INTO [Executions].[StepExecution] (Id, DeploymentExecutionId, ServerTaskCorrelationId)
SELECT NEWID(), [Id], [ServerTaskCorrelationId] FROM [Executions].[DeploymentExecutions];
                ");

            // Joins on the deployment id. Because the insert above gave each deployment one step
            // execution, each calamari execution here produces one MachineExecution with the same
            // Id as the calamari execution.
            migrationBuilder.Sql(@"
INSERT INTO [Executions].[MachineExecution] (Id, DeploymentExecutionId, StepExecutionId, ServerTaskCorrelationId, MachineId)
SELECT [CE].[Id], [CE].[DeploymentExecutionId], [SE].[Id], [CE].[ServerTaskCorrelationId], [CE].[MachineId] 
FROM [Executions].[CalamariExecution] AS [CE] INNER JOIN [Executions].[StepExecution] AS [SE]
ON [CE].[DeploymentExecutionId] = [SE].[DeploymentExecutionId];
                ");

            migrationBuilder.Sql(@"
UPDATE [Executions].[MachineExecution]
SET [StepExecutionId] = [SE].[Id]
FROM [Executions].[MachineExecution] AS [ME] INNER JOIN [Executions].[StepExecution] AS [SE]
ON [ME].[DeploymentExecutionId] = [SE].[DeploymentExecutionId];
                ");

            // Links each CalamariExecution to the MachineExecution created from it, which
            // shares its Id.
            migrationBuilder.Sql(@"
UPDATE [Executions].[CalamariExecution]
SET [MachineExecutionId] = [ME].[Id]
FROM [Executions].[CalamariExecution] AS [CE] INNER JOIN [Executions].[MachineExecution] AS [ME]
ON [CE].[Id] = [ME].[Id];
                ");
        }

        /// <summary>
        /// Gives each calamari execution, and then each deployment execution, that has no
        /// TaskLogStateId a new three-row chain: a data mask state, a value masker state that
        /// points to it, and a task log state that points to the masker.
        /// </summary>
        public static void DataMigrationForStoreLogCorrelationIds(MigrationBuilder migrationBuilder)
        {
            // The temp table pairs each owner Id with a NEWID that becomes the data mask Id.
            // OUTPUT captures the generated keys at each level, so the final update can follow the
            // chain back to its owner. For example, owner X gets NewId N; the mask row is N; the
            // masker row M has SensitiveDataMaskStateId N; the log state T has
            // SensitiveValueMaskerStateId M; X.TaskLogStateId becomes T.
            migrationBuilder.Sql(@"SELECT Id, NEWID() as NewId INTO #calamari_entries
FROM [Executions].[CalamariExecution]
WHERE TaskLogStateId IS NULL;

DECLARE @NewSensitiveDataMask TABLE (Id nvarchar(450));
INSERT INTO [Executions].[SensitiveDataMaskState<WriteEventArgs>] (Id, LastSearchPath)
OUTPUT inserted.Id INTO @NewSensitiveDataMask
SELECT a.NewId, ''
FROM #calamari_entries a;

DECLARE @NewSensitiveValueMaskerState TABLE (Id nvarchar(450), SensitiveDataMaskStateId nvarchar(450));
INSERT INTO [Executions].[SensitiveValueMaskerState<WriteEventArgs>] (Id, SensitiveValues, SensitiveDataMaskStateId)
OUTPUT inserted.Id, inserted.SensitiveDataMaskStateId INTO @NewSensitiveValueMaskerState
SELECT NEWID(), '', a.Id
FROM @NewSensitiveDataMask a;

DECLARE @NewTaskLogState TABLE (Id nvarchar(450), SensitiveValueMaskerStateId nvarchar(450));
INSERT INTO [Executions].[TaskLogState] (Id, SensitiveValueMaskerStateId)
OUTPUT inserted.Id, inserted.SensitiveValueMaskerStateId INTO @NewTaskLogState
SELECT NEWID(), a.Id
FROM @NewSensitiveValueMaskerState a;

UPDATE [Executions].[CalamariExecution]
SET TaskLogStateId = tls.Id
FROM [Executions].[CalamariExecution] ce
JOIN #calamari_entries ceEntries ON ceEntries.Id = ce.Id
JOIN @NewSensitiveValueMaskerState svm ON svm.SensitiveDataMaskStateId = ceEntries.NewId
JOIN @NewTaskLogState tls ON tls.SensitiveValueMaskerStateId = svm.Id

DROP TABLE #calamari_entries;");

            // Repeats the same chain for DeploymentExecutions. It has its own temp table name, and
            // it declares its table variables again because this is a separate Sql batch.
            migrationBuilder.Sql(@"SELECT Id, NEWID() as NewId INTO #deployment_entries
FROM [Executions].[DeploymentExecutions]
WHERE TaskLogStateId IS NULL;

DECLARE @NewSensitiveDataMask TABLE (Id nvarchar(450));
INSERT INTO [Executions].[SensitiveDataMaskState<WriteEventArgs>] (Id, LastSearchPath)
OUTPUT inserted.Id INTO @NewSensitiveDataMask
SELECT a.NewId, ''
FROM #deployment_entries a;

DECLARE @NewSensitiveValueMaskerState TABLE (Id nvarchar(450), SensitiveDataMaskStateId nvarchar(450));
INSERT INTO [Executions].[SensitiveValueMaskerState<WriteEventArgs>] (Id, SensitiveValues, SensitiveDataMaskStateId)
OUTPUT inserted.Id, inserted.SensitiveDataMaskStateId INTO @NewSensitiveValueMaskerState
SELECT NEWID(), '', a.Id
FROM @NewSensitiveDataMask a;

DECLARE @NewTaskLogState TABLE (Id nvarchar(450), SensitiveValueMaskerStateId nvarchar(450));
INSERT INTO [Executions].[TaskLogState] (Id, SensitiveValueMaskerStateId)
OUTPUT inserted.Id, inserted.SensitiveValueMaskerStateId INTO @NewTaskLogState
SELECT NEWID(), a.Id
FROM @NewSensitiveValueMaskerState a;

UPDATE [Executions].[DeploymentExecutions]
SET TaskLogStateId = tls.Id
FROM [Executions].[DeploymentExecutions] de
JOIN #deployment_entries deEntries ON deEntries.Id = de.Id
JOIN @NewSensitiveValueMaskerState svm ON svm.SensitiveDataMaskStateId = deEntries.NewId
JOIN @NewTaskLogState tls ON tls.SensitiveValueMaskerStateId = svm.Id

DROP TABLE #deployment_entries;");
        }

        public static void DataMigrationForPackageAcquisitionRegister(MigrationBuilder migrationBuilder)
        {
            // Links each script execution to the calamari execution whose CurrentScriptExecutionId
            // points at it. This has to run before CurrentScriptExecutionId is cleared further
            // down.
            migrationBuilder.Sql(@"
update se set CalamariExecutionId = ce.Id 
from executions.ScriptExecution as se
inner join executions.CalamariExecution as ce on ce.CurrentScriptExecutionId = se.Id");

            // Deletes in order: properties first, then messages, then script executions. This way
            // no row is removed while a child row still points to it. Each delete selects script
            // executions whose CalamariExecutionId equals the empty string.
            migrationBuilder.Sql(@"
delete smp from Executions.ServiceMessageProperty smp
inner join executions.ServiceMessage sm on smp.ServiceMessageId = sm.Id
inner join executions.ScriptExecution se on se.Id = sm.ScriptExecutionId
where se.CalamariExecutionId  = ''
");

            migrationBuilder.Sql(@"
delete sm from executions.ServiceMessage sm
inner join executions.ScriptExecution se on se.Id = sm.ScriptExecutionId
where se.CalamariExecutionId  = ''
");

            migrationBuilder.Sql(@"
delete from executions.ScriptExecution
where CalamariExecutionId = ''");


            // Clears the current-script pointer on every calamari execution. The link now lives on
            // ScriptExecution.CalamariExecutionId, so this must run after the update above.
            migrationBuilder.Sql("update executions.CalamariExecution set CurrentScriptExecutionId = null");
            // Sets the same mutex name on every remaining script execution.
            migrationBuilder.Sql("update executions.ScriptExecution set IsolationMutexName = 'RunningScript'");
        }

        public static void DataMigrationForReworkingTaskLogState(MigrationBuilder migrationBuilder)
        {
            // Copies each task log state's correlation id and deployment id from the deployment
            // execution that references it.
            migrationBuilder.Sql(@"update [Executions].[TaskLogState] set CorrelationId = de.ServerTaskCorrelationId, DeploymentExecutionId = de.Id
from [Executions].[TaskLogState] as tls
inner join [Executions].[DeploymentExecutions] as de on tls.Id = de.TaskLogStateId");

            // For task log states referenced by a calamari execution, the correlation id comes
            // from LogCorrelationId instead. The deployment id comes from the calamari execution's
            // deployment.
            migrationBuilder.Sql(@"update [Executions].[TaskLogState] set CorrelationId = ce.LogCorrelationId, DeploymentExecutionId = ce.DeploymentExecutionId
from [Executions].[TaskLogState] as tls
inner join [Executions].[CalamariExecution] as ce on tls.Id = ce.TaskLogStateId");

            // Removes task log states that still have a null DeploymentExecutionId. If the column
            // started as null, these are the rows neither update above matched.
            migrationBuilder.Sql(@"delete from executions.TaskLogState where deploymentexecutionId is null");

            // Each delete removes rows left unreferenced by the delete before it. Maskers no
            // longer used by any task log state go first, then data mask states no longer used by
            // any remaining masker. Reversing the order would leave orphaned data mask states.
            migrationBuilder.Sql(@"delete [Executions].[SensitiveValueMaskerState<WriteEventArgs>] from [Executions].[SensitiveValueMaskerState<WriteEventArgs>] as s
left outer join executions.TaskLogState as tls on tls.SensitiveValueMaskerStateId = s.Id
where tls.Id is null");

            migrationBuilder.Sql(@"delete [Executions].[SensitiveDataMaskState<WriteEventArgs>] from [Executions].[SensitiveDataMaskState<WriteEventArgs>] as d
left outer join [Executions].[SensitiveValueMaskerState<WriteEventArgs>] as s on d.Id = s.SensitiveDataMaskStateId
where s.Id is null");
        }

        public static void DataMigrationForAddingAcquisitionTaskPlanExecution(MigrationBuilder migrationBuilder)
        {
            // Turns each step execution's AcquisitionTaskPlans JSON array into one
            // AcquisitionTaskPlanExecution row per plan. The plan's dependency id comes from
            // WorkItem.DependencyIdentity.Id. It is used to pick the matching staged package and
            // download flag. Step executions whose plans are NULL or empty are skipped. The inner
            // cursor is deallocated on every pass so it can be declared again.
            migrationBuilder.Sql(@"SET NOCOUNT ON;

DECLARE @StepExecutionId uniqueidentifier;
DECLARE @DeploymentExecutionId uniqueidentifier;
DECLARE @CalamariExecutionId uniqueidentifier;
DECLARE @AcquisitionTaskPlans NVARCHAR(MAX);
DECLARE @AcquisitionTaskPlan NVARCHAR(MAX);
DECLARE @DependencyIdentity NVARCHAR(MAX);
DECLARE @AcquisitionTaskPlanExecutionId UNIQUEIDENTIFIER;
DECLARE @StagedPackages NVARCHAR(MAX);
DECLARE @StagedPackage NVARCHAR(MAX);
DECLARE @FailureOccurredAtStepLevel bit;
DECLARE @IsDownloadingOnAgentDictionary NVARCHAR(MAX);
DECLARE @IsDownloadingOnAgent bit;
DECLARE @CurrentPhase int;
DECLARE @PackageHasBeenRegisteredSuccessfully bit;
DECLARE @CalamariFinishedSuccessfully bit;

DECLARE StepExecutionCursor CURSOR FOR
SELECT 
Id, 
DeploymentExecutionId,
AcquisitionTaskPlans,
FailureOccurredAtStepLevel,
StagedPackages,
IsDownloadingOnAgentDictionary,
CurrentPhase
FROM Executions.StepExecutionBase
where AcquisitionTaskPlans is not null and AcquisitionTaskPlans <> ''

OPEN StepExecutionCursor

FETCH NEXT FROM StepExecutionCursor INTO @StepExecutionId, @DeploymentExecutionId, @AcquisitionTaskPlans, @FailureOccurredAtStepLevel, @StagedPackages, @IsDownloadingOnAgentDictionary, @CurrentPhase

WHILE @@FETCH_STATUS = 0
BEGIN    
	
    DECLARE AcquisitionTaskPlansCursor CURSOR FOR
    SELECT 
		[value],
		JSON_VALUE(JSON_QUERY([value],'$.WorkItem.DependencyIdentity'), '$.Id')
	FROM OPENJSON(@AcquisitionTaskPlans,'$')

    OPEN AcquisitionTaskPlansCursor
    FETCH NEXT FROM AcquisitionTaskPlansCursor INTO @AcquisitionTaskPlan, @DependencyIdentity

    WHILE @@FETCH_STATUS = 0
    BEGIN

		set @AcquisitionTaskPlanExecutionId = NEWID();
		set @CalamariExecutionId = NULL;
		set @CalamariFinishedSuccessfully = 0;

		select 
			top 1 
			@CalamariExecutionId = id, 
			@CalamariFinishedSuccessfully = (case when HasCompleted = 1 and Error = 0 then 1 else 0 end)
		from Executions.CalamariExecution 
		where PackageAcquisitionExecutionId = @StepExecutionId

		set @StagedPackage = (select top 1 [value] from OPENJSON(@StagedPackages,'$') where JSON_VALUE([value],'$.PackageId') = @DependencyIdentity)
				
		set @IsDownloadingOnAgent = (case when CHARINDEX('""' + @DependencyIdentity + '"":true', @IsDownloadingOnAgentDictionary ) > 0 then 1 else 0 end)
		set @PackageHasBeenRegisteredSuccessfully = (case when @CurrentPhase >= 4 and @CalamariFinishedSuccessfully = 1 then 1 else 0 end)
		INSERT INTO [Executions].[AcquisitionTaskPlanExecution]
				   ([Id]
				   ,[DeploymentExecutionId]
				   ,[StepExecutionId]
				   ,[AcquisitionTaskPlan]
				   ,[CalamariExecutionForRegisteringPackageId]
				   ,[StagedPackage]
				   ,[IsDownloadingOnAgent]
				   ,[OutputVariableProgressTracked]
				   ,[PackageHasBeenRegisteredSuccessfully]
				   ,[FailureOccurred]
				   ,[PackageAcquisitionExecutionId])
			 VALUES
				   (@AcquisitionTaskPlanExecutionId
				   ,@DeploymentExecutionId
				   ,@StepExecutionId
				   ,@AcquisitionTaskPlan
				   ,@CalamariExecutionId
				   ,@StagedPackage
				   ,@IsDownloadingOnAgent
				   ,0
				   ,@PackageHasBeenRegisteredSuccessfully
				   ,@FailureOccurredAtStepLevel
				   ,@StepExecutionId)

		FETCH NEXT FROM AcquisitionTaskPlansCursor INTO @AcquisitionTaskPlan, @DependencyIdentity
        END

    CLOSE AcquisitionTaskPlansCursor
    DEALLOCATE AcquisitionTaskPlansCursor
        
    FETCH NEXT FROM StepExecutionCursor INTO @StepExecutionId, @DeploymentExecutionId, @AcquisitionTaskPlans, @FailureOccurredAtStepLevel, @StagedPackages, @IsDownloadingOnAgentDictionary, @CurrentPhase
END
CLOSE StepExecutionCursor;
DEALLOCATE StepExecutionCursor;

SET NOCOUNT OFF");
        }

        /// <summary>
        /// Creates ActionExecution rows and then links the older rows to them. The first batch
        /// handles machine executions that have calamari executions. The second handles machine
        /// executions that have none. Two updates then fill in references.
        /// </summary>
        public static void DataMigrationForAddingActionExecution(MigrationBuilder migrationBuilder)
        {
            // Creates one ActionExecution per calamari execution and stores its new Id back on the
            // calamari execution. ROW_NUMBER numbers the calamari executions within each machine
            // execution, so three under one machine execution get orders 1, 2 and 3. The MachineId
            // text is treated as JSON, and JSON_MODIFY writes the new ActionExecutionId into it
            // before it is stored as WorkerLeasingExecution.
            migrationBuilder.Sql(@"SET NOCOUNT ON;

DECLARE @Id NVARCHAR(450)
DECLARE @CalamariExecutionId NVARCHAR(450)
DECLARE @MachineExecutionId NVARCHAR(450)
DECLARE @DeploymentExecutionId NVARCHAR(450)
DECLARE @StepExecutionId NVARCHAR(450)
DECLARE @ServerTaskCorrelationId NVARCHAR(450)
DECLARE @HasIFailed BIT
DECLARE @ActionExecutionOrder int
DECLARE @WorkerLeasingExecution NVARCHAR(MAX)
	
DECLARE calamariExecutionCursor CURSOR FOR
SELECT 
ce.[Id]
,ce.[MachineExecutionId]
,ce.[DeploymentExecutionId]
,ce.[StepExecutionId]
,ce.[ServerTaskCorrelationId]
,me.[HasIFailed]
--MachineId = WorkerLeasingExecution which was renamed...
,me.MachineId
,ROW_NUMBER() OVER(PARTITION BY ce.[MachineExecutionId] ORDER BY ce.[MachineExecutionId] ASC) AS [ActionExecutionOrder]
FROM [Executions].[CalamariExecution] as ce
inner join Executions.MachineExecution as me on ce.MachineExecutionId = me.Id

OPEN calamariExecutionCursor

FETCH NEXT FROM calamariExecutionCursor
INTO @CalamariExecutionId, @MachineExecutionId, @DeploymentExecutionId, @StepExecutionId, @ServerTaskCorrelationId, @HasIFailed, @WorkerLeasingExecution, @ActionExecutionOrder

WHILE @@FETCH_STATUS = 0
BEGIN
    set @Id = NEWID()
	INSERT INTO [Executions].[ActionExecution]
           ([Id]
           ,[MachineExecutionId]
           ,[DeploymentExecutionId]
           ,[StepExecutionId]
           ,[ServerTaskCorrelationId]
		   ,[HasIFailed]		   		   
           ,[ActionExecutionOrder]
		   ,[WorkerLeasingExecution]
		   )
		   values(
		   @Id,
		   @MachineExecutionId,
		   @DeploymentExecutionId,
		   @StepExecutionId,
		   @ServerTaskCorrelationId,
		   @HasIFailed,
		   @ActionExecutionOrder,
		   JSON_MODIFY(@WorkerLeasingExecution,'$.ActionExecutionId',@Id))

	update Executions.CalamariExecution set ActionExecutionId = @Id where [id] = @CalamariExecutionId
    
    FETCH NEXT FROM calamariExecutionCursor
    INTO @CalamariExecutionId, @MachineExecutionId, @DeploymentExecutionId, @StepExecutionId, @ServerTaskCorrelationId, @HasIFailed, @WorkerLeasingExecution, @ActionExecutionOrder
END
CLOSE calamariExecutionCursor;
DEALLOCATE calamariExecutionCursor;

SET NOCOUNT OFF;");

            // A left join with ce.Id IS NULL keeps only machine executions that have no calamari
            // execution. Those with a NULL or empty MachineId are also skipped. Each machine
            // execution kept gets one ActionExecution, always with order 1. It has no calamari
            // execution to update afterwards.
            migrationBuilder.Sql(@"SET NOCOUNT ON;

DECLARE @Id NVARCHAR(450)
DECLARE @MachineExecutionId NVARCHAR(450)
DECLARE @DeploymentExecutionId NVARCHAR(450)
DECLARE @StepExecutionId NVARCHAR(450)
DECLARE @ServerTaskCorrelationId NVARCHAR(450)
DECLARE @HasIFailed BIT
DECLARE @ActionExecutionOrder int
DECLARE @WorkerLeasingExecution NVARCHAR(MAX)

DECLARE machineExecutionCursor CURSOR FOR
SELECT 
me.[Id]
,me.[DeploymentExecutionId]
,me.[StepExecutionId]
,me.[ServerTaskCorrelationId]
,me.[HasIFailed]
--MachineId = WorkerLeasingExecution which was renamed...
,me.MachineId
,1 AS [ActionExecutionOrder]
FROM Executions.MachineExecution as me 
left outer join [Executions].[CalamariExecution] as ce on ce.MachineExecutionId = me.Id
where ce.Id is null and isnull(me.MachineId, '') <> ''

OPEN machineExecutionCursor

FETCH NEXT FROM machineExecutionCursor
INTO @MachineExecutionId, @DeploymentExecutionId, @StepExecutionId, @ServerTaskCorrelationId, @HasIFailed, @WorkerLeasingExecution, @ActionExecutionOrder

WHILE @@FETCH_STATUS = 0
BEGIN
set @Id = NEWID()
INSERT INTO [Executions].[ActionExecution]
([Id]
,[MachineExecutionId]
,[DeploymentExecutionId]
,[StepExecutionId]
,[ServerTaskCorrelationId]
,[HasIFailed]		   		   
,[ActionExecutionOrder]
,[WorkerLeasingExecution]
)
values(
@Id,
@MachineExecutionId,
@DeploymentExecutionId,
@StepExecutionId,
@ServerTaskCorrelationId,
@HasIFailed,
@ActionExecutionOrder,
JSON_MODIFY(@WorkerLeasingExecution,'$.ActionExecutionId',@Id)
)

FETCH NEXT FROM machineExecutionCursor
INTO @MachineExecutionId, @DeploymentExecutionId, @StepExecutionId, @ServerTaskCorrelationId, @HasIFailed, @WorkerLeasingExecution, @ActionExecutionOrder
END
CLOSE machineExecutionCursor;
DEALLOCATE machineExecutionCursor;

SET NOCOUNT OFF;");

            // Script executions take the ActionExecutionId assigned to their calamari execution by
            // the first batch. So this must run after both cursor batches.
            migrationBuilder.Sql(@"update se set ActionExecutionId = ce.ActionExecutionId from executions.ScriptExecution as se
inner join executions.CalamariExecution as ce on ce.Id = se.CalamariExecutionId");

            // Replaces the MachineExecution.MachineId values with the calamari execution's
            // MachineId. The WorkerLeasingExecution JSON has already been copied into
            // ActionExecution above. Because the join is an outer join, machine executions with no
            // calamari execution get NULL.
            migrationBuilder.Sql(@"update me set me.MachineId = ce.MachineId from executions.MachineExecution as me
left outer join executions.CalamariExecution as ce on ce.MachineExecutionId = me.Id");
        }

        public static void StopAllInProgressResilientExecutionsAndDeleteData(MigrationBuilder migrationBuilder)
        {
            // Update all in-progress resilient executions to 'Cancelled'
            migrationBuilder.Sql(@"UPDATE s 
SET s.State = 'Canceled'
FROM dbo.ServerTask s
WHERE s.State IN ('Executing', 'Cancelling', 'Queued', 'New') AND s.Name = 'ExecutionV2'");

            // It's important to first delete from tables with no dependents, then work up the dependency tree

            // After we've stopped all in-progress resilient executions, delete data from all resilient execution tables
            // The Foreign Keys on Executions.DeploymentExecutions are set up to cascade delete related records from the other tables
            // So we just need to delete from them here, we don't also need to delete related data from the other tables

            migrationBuilder.Sql(@"DELETE FROM Executions.[ServiceMessageProperty]"); // ServiceMessageProperty.ServiceMessageId has No Action - Delete from here first
            // ServiceMessageProperty is already empty at this point, so no property row still
            // points to a message.
            migrationBuilder.Sql(@"DELETE FROM Executions.[ServiceMessage]"); // ServiceMessage.ScriptExecutionId has No Action - Delete from here second
            migrationBuilder.Sql(@"DELETE FROM Executions.[ScriptExecution]"); // ScriptExecution.ScriptOutputFilterStateId has No Action - Delete from here third
            // Runs after ScriptExecution is emptied, so no script execution still references a
            // filter state.
            migrationBuilder.Sql(@"DELETE FROM Executions.[ScriptOutputFilterState]");

            // Rows here are removed before CalamariExecution and StepExecutionBase, which they
            // reference through CalamariExecutionForRegisteringPackageId and StepExecutionId.
            migrationBuilder.Sql(@"DELETE FROM Executions.[AcquisitionTaskPlanExecution]");
            // CalamariExecution.ErrorId is nullable, but has No Action. Delete CalamariExecution before KnownExecutionError, so CalamariExecution can reference it.
            migrationBuilder.Sql(@"DELETE FROM Executions.[CalamariExecution]");
            // This sequence, ActionExecution, MachineExecution, StepExecutionBase, TaskLogState,
            // then DeploymentExecutions, removes each table before the tables it references.
            migrationBuilder.Sql(@"DELETE FROM Executions.[ActionExecution]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[MachineExecution]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[StepExecutionBase]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[TaskLogState]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[DeploymentExecutions]");

            // These tables are emptied after TaskLogState. As the log-state chain above shows,
            // TaskLogState points to a value masker state and the masker points to a data mask
            // state. So maskers are deleted before data mask states.
            migrationBuilder.Sql(@"DELETE FROM Executions.[DeferredActionArgs<WriteEventArgs>]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[SensitiveValueMaskerState<WriteEventArgs>]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[SensitiveDataMaskState<WriteEventArgs>]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[WriteEventArgs]");
        }

        public static void DataMigrationForRemovingUnrequiredStepColumn(MigrationBuilder migrationBuilder)
        {
            // Keeps PlannedStep when it is set, otherwise uses Step, and falls back to the empty
            // string. For example, PlannedStep NULL with Step 'x' gives 'x', and both NULL give
            // ''.
            migrationBuilder.Sql("update [Executions].[StepExecutionBase] set PlannedStep = isnull(isnull(PlannedStep, Step), '')");
        }

        public static void DataMigrationForAddingErrorMessageToScriptExecution(MigrationBuilder migrationBuilder)
        {
            // Derives HasFailed from the exit code, treating NULL as 0. For example, ExitCode 2
            // gives 1, while 0 or NULL gives 0.
            migrationBuilder.Sql("update [Executions].[ScriptExecution] set HasFailed = (case when isnull(ExitCode, 0) = 0 then 0 else 1 end)");
        }

        public static void DataMigrationForAddingKnownExecutionErrorToScriptExecution(MigrationBuilder migrationBuilder)
        {
            // Maps the integer codes 1 to 8 to error type names; any other value becomes
            // 'Exception'.
            const string setErrorTypeSql = @"UPDATE [Executions].[KnownExecutionError]
SET ErrorType = CASE ErrorType
WHEN 1 THEN 'KnownDeploymentFailure'
WHEN 2 THEN 'ActionFailed'
WHEN 3 THEN 'ActivityFailed'
WHEN 4 THEN 'OperationCanceled'
WHEN 5 THEN 'ControlledFailure'
WHEN 6 THEN 'TaskCancelled'
WHEN 7 THEN 'AggregateException'
WHEN 8 THEN 'TargetInvocation'
ELSE 'Exception' 
END;";

            // Runs before the inserts below so that the new 'GeneralError' rows are not passed
            // through this CASE.
            migrationBuilder.Sql(setErrorTypeSql);

            // The temp table gives each script execution that has an ErrorMessage a new error Id.
            // The same Id is used both for the inserted KnownExecutionError and for the ErrorId
            // update, which keeps the two matched. The message is stored as both Message and
            // OriginalErrorAsString.
            migrationBuilder.Sql(@"SELECT Id AS ScriptExecutionId, NEWID() as KnownExecutionErrorId INTO #temp_entries
FROM [Executions].[ScriptExecution]
WHERE ErrorMessage IS NOT NULL;

INSERT INTO [Executions].[KnownExecutionError](Id, Message, StackTrace, ExceptionTypeFullName, OriginalErrorAsString, ErrorType, InnerErrorId)
SELECT 
    temp.KnownExecutionErrorId AS Id,       
    ErrorMessage AS Message,                
    NULL AS StackTrace,                     
    NULL AS ExceptionTypeFullName,          
    ErrorMessage AS OriginalErrorAsString,
    'GeneralError' AS ErrorType,                         
    NULL AS InnerErrorId                    
FROM [Executions].[ScriptExecution] AS se
JOIN #temp_entries temp ON se.Id = temp.ScriptExecutionId

UPDATE [Executions].[ScriptExecution]
SET ErrorId = temp.KnownExecutionErrorId
FROM [Executions].[ScriptExecution] as se
JOIN #temp_entries temp ON se.Id = temp.ScriptExecutionId

DROP TABLE #temp_entries;");
        }

        public static void DataMigrationForAddingKnownExecutionErrorToCalamariExecutionAndWorkerLeasingExecution(MigrationBuilder migrationBuilder)
        {
            // Gives every calamari execution with a nonzero Error a KnownExecutionError carrying a
            // fixed message, linked through ErrorId. The rows are paired through the temp table in
            // the same way as for script executions.
            migrationBuilder.Sql(@"SELECT Id as CalamariExecutionId, NEWID() as ErrorId INTO #temp_entries
FROM [Executions].[CalamariExecution]
WHERE Error <> 0;

INSERT INTO [Executions].[KnownExecutionError](Id, Message, StackTrace, ExceptionTypeFullName, OriginalErrorAsString, ErrorType, InnerErrorId)
SELECT 
    temp.ErrorId AS Id,                          
    CASE 
        WHEN ce.Error <> 0 THEN 'Script execution error'
        ELSE NULL
    END AS Message,                
    NULL AS StackTrace,                     
    NULL AS ExceptionTypeFullName,          
    CASE 
        WHEN ce.Error <> 0 THEN 'Script execution error'
        ELSE NULL
    END AS OriginalErrorAsString,  
    'GeneralError' AS ErrorType,                         
    NULL AS InnerErrorId                    
FROM [Executions].[CalamariExecution] AS ce
JOIN #temp_entries temp ON ce.Id = temp.CalamariExecutionId

UPDATE [Executions].[CalamariExecution]
SET ErrorId = temp.ErrorId
FROM [Executions].[CalamariExecution] as ce
JOIN #temp_entries temp ON ce.Id = temp.CalamariExecutionId

DROP TABLE #temp_entries;");

            // We can't use a temporary table here since we use .HasConversion
            // to convert the WorkerLeasingExecution into an ActionRetryExecution that
            // contains a List<KnownExecutionError>.
            // Instead, we just create the WorkerLeasingExecution within the SQL script.
            migrationBuilder.Sql(@"UPDATE [Executions].[ActionExecution]
  SET WorkerLeasingExecution = JSON_MODIFY(
    WorkerLeasingExecution, 
    '$.KnownExecutionError', 
    JSON_QUERY('{
        ""Id"": ""' + CAST(NEWID() AS NVARCHAR(36)) + '"",
        ""Message"": ""' + STRING_ESCAPE(JSON_VALUE(WorkerLeasingExecution, '$.FailureReason'), 'json') + '"",
        ""StackTrace"": null,
        ""ExceptionTypeFullName"": null,
        ""OriginalErrorAsString"": ""' + STRING_ESCAPE(JSON_VALUE(WorkerLeasingExecution, '$.FailureReason'), 'json') + '"",
        ""ErrorType"": ""GeneralError"",
        ""InnerErrorId"": null
    }')
)
WHERE 
    WorkerLeasingExecution IS NOT NULL
    AND JSON_VALUE(WorkerLeasingExecution, '$.FailureReason') IS NOT NULL;

UPDATE [Executions].[ActionExecution]
SET WorkerLeasingExecution = JSON_MODIFY(WorkerLeasingExecution, '$.FailureReason', NULL)
WHERE WorkerLeasingExecution IS NOT NULL 
	AND JSON_VALUE(WorkerLeasingExecution, '$.FailureReason') IS NOT NULL;");
        }

        public static void DataMigrationForAddingHasStartedToMachineExecution(MigrationBuilder migrationBuilder)
        {
            // Marks every existing machine execution as started.
            migrationBuilder.Sql(@"UPDATE [Executions].[MachineExecution]
SET HasStarted = 1;");
        }

        /// <summary>
        /// Cancels unfinished tasks on the V2Resilient pipeline and empties the same tables as the
        /// earlier reset. It additionally clears KnownExecutionError last, after ScriptExecution
        /// and CalamariExecution, which point to it through ErrorId.
        /// </summary>
        public static void DataMigrationForAddingReentrantExecutions(MigrationBuilder migrationBuilder)
        {
            // Update all in-progress resilient executions to 'Cancelled'
            migrationBuilder.Sql(@"UPDATE s 
SET s.State = 'Canceled'
FROM dbo.ServerTask s
WHERE s.State IN ('Executing', 'Cancelling', 'Queued', 'New') AND s.ExecutionPipeline = 'V2Resilient'");

            // It's important to first delete from tables with no dependents, then work up the dependency tree

            // After we've stopped all in-progress resilient executions, delete data from all resilient execution tables
            // The Foreign Keys on Executions.DeploymentExecutions are set up to cascade delete related records from the other tables
            // So we just need to delete from them here, we don't also need to delete related data from the other tables

            migrationBuilder.Sql(@"DELETE FROM Executions.[ServiceMessageProperty]"); // ServiceMessageProperty.ServiceMessageId has No Action - Delete from here first
            migrationBuilder.Sql(@"DELETE FROM Executions.[ServiceMessage]"); // ServiceMessage.ScriptExecutionId has No Action - Delete from here second
            migrationBuilder.Sql(@"DELETE FROM Executions.[ScriptExecution]"); // ScriptExecution.ScriptOutputFilterStateId has No Action - Delete from here third
            migrationBuilder.Sql(@"DELETE FROM Executions.[ScriptOutputFilterState]");

            migrationBuilder.Sql(@"DELETE FROM Executions.[AcquisitionTaskPlanExecution]");
            // CalamariExecution.ErrorId is nullable, but has No Action. Delete CalamariExecution before KnownExecutionError, so CalamariExecution can reference it.
            migrationBuilder.Sql(@"DELETE FROM Executions.[CalamariExecution]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[ActionExecution]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[MachineExecution]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[StepExecutionBase]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[TaskLogState]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[DeploymentExecutions]");

            migrationBuilder.Sql(@"DELETE FROM Executions.[DeferredActionArgs<WriteEventArgs>]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[SensitiveValueMaskerState<WriteEventArgs>]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[SensitiveDataMaskState<WriteEventArgs>]");
            migrationBuilder.Sql(@"DELETE FROM Executions.[WriteEventArgs]");

            // Runs last so that no script or calamari execution still holds an ErrorId pointing to
            // these rows.
            migrationBuilder.Sql(@"DELETE FROM Executions.[KnownExecutionError]");
        }

        public static void DataMigrationForRenamingDeploymentExecutionToProcessExecution(MigrationBuilder migrationBuilder)
        {
            // Copies every deployment execution column for column into ProcessExecutions, keeping
            // the same Id. Rows that already reference a deployment Id still match.
            migrationBuilder.Sql(@"INSERT INTO [Executions].[ProcessExecutions]
	([Id]
	,[Name]
	,[Created]
	,[CancelledTime]
	,[ServerTaskId]
	,[SpaceId]
	,[ServerTaskCorrelationId]
	,[HasCompleted]
	,[IsCancelled]
	,[IsCancelling]
	,[FinalStepCompletedAt]
	,[WorkerLeases]
	,[DeploymentPlanning]
	,[LastModified])
SELECT 
	[Id]
	,[Name]
	,[Created]
	,[CancelledTime]
	,[ServerTaskId]
	,[SpaceId]
	,[ServerTaskCorrelationId]
	,[HasCompleted]
	,[IsCancelled]
	,[IsCancelling]
	,[FinalStepCompletedAt]
	,[WorkerLeases]
	,[DeploymentPlanning]
	,[LastModified]
  FROM [Executions].[DeploymentExecutions]");
        }

        /// <summary>
        /// Inserts a retry execution and a new guidance record between a dispatcher and its old
        /// guidance target. For example, dispatcher D pointing to G0 gets temp row (G0, R). It gets
        /// retry row R, with ActionExecutorExecutionId G0, three maximum retries, a three-second
        /// back-off, and completed. It then gets guidance row G1 whose ExecutionId is R, and D is
        /// repointed to G1.
        /// </summary>
        public static void DataMigrationForGuidanceWithActionRetryExecution(MigrationBuilder migrationBuilder)
        {
            // Note: ActionRetryExecution is a weird entity in that we can only support EfRepositoryGeneric.GetById if there is already a record
            // in the ActionExecution table...

            migrationBuilder.Sql(@"SELECT GuidanceForNewActionDispatcherExecutionId, NEWID() as NewId INTO #temp_entries
FROM [Executions].[BaseDispatcherExecution]
WHERE GuidanceForNewActionDispatcherExecutionId IS NOT NULL

DECLARE @ActionRetryExecutionEntries TABLE (Id uniqueidentifier)
INSERT INTO [Executions].[ActionRetryExecution] (Id, MaximumRetries, MinimumBackOffInSeconds, ActionExecutorExecutionId, RetryAttempts, IsCompleted)
OUTPUT inserted.Id INTO @ActionRetryExecutionEntries
SELECT a.NewId, 3, 3, a.GuidanceForNewActionDispatcherExecutionId, 0, 1
FROM #temp_entries a

DECLARE @GuidanceForNewActionDispatcherExecutionEntries TABLE (Id uniqueidentifier, ExecutionId uniqueidentifier);
INSERT INTO [Executions].[GuidanceForNewActionDispatcherExecution] (Id, IsCompleted, ActionName, ActionIsRequiredToRun, ExecutionId, IsGuidanceEnabled, ServerTaskId, TaskLogCorrelationId, RelatedDocumentIds, InterruptionExecutionId, RetryCount)
OUTPUT inserted.Id, inserted.ExecutionId INTO @GuidanceForNewActionDispatcherExecutionEntries
SELECT NEWID(), 1, 'data-migration', 0, a.Id, 0, '', '', '', NULL, 0
FROM @ActionRetryExecutionEntries a

UPDATE [Executions].[BaseDispatcherExecution]
SET GuidanceForNewActionDispatcherExecutionId = ge.Id
FROM [Executions].[BaseDispatcherExecution] bde
JOIN #temp_entries te ON te.GuidanceForNewActionDispatcherExecutionId = bde.GuidanceForNewActionDispatcherExecutionId
JOIN @GuidanceForNewActionDispatcherExecutionEntries ge ON ge.ExecutionId = te.NewId

DROP TABLE #temp_entries;");
        }

        public static void DataMigrationForGuidanceForServerBasedStepDispatcher(MigrationBuilder migrationBuilder)
        {
            // Puts a GuidanceForOldActionDispatcherExecution between each dispatcher and its
            // ServerActionHandlerExecution, copying the handler's IsCompleted. Because the insert
            // uses an inner join, a dispatcher whose GuidanceExecutionId matches no handler gets
            // no guidance row. The final update then leaves that dispatcher's pointer unchanged.
            migrationBuilder.Sql(@"-- Create temp table with old dispatcher execution data
SELECT
    bde.Id as DispatcherExecutionId,
    bde.GuidanceExecutionId as ServerActionHandlerExecutionId,
    bde.ProcessExecutionId,
    NEWID() as NewGuidanceExecutionId
INTO #temp_guidance_entries
FROM [Executions].[BaseDispatcherExecution] bde
WHERE bde.GuidanceExecutionId IS NOT NULL

-- Insert guidance records in between BaseDispatcherExecution and ServerActionHandlerExecution
DECLARE @GuidanceForOldActionDispatcherExecutionEntries TABLE (Id uniqueidentifier, ExecutionId uniqueidentifier);
INSERT INTO [Executions].[GuidanceForOldActionDispatcherExecution] (
    Id,
    ProcessExecutionId,
    IsCompleted,
    ExecutionId,
    InterruptionExecutionId,
    RetryCount
)
OUTPUT inserted.Id, inserted.ExecutionId INTO @GuidanceForOldActionDispatcherExecutionEntries
SELECT
    te.NewGuidanceExecutionId,           -- Id
    te.ProcessExecutionId,                -- ProcessExecutionId
    sahe.IsCompleted,                     -- IsCompleted (from ServerActionHandlerExecution)
    te.ServerActionHandlerExecutionId,    -- ExecutionId (points to ServerActionHandlerExecution)
    NULL,                                 -- InterruptionExecutionId
    0                                     -- RetryCount
FROM #temp_guidance_entries te
INNER JOIN [Executions].[ServerActionHandlerExecution] sahe ON sahe.Id = te.ServerActionHandlerExecutionId

-- Update BaseDispatcherExecution to point to the new guidance records
UPDATE [Executions].[BaseDispatcherExecution]
SET GuidanceExecutionId = ge.Id
FROM [Executions].[BaseDispatcherExecution] bde
JOIN #temp_guidance_entries te ON te.DispatcherExecutionId = bde.Id
JOIN @GuidanceForOldActionDispatcherExecutionEntries ge ON ge.ExecutionId = te.ServerActionHandlerExecutionId

DROP TABLE #temp_guidance_entries;");
        }
    }
}
