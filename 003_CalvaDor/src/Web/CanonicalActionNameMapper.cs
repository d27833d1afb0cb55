/*
 * Translates deployment-process action ids to names, and names or ids to ids, for one project,
 * reading non-frozen deployment processes from the relational store. GetProcess caches on the
 * instance: the first lookup loads only the requested project's process, and the first miss after
 * that loads every non-frozen process once. Each public method throws when the project has no
 * process or any input cannot be matched, listing the unmatched values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace CalvaDor.Web
{
    public class CanonicalActionNameMapper : ICanonicalActionNameMapper
    {
        readonly IOctopusRelationalStore relationalStore;
        /// <summary>
        /// Cache shared by all lookups on this instance; it holds one process until a miss triggers
        /// loading the full list.
        /// </summary>
        IReadOnlyList<DeploymentProcess> processes;
        bool allProcessesLoaded;

        public CanonicalActionNameMapper(IOctopusRelationalStore relationalStore)
        {
            this.relationalStore = relationalStore;
        }


        DeploymentProcess GetProcess(string projectId)
        {
            using var transaction = relationalStore.BeginTransaction();
            var query = transaction.Query<DeploymentProcess>().Where($"{nameof(DeploymentProcess.IsFrozen)} = 0");
            if (processes == null)
            {
                // First call only: First throws when the project has no non-frozen process, so
                // that case does not reach the null return.
                processes = new List<DeploymentProcess> { query.Where("OwnerId = @projectId").Parameter("projectId", projectId).First() };
            }

            var process = processes.FirstOrDefault(p => p.ProjectId == projectId);

            if (process is not null) return process;
            
            // Once the full list is loaded, a miss means the project has no non-frozen process.
            if (allProcessesLoaded) return null;
            
            // Replaces the single-process cache with every non-frozen process, so later lookups
            // for any project hit the cache.
            processes = query.ToList();
            allProcessesLoaded = true;

            return processes.FirstOrDefault(p => p.ProjectId == projectId);
        }
        
        public List<T> GetNamesFromIds<T>(string projectId, IEnumerable<T> source, Func<T, string> actionIds, Func<T, string, T> converter)
        {
            var process = GetProcess(projectId);

            if (process is null) throw new Exception($"Unable to find process for project Id `{projectId}`");
            
            var summaries = source.ToList();
            // Ids are compared with ordinal equality; an unmatched id gives the converter a null
            // name, any null result is dropped, and a shorter result list signals a miss.
            var results = summaries.Select(s => converter(s, process.AllActions.FirstOrDefault(a =>  actionIds(s) == a.Id)?.Name))
                                  .Where(s => s != null)
                                  .ToList();
            
            if (summaries.Count == results.Count) return results;
            
            // Lists the input ids absent from the process, e.g. inputs A1, A2 against actions A1,
            // A3 report A2.
            var details = summaries.Select(actionIds).Except(process.AllActions.Select(a => a.Id));
            throw new Exception($"Unable to find action ids [{string.Join(", ", details)}] on project `{projectId}`");
        }

        public List<string> GetIdsFromReferences(string projectId, ReferenceCollection actionReferences)
        {
            var process = GetProcess(projectId);

            if (process is null) throw new Exception($"Unable to find process for project Id `{projectId}`");
            
            // Both lookups ignore case, and a reference is tried as a name before an id, so
            // "deploy web" finds the action named Deploy Web and yields its Id.
            var byId = process.AllActions.ToDictionary(a => a.Id, a => a, StringComparer.OrdinalIgnoreCase);
            var byName = process.AllActions.ToDictionary(a => a.Name, a=>a, StringComparer.OrdinalIgnoreCase);

            var missingReferences = new List<string>();
            var results = new List<string>();
            foreach (var reference in actionReferences)
            {
                if (byName.TryGetValue(reference, out var action))
                {
                    results.Add(action.Id);
                    continue;
                }

                if (byId.TryGetValue(reference, out action))
                {
                    results.Add(action.Id);
                    continue;
                }

                missingReferences.Add(reference);
            }

            // The counts are equal only when every reference matched.
            if (results.Count == actionReferences.Count) return results;
            
            throw new Exception($"Unable to find action references [{string.Join(",", missingReferences)}] on project `{projectId}`");
        }

        public List<T> GetIdsFromReferences<T>(string projectId,
            IEnumerable<T> source,
            Func<T, string> actionReferences,
            Func<T, string, T> converter)
        {
            
            var process = GetProcess(projectId);

            if (process is null) throw new Exception($"Unable to find process for project Id `{projectId}`");
            
            var byId = process.AllActions.ToDictionary(a => a.Id, a => a, StringComparer.OrdinalIgnoreCase);
            var byName = process.AllActions.ToDictionary(a => a.Name, a=>a, StringComparer.OrdinalIgnoreCase);
            var missingReferences = new List<string>();
            var results = new List<T>();
            foreach (var item in source)
            {
                var reference = actionReferences(item);
                if (byName.TryGetValue(reference, out var action))
                {
                    results.Add(converter(item, action.Id));
                    continue;
                }

                if (byId.TryGetValue(reference, out action))
                {
                    results.Add(converter(item, action.Id));
                    continue;
                }

                missingReferences.Add(reference);
            }

            // source is enumerated a second time here to get its count.
            if (results.Count == source.Count()) return results;
            
            throw new Exception($"Unable to find action references [{string.Join(",", missingReferences)}] on project `{projectId}`");
        }
        public List<string> GetNamesFromIds(string projectId, ReferenceCollection actionIds)
        {
           
            var process = GetProcess(projectId);

            if (process is null) throw new Exception($"Unable to find process for project Id `{projectId}`");

            // Names come back in the process's action order, not the order of actionIds.
            var results = process.AllActions.Where(a => actionIds.Contains(a.Id)).Select(a => a.Name).ToList();
           
            if (actionIds.Count == results.Count) return results;

            var details = actionIds.Except(process.AllActions.Select(a=>a.Id));
            throw new Exception($"Unable to find action ids [{string.Join(", ", details)}] on project `{projectId}`");
        }
    }
}
