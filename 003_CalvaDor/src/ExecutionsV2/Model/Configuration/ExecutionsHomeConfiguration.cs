/*
 * Carries a single home directory path as configuration.
 */
namespace CalvaDor.ExecutionsV2.Model.Configuration;

public record ExecutionsHomeConfiguration(string HomeDirectory);
