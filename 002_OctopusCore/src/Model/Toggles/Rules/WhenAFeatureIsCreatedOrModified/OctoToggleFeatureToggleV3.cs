/*
 * Describes one feature toggle for the v3 payload: its ids, name, slug, default enabled state and
 * per-environment settings, all fixed at construction.
 */
namespace Octopus.Core.Model.Toggles.Rules.WhenAFeatureIsCreatedOrModified
{
    public class OctoToggleFeatureToggleV3
    {
        public OctoToggleFeatureToggleV3(string id,
            string spaceId,
            string projectId,
            string name,
            string slug,
            bool defaultIsEnabled,
            OctoToggleFeatureToggleEnvironmentV3[] environments)
        {
            Id = id;
            SpaceId = spaceId;
            ProjectId = projectId;
            Name = name;
            Slug = slug;
            DefaultIsEnabled = defaultIsEnabled;
            // The array is stored as given with no null check or copy, so later changes to the
            // caller's array show through here.
            Environments = environments;
        }

        public string Id { get; }
        public string SpaceId { get; }
        public string ProjectId { get; }
        public string Name { get; }
        public string Slug { get; }
        public bool DefaultIsEnabled { get; }
        public OctoToggleFeatureToggleEnvironmentV3[] Environments { get; }
    }
}
