/*
 * Turns signed license XML into a LicenseKey and sorts keys into product types. TryParse first
 * passes the text through TryParseAsXml, which needs a License root, a signature and an unmodified
 * document according to LicenseIntegrityTester. It then reads each element into a new key, fills
 * defaults for optional fields and rejects contradictory dates. TryDecodeBase64EncodedLicense
 * sends Base64 input through the same XML check under several text encodings. On a built key, the
 * predicate methods and GuessProduct classify it, TryGetExpirationWarning grades how near ValidTo
 * is, and ToXml writes the fields back under the element names the parser reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Features.Licensing.LicenseKeys
{
    /// <summary>
    /// Parsing and the built-in licenses fill a key through object initializers, so every field
    /// except the feature dictionary is a settable property.
    /// </summary>
    public class LicenseKey
    {
        public static readonly LicenseFeatureId CoreLicenseFeatureId = new LicenseFeatureId("Core");

        /// <summary>
        /// Matches letters, digits, '+' and '/' followed by up to three '=' padding characters;
        /// LooksLikeBase64String uses it together with a length check before any decoding is tried.
        /// </summary>
        private static readonly Regex Base64 = new Regex("^[a-zA-Z0-9\\+/]*={0,3}$", RegexOptions.Compiled);

        /// <summary>
        /// Appended to most parse failure messages in TryParse, TryGetOptionalEnum and
        /// TryParseAsXml, so every rejection ends with the same copy-the-whole-license instruction.
        /// </summary>
        private const string
            StandardInvalidLicenseMessage = "Please copy the entire contents of your license including the <License Signature=\"...\"> and </License>. If you are still having trouble please contact sales@vendor.example.";

        /// <summary>
        /// Marks the built-in initialisation license; IsSelfHostedInitialisationLicense recognises
        /// it only by comparing RawLicenseKeyText with this text.
        /// </summary>
        private const string InitialisationLicenseText = "Initialisation License";

        /// <summary>
        /// Cut-off date on ValidFrom that IsSelfHostedEnterprise and IsSelfHostedStandardUnlimited
        /// use to tell the two otherwise identical unlimited single-node licenses apart.
        /// </summary>
        public static readonly LocalDate Octopus3LicensingSchemeExpired = EmbeddedOctopusReleaseHistoryProviderForLicensing.Octopus_4_0.Released;
        /// <summary>
        /// The warning windows are stored as text and parsed with int.Parse in
        /// TryGetExpirationWarning each time it runs.
        /// </summary>
        public const string FirstWarningDaysText = "20";
        public const string SecondWarningDaysText = "10";

        /// <summary>
        /// This must be declared before Empty, because static field initializers run in textual
        /// order and Empty reads it during initialisation.
        /// </summary>
        public static readonly LocalDate MinimumLicenceDate = new LocalDate(1, 1, 1); // Abritrary minimum allowable date, We use this instead of name to make code more readable
        public static readonly LocalDate MaximumLicenceDate = LocalDate.MaxIsoValue;
        /// <summary>
        /// The shared "no license" instance. TryParse hands it out for blank text and leaves it in
        /// place on every failed parse, and IsEmpty tests for this exact instance.
        /// </summary>
        public static readonly LicenseKey Empty = new LicenseKey
        {
            RawLicenseKeyText = string.Empty,
            MaintenanceExpires = MinimumLicenceDate
        };

        /// <summary>
        /// Feature objects keyed by their own Id. They are read by GetFeature and written under a
        /// Features element by ToXml.
        /// </summary>
        private readonly IDictionary<LicenseFeatureId, ILicenseFeature> features = new Dictionary<LicenseFeatureId, ILicenseFeature>();

        public LicenseKey()
        {
        }

        /// <summary>
        /// A null array gives an empty dictionary. Two features with the same Id make ToDictionary
        /// throw, which TryParse catches and reports as a parse failure.
        /// </summary>
        public LicenseKey(ILicenseFeature[] features) : this()
        {
            this.features = features?.ToDictionary(k => k.Id) ?? new Dictionary<LicenseFeatureId, ILicenseFeature>();
        }

        /// <summary>
        /// Holds the text exactly as it was supplied, and only the initialisation license is
        /// recognised through it.
        /// </summary>
        public string RawLicenseKeyText { get; set; } = string.Empty;
        /// <summary>
        /// Only TryParse sets this, taking it from the license's signature through
        /// LicenseIntegrityTester.
        /// </summary>
        public string? SignatureBase64 { get; private set; }
        public string? LicensedTo { get; set; }
        public string? SerialNumber { get; set; }

        /// <summary>
        /// With no initializer this is default(HostEnvironment), which is SelfHosted, the enum's
        /// first member.
        /// </summary>
        public HostEnvironment Hosting { get; set; }
        /// <summary>
        /// With no initializer this is Unknown. A key built in code without setting Kind therefore
        /// counts as IsUnspecifiedSelfHosted when Hosting is also left at its default.
        /// </summary>
        public LicenseKind Kind { get; set; }

        public PermissionsMode Permissions { get; set; } = PermissionsMode.Full;

        /// <summary>
        /// Each limit starts as its Empty value. ToXml writes a limit only when the license
        /// supplied a raw value, so these defaults never appear in serialized output.
        /// </summary>
        public ProjectsLicenseLimit ProjectLimit { get; set; } = ProjectsLicenseLimit.Empty;
        public TargetsLicenseLimit TargetLimit { get; set; } = TargetsLicenseLimit.Empty;
        public TenantLicenseLimit TenantLimit { get; set; } = TenantLicenseLimit.Empty;
        public UsersLicenseLimit UserLimit { get; set; } = UsersLicenseLimit.Empty;
        public WorkersLicenseLimit WorkerLimit { get; set; } = WorkersLicenseLimit.Empty;
        public SpacesLicenseLimit SpaceLimit { get; set; } = SpacesLicenseLimit.Empty;
        public TaskLicenseLimit TaskLimit { get; set; } = TaskLicenseLimit.Empty;
        public NodesLicenseLimit NodeLimit { get; set; } = NodesLicenseLimit.Empty;

        public RetentionLicenseLimit RetentionLimit { get; set; } = RetentionLicenseLimit.Empty;
        /// <summary>
        /// Used when a key is built in code. TryParse always replaces it with the license's
        /// required Version element.
        /// </summary>
        public Version LicenseKeySchemaVersion { get; set; } = Version.Parse("2.0");
        /// <summary>
        /// Parsed from and written back as one semicolon-separated string.
        /// </summary>
        public string[] ExcludedUserEmailDomains { get; set; } = new string[0];

        public LocalDate? ValidTo { get; set; }
        public LocalDate? ValidFrom { get; set; }

        public LocalDate? MaintenanceExpires { get; set; }

        /// <summary>
        /// Falls back step by step: ValidFrom, then one year before MaintenanceExpires, then the
        /// minimum date. For example, a key with no ValidFrom whose maintenance ends on a given day
        /// starts on the same day one year earlier.
        /// </summary>
        public LocalDate EffectiveStartDate => ValidFrom ?? MaintenanceExpires?.PlusYears(-1) ?? MinimumLicenceDate;
        /// <summary>
        /// Subscriptions end only at ValidTo. Other kinds prefer MaintenanceExpires, then ValidTo,
        /// then one year after ValidFrom. A Subscription with no ValidTo therefore ends at the
        /// minimum date.
        /// </summary>
        public LocalDate EffectiveEndDate => Kind == LicenseKind.Subscription
            ? ValidTo ?? MinimumLicenceDate
            : MaintenanceExpires ?? ValidTo ?? ValidFrom?.PlusYears(1) ?? MinimumLicenceDate;

        public static class SelfHosted
        {
            public static class InitialisationLicense
            {
                /// <summary>
                /// Leaves Hosting and Kind at their defaults (SelfHosted, Unknown) and ValidTo
                /// unset. The key therefore does not count as a trial, and its maintenance end sits
                /// at the maximum date.
                /// </summary>
                static LicenseKey Build()
                {
                    return new LicenseKey
                    {
                        RawLicenseKeyText = InitialisationLicenseText,
                        LicensedTo = "Unknown Customer",
                        SerialNumber = "00000-00000-00000-00000",
                        ValidFrom = EmbeddedOctopusReleaseHistoryProviderForLicensing.Octopus_1_0.Released,
                        NodeLimit = NodesLicenseLimit.Default,
                        ProjectLimit = ProjectsLicenseLimit.Empty,
                        TargetLimit = TargetsLicenseLimit.Empty,
                        TenantLimit = TenantLicenseLimit.Empty,
                        SpaceLimit = SpacesLicenseLimit.One,
                        WorkerLimit = WorkersLicenseLimit.One,
                        UserLimit = UsersLicenseLimit.Unlimited,
                        TaskLimit = TaskLicenseLimit.Unlimited,
                        RetentionLimit = RetentionLicenseLimit.Unlimited,
                        MaintenanceExpires = MaximumLicenceDate
                    };
                }

                /// <summary>
                /// Built once when the nested class is initialised, so every caller shares one
                /// instance.
                /// </summary>
                public static readonly LicenseKey EmptyOfferings = Build();
            }
        }

        /// <summary>
        /// Uses reference equality with the shared Empty instance, so a separately built key with
        /// the same empty values does not count as empty.
        /// </summary>
        public bool IsEmpty()
        {
            return this == Empty;
        }

        public bool IsTrial()
        {
            return Kind == LicenseKind.Trial;
        }

        /// <summary>
        /// Either a real trial, or an Unknown kind of license with an expiry (which is an obsolete trial type).
        /// </summary>
        /// <returns>True for both trial types.</returns>
        public bool IsSelfHostedTrial()
        {
            if (Kind == LicenseKind.Trial)
            {
                return true;
            }

            // An Unknown-kind self-hosted key counts as a trial only when it has an expiry
            // (ValidTo). Without one it falls through to false.
            if (IsUnspecifiedSelfHosted())
            {
                return ValidTo.HasValue;
            }

            return false;
        }

        /// <summary>
        /// Compares only the raw text, so any key whose RawLicenseKeyText equals the sentinel is
        /// treated as the initialisation license.
        /// </summary>
        public bool IsSelfHostedInitialisationLicense()
        {
            return RawLicenseKeyText == InitialisationLicenseText;
        }

        bool IsSelfHostedDataCenter()
        {
            // An unlimited node count defines this type, whatever the other limits are.
            return IsSelfHosted() && NodeLimit.IsUnlimited;
        }

        bool IsSelfHostedHighAvailability()
        {
            // Needs more than one node but a limited count. GuessProduct checks DataCenter first
            // anyway, so the exclusion here matters only when this predicate is called alone.
            return IsSelfHosted() && NodeLimit.EffectiveLimit > 1 && !IsSelfHostedDataCenter();
        }

        bool IsSelfHostedStandardLimited()
        {
            // Single node with unlimited projects and users but a limited target count. Changing
            // the target limit to unlimited moves the key to Enterprise or StandardUnlimited.
            return IsSelfHosted() &&
                   NodeLimit.EffectiveLimit == 1 &&
                   ProjectLimit.IsUnlimited &&
                   UserLimit.IsUnlimited &&
                   !TargetLimit.IsUnlimited;
        }

#pragma warning disable CS0618 // Type or member is obsolete
        bool IsSelfHostedEnterprise()
        {
            // Compares a nullable date, so a key with no ValidFrom gives false here and also in
            // IsSelfHostedStandardUnlimited, and GuessProduct ends at Unknown for it.
            return IsSelfHosted() &&
                   NodeLimit.EffectiveLimit == 1 &&
                   ProjectLimit.IsUnlimited &&
                   UserLimit.IsUnlimited &&
                   TargetLimit.IsUnlimited &&
                   ValidFrom < Octopus3LicensingSchemeExpired;
        }
#pragma warning restore CS0618 // Type or member is obsolete

        bool IsSelfHostedStandardUnlimited()
        {
            // The mirror of IsSelfHostedEnterprise on the other side of the cut-off date. A
            // ValidFrom exactly equal to the cut-off lands here.
            return IsSelfHosted() &&
                   NodeLimit.EffectiveLimit == 1 &&
                   ProjectLimit.IsUnlimited &&
                   UserLimit.IsUnlimited &&
                   TargetLimit.IsUnlimited &&
                   ValidFrom >= Octopus3LicensingSchemeExpired;
        }

        public bool IsUnspecifiedSelfHosted()
        {
            // Only self-hosted keys count, so a cloud key of Unknown kind is not treated as
            // unspecified.
            return Kind == LicenseKind.Unknown && IsSelfHosted();
        }

        public bool IsSelfHosted()
        {
            return Hosting == HostEnvironment.SelfHosted;
        }

        public bool IsOctopusCloud()
        {
            return Hosting == HostEnvironment.OctopusCloud;
        }

        public bool IsPtm()
        {
            // Every one of project, tenant and target limits must be present in the license and
            // limited, and the target limit must also list at least one target type. Missing any
            // part means the key is not classified as Ptm.
            return ProjectLimit != null &&
                   ProjectLimit.HasRawValueFromLicense &&
                   !ProjectLimit.IsUnlimited &&
                   TenantLimit != null &&
                   TenantLimit.HasRawValueFromLicense &&
                   !TenantLimit.IsUnlimited &&
                   TargetLimit != null &&
                   TargetLimit.HasRawValueFromLicense &&
                   !TargetLimit.IsUnlimited &&
                   !TargetLimit.TargetTypes.IsNullOrEmpty();
        }

        public bool DoesExpiryBlockKeyActivities()
        {
            // Only Subscription and Starter keys let expiry block activities. Perpetual, Trial and
            // Unknown keys do not.
            return Kind == LicenseKind.Subscription || Kind == LicenseKind.Starter;
        }

        /// <summary>
        /// Set from the optional TelemetryEnforced element. It is false when the element is missing
        /// or not a valid boolean.
        /// </summary>
        public bool IsTelemetryEnforced { get; set; }

        public ILicenseFeature? GetFeature(LicenseFeatureId id)
        {
            // Looks up by Id and returns null rather than throwing when the feature is absent.
            return features.ContainsKey(id) ? features[id] : null;
        }

        public T? GetFeature<T>() where T : ILicenseFeature
        {
            // Returns the first feature value assignable to T in the order the dictionary
            // enumerates. With several matching features, which one comes back is not fixed by
            // this method.
            var fromFeatures = features.Values.FirstOrDefault(f => f is T);
            if (fromFeatures == null)
                return default;
            if (fromFeatures is T converted)
                return converted;
            return default;
        }

        /// <summary>
        /// Flat/indented enum for the different license types we have in the wild.
        /// </summary>
        public enum ProductBestGuess
        {
            Unknown,
            Empty,
            Trial,
            SelfHostedUnlicensed,
            SelfHostedEnterpriseV3,
            SelfHostedHighAvailabilityV3,
            SelfHostedStandardLimitedV4,
            SelfHostedStandardUnlimitedV4,
            SelfHostedDataCenterV4,
            Ptm
        }

        /// <summary>
        /// Checks run in a fixed priority, and the first match wins. Empty and Ptm come before
        /// every self-hosted check, and the initialisation license and trials come before the
        /// node-based types. For example, a trial key with unlimited nodes is reported as Trial,
        /// not DataCenter.
        /// </summary>
        public ProductBestGuess GuessProduct(bool throwIfUnknown = true)
        {
            if (IsEmpty())
                return ProductBestGuess.Empty;

            if (IsPtm())
                return ProductBestGuess.Ptm;
            
            if (IsSelfHostedInitialisationLicense())
                return ProductBestGuess.SelfHostedUnlicensed;

            if (IsSelfHostedTrial())
                return ProductBestGuess.Trial;

            // DataCenter is checked before HighAvailability, so an unlimited node count is never
            // reported as HighAvailability.
            if (IsSelfHostedDataCenter())
                return ProductBestGuess.SelfHostedDataCenterV4;

            if (IsSelfHostedHighAvailability())
                return ProductBestGuess.SelfHostedHighAvailabilityV3;

            // The limited-target standard type is tested before the two unlimited-target types,
            // which also require ValidFrom to be set and compare it with the cut-off.
            if (IsSelfHostedStandardLimited())
                return ProductBestGuess.SelfHostedStandardLimitedV4;

            if (IsSelfHostedStandardUnlimited())
                return ProductBestGuess.SelfHostedStandardUnlimitedV4;
            
            if (IsSelfHostedEnterprise())
                return ProductBestGuess.SelfHostedEnterpriseV3;

            // Is and In pass false here, so classification during comparisons never throws.
            if (!throwIfUnknown)
                return ProductBestGuess.Unknown;

            // The exception text includes the key's full XML from ToString, so the failing values
            // are shown with the error.
            throw new NotSupportedException("We don't recognise this license kind at all! It is our fault and we want to fix the problem. Can you please send the entire license text to support@vendor.example?" + Environment.NewLine + ToString());
        }

        public bool Is(ProductBestGuess productGuess)
        {
            // Uses the non-throwing classification, so an unrecognised key simply compares as
            // Unknown.
            return productGuess == GuessProduct(false);
        }

        public bool In(params ProductBestGuess[] products)
        {
            // An empty argument list gives false without classifying the key at all.
            return products.Any() && products.Contains(GuessProduct(false));
        }

        /// <summary>
        /// Reads only the LicenseKey element of any well-formed XML. Unlike TryParse, it does not
        /// check the root name or the signature.
        /// </summary>
        public static bool TryParseSerialNumber(string rawText, [NotNullWhen(true)] out string? serialNumber)
        {
            serialNumber = null;

            if (string.IsNullOrWhiteSpace(rawText))
                return false;

            try
            {
                var xml = XDocument.Parse(rawText);
                serialNumber = xml.Root.GetOptionalValue("LicenseKey");
                return serialNumber != null;
            }
            catch
            {
                // Any XML parse exception is swallowed, and the method returns false with a null
                // serial number.
                return false;
            }
        }

        public static bool TryParse(Core.Model.Installation.License license, out LicenseKey licenseKey, out string message, ILicenseFeatureParser[] licenseFeatureParsers)
        {
            // A null license gives null text, which TryParse treats as blank: it returns true with
            // the Empty key.
            return TryParse(license?.LicenseText, out licenseKey, out message, licenseFeatureParsers);
        }

        /// <summary>
        /// Returns true for blank text, leaving licenseKey as Empty and message empty, and true for
        /// a fully parsed license. Every false path leaves licenseKey as Empty with an explanation
        /// in message.
        /// </summary>
        [SuppressMessage("Design", "MA0051:Method is too long")]
        [SuppressMessage("Minor Bug", "S3655:Optional value is not checked before access")]
        public static bool TryParse(string? rawText, out LicenseKey licenseKey, out string message, ILicenseFeatureParser[] licenseFeatureParsers)
        {
            licenseKey = Empty;
            message = string.Empty;

            if (string.IsNullOrWhiteSpace(rawText))
            {
                // Empty string should be treated as a sign to the server that it could use an empty license. But
                // we need to make sure the rest of the code knows that this isn't "invalid" just "empty". Return
                // true, as the result of the method esentially means "Was a valid license xml document", which
                // is true, even though we don't want to set a valid license
                return true;
            }

            try
            {
                // Rejects text that is not XML, lacks a License root, has no signature, or fails
                // the integrity check, before any field is read.
                if (!TryParseAsXml(rawText, ref message, out var details))
                {
                    return false;
                }

                var root = details.Root;

                // GetSignatureBase64 can throw an exception if the signature isn't found
                // This shouldn't happen since we've tested earlier, but if it does, we need to handle it safely
                string? signatureBase64 = null;
                // Reopens the document that TryParseAsXml already verified, to pull out the
                // signature string stored on the key.
                using (var t = new LicenseIntegrityTester(details))
                {
                    signatureBase64 = t.GetSignatureBase64();
                    t.GetSigningPublicKeyBase64();
                }
                
                // A missing LicenseKey element throws ArgumentException from GetRequired, which
                // the catch below turns into a false result with the element name in the message.
                var licenseKeyValue = GetRequired(root, "LicenseKey");
                var licensedToValue = root.GetOptionalValue("LicensedTo");

                // Hosting is read before Kind because the default Kind depends on it. Both lookups
                // ignore case, and an unrecognised name returns false with the list of allowed
                // values.
                if (!TryGetOptionalEnum(root, "Hosting", HostEnvironment.SelfHosted, out HostEnvironment hostEnvironment, out message))
                    return false;
                
                // default value for Kind depends on Hosting
                var defaultLicenseKind = hostEnvironment == HostEnvironment.OctopusCloud 
                    ? LicenseKind.Subscription 
                    : LicenseKind.Perpetual;
                
                if (!TryGetOptionalEnum(root, "Kind", defaultLicenseKind, out LicenseKind licenseKind, out message))
                    return false;

                if (!TryGetOptionalEnum(root, "Permissions", PermissionsMode.Full, out PermissionsMode permissionsMode, out message))
                    return false;

                // Version and ValidFrom are required. A missing or badly formatted value throws
                // and is reported through the catch block.
                var version = Version.Parse(GetRequired(root, "Version"));

                // Project, tenant and target limits are read by their own types from the root
                // element. The other limits are built from a value and overrun element pair.
                var projectLimit = ProjectsLicenseLimit.ParseXml(root);
                var tenantLimit = TenantLicenseLimit.ParseXml(root);
                var targetLimit = TargetsLicenseLimit.ParseXml(root);

                var userLimit = UsersLicenseLimit.Parse(root.GetOptionalValue("UserLimit"), root.GetOptionalValue("UserLimitOverrun"));
                var workerLimit = WorkersLicenseLimit.Parse(root.GetOptionalValue("WorkerLimit"), root.GetOptionalValue("WorkerLimitOverrun"));
                var spaceLimit = SpacesLicenseLimit.Parse(root.GetOptionalValue("SpaceLimit"), root.GetOptionalValue("SpaceLimitOverrun"));

                var taskLimit = TaskLicenseLimit.Parse(root.GetOptionalValue("TaskCap"), root.GetOptionalValue("TaskCapOverrun"));
                var nodeLimit = NodesLicenseLimit.Parse(root.GetOptionalValue("NodeLimit"), root.GetOptionalValue("NodeLimitOverrun"));
                var retentionLimit = RetentionLicenseLimit.Parse(root.GetOptionalValue("RetentionDays"), root.GetOptionalValue("RetentionDaysOverrun"));
                
                var validFrom = GetRequired(root, "ValidFrom").FromShortFormat();
                // Telemetry enforcement defaults to false for a missing or unparsable value
                // instead of failing the parse.
                if (!Boolean.TryParse(root.GetOptionalValue("TelemetryEnforced"), out var telemetryEnforced))
                {
                    telemetryEnforced = false;
                }

                var validToString = root.GetOptionalValue("ValidTo");
                // An empty or missing element leaves the date null rather than failing, so ValidTo
                // and MaintenanceExpires are both optional.
                var validTo = string.IsNullOrEmpty(validToString) ? default(LocalDate?) : validToString.FromShortFormat();

                var maintenanceExpiresString = root.GetOptionalValue("MaintenanceExpires");
                var maintenanceExpires =  string.IsNullOrEmpty(maintenanceExpiresString) ? default(LocalDate?) : maintenanceExpiresString.FromShortFormat();
                // Rejects a license that carries both expiry dates, because EffectiveEndDate and
                // the trial rules rely on at most one being set.
                if (validTo.HasValue && maintenanceExpires != default)
                {
                    message =
                        "This license has both ValidTo and MaintenanceExpires defined. This is not a valid license. It's our fault and we want to fix it. Please contact sales@vendor.example to get a fixed license.";
                    return false;
                }

                // Applies both to an explicit Perpetual kind and to the self-hosted default. For
                // example, a self-hosted license with a ValidTo and no Kind element ends up as
                // Trial.
                if (validTo.HasValue && licenseKind == LicenseKind.Perpetual)
                {
                    // We want to make expiring perpetual licenses into trials
                    licenseKind = LicenseKind.Trial;
                }

                var excludedUserEmailDomainsString = root.GetOptionalValue("ExcludedUserEmailDomains");
                // A missing element gives an empty array, which ToXml then leaves out on output.
                var excludedUserEmailDomains = string.IsNullOrEmpty(excludedUserEmailDomainsString) 
                    ? Array.Empty<string>() 
                    : excludedUserEmailDomainsString.Split(';');

                // The supplied parsers decide which child elements of Features are read. Elements
                // with no matching parser are ignored.
                var licenseFeatures = ParseLicenseFeatures(root, licenseFeatureParsers);
                // The key is assigned only after every field has parsed. If construction throws,
                // for example on duplicate feature ids, licenseKey is still Empty when the catch
                // returns false.
                licenseKey = new LicenseKey(licenseFeatures)
                {
                    RawLicenseKeyText = rawText,
                    SignatureBase64 = signatureBase64,
                    SerialNumber = licenseKeyValue,
                    LicensedTo = licensedToValue,
                    Hosting = hostEnvironment,
                    Kind = licenseKind,
                    LicenseKeySchemaVersion = version,
                    ValidFrom = validFrom,
                    ValidTo = validTo,
                    MaintenanceExpires = maintenanceExpires,
                    Permissions = permissionsMode,

                    TargetLimit = targetLimit,
                    ProjectLimit = projectLimit,
                    TenantLimit = tenantLimit,
                    UserLimit = userLimit,
                    WorkerLimit = workerLimit,
                    SpaceLimit = spaceLimit,
                    NodeLimit = nodeLimit,
                    RetentionLimit = retentionLimit,
                    ExcludedUserEmailDomains = excludedUserEmailDomains,
                    TaskLimit = taskLimit,
                    IsTelemetryEnforced = telemetryEnforced
                };
                message = $"Successfully parsed the license text.";
            }
            catch (Exception e)
            {
                // The exception message is placed in front of the standard instructions, and the
                // full exception is logged before returning false.
                message = "Failed to parse the license text: " + e.Message + Environment.NewLine + StandardInvalidLicenseMessage;
                Log.Logger.ForContext<LicenseKey>().Error(e, "Failed to parse the license text");
                return false;
            }

            return true;
        }
        
        static ILicenseFeature[] ParseLicenseFeatures(XElement details, ILicenseFeatureParser[] licenseFeatureParsers)
        {
            // A license without a Features element yields no features, without consulting the
            // parsers.
            var featuresXml = details.Element("Features");
            if (featuresXml == null)
                return Array.Empty<ILicenseFeature>();

            var result = new List<ILicenseFeature>();

            foreach (var licenseFeatureParser in licenseFeatureParsers)
            {
                // Each parser looks up the child element named by its own Id. A parser that
                // returns null for its element is skipped without failing the parse.
                var featureXml = featuresXml.Element(licenseFeatureParser.Id.Value);
                if (featureXml != null)
                {
                    var feature = licenseFeatureParser.TryParse(featureXml);
                    if (feature != null)
                        result.Add(feature);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// A missing or empty element gives the default and true. An unrecognised value gives
        /// false, a message listing every name of T, and value left at whatever the failed
        /// Enum.TryParse produced.
        /// </summary>
        static bool TryGetOptionalEnum<T>(XElement xml, string elementName, T defaultIfMissing, out T value, out string message) where T : struct
        {
            message = string.Empty;
            var element = xml.GetOptionalValue(elementName);

            if (element.IsNullOrEmpty())
            {
                value = defaultIfMissing;
                return true;
            }

            // Ignoring case seems odd, but this matters if the license file somehow
            // calls it "unknown" instead of "Unknown" for example
            if (Enum.TryParse(element, true, out value))
                return true;

            // Lists the enum's names in declaration order, for example "SelfHosted, OctopusCloud"
            // for the Hosting element.
            var options = Enum
                .GetValues(typeof(T))
                .Cast<T>().Select(x => x.ToString());

            message = $"The license {elementName} should be one of: {string.Join(", ", options)}. {StandardInvalidLicenseMessage}";
            return false;
        }

        /// <summary>
        /// Shared by TryParse and TryDecodeBase64EncodedLicense. The message changes only on
        /// failure, so a caller's earlier message survives a successful check.
        /// </summary>
        static bool TryParseAsXml(string rawText, ref string message, [NotNullWhen(true)] out XDocument? details)
        {
            details = null;

            try
            {
                details = XDocument.Parse(rawText);
            }
            catch
            {
                message = $"The license text is not a valid XML document. {StandardInvalidLicenseMessage}";
                return false;
            }

            // The root name is compared without case and ignoring namespace, so a root such as
            // "license" is accepted.
            if (details.Root == null || !string.Equals(details.Root.Name.LocalName, "License", StringComparison.OrdinalIgnoreCase))
            {
                message = $"The <License> root element is missing. {StandardInvalidLicenseMessage}";
                return false;
            }
                
            // A signature must exist before integrity is tested. A missing one gets its own
            // message instead of a generic modification error.
            using (var t = new LicenseIntegrityTester(details))
            {
                if (!t.HasSignature())
                {
                    message = $"The license is missing its signature. {StandardInvalidLicenseMessage}";
                    return false;
                }

                if (!t.LicenseIsUnmodified())
                {
                    message = $"The license has been modified since it was signed. {StandardInvalidLicenseMessage}";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first decoded text that passes the same XML, root and signature checks as
        /// TryParse. It does not build a LicenseKey.
        /// </summary>
        public static bool TryDecodeBase64EncodedLicense(string licenseBase64, out string licenseText, out string message)
        {
            licenseText = string.Empty;
            // Preset so that an early return from the Base64 shape check still carries an
            // explanation.
            message = "The license text you have supplied is not valid. It should be a Base64 encoded copy of the full license text.";

            if (!LooksLikeBase64String(licenseBase64))
                return false;

            try
            {
                var bytes = Convert.FromBase64String(licenseBase64);
                // Tried in this order and the first encoding whose text passes TryParseAsXml wins.
                // For example, bytes that are valid under both ASCII and UTF-8 are reported as
                // ASCII.
                var encodings = new[] {Encoding.ASCII, Encoding.UTF8, Encoding.UTF32, Encoding.BigEndianUnicode, Encoding.Unicode};

                foreach (var encoding in encodings)
                {
                    var text = encoding.GetString(bytes);
                    // Each failed attempt overwrites message, but the final message below replaces
                    // it when every encoding fails.
                    if (TryParseAsXml(text, ref message, out var licenseDetails))
                    {
                        licenseText = text;
                        message = $"Successfully decoded the license text with encoding {encoding.EncodingName}.";
                        return true;
                    }
                }

                // Names every attempted encoding by its header name, joined with "or".
                message = $"The license text you have supplied is not valid. It should be a Base64 encoded copy of the full license text, which itself should be encoded as {encodings.Select(x => x.HeaderName).ReadableJoin("or")}.";
                return false;
            }
            catch (Exception ex)
            {
                // Decoding exceptions are logged at Information level and give false with the
                // preset message.
                Log.Logger.ForContext<LicenseKey>().Information(ex, "Failed to decode license as a base64 string. {Message}", ex.Message);
                return false;
            }
        }

        static bool LooksLikeBase64String(string probablyBase64EncodedString)
        {
            var trimBase64EncodedString = probablyBase64EncodedString.Trim();
            // Trims only for this check. The length must be a multiple of four, so for example a
            // 10-character string is rejected before the regex runs.
            return trimBase64EncodedString.Length%4 == 0 && Base64.IsMatch(trimBase64EncodedString);
        }

        static string GetRequired(XElement details, string element)
        {
            // Looks only for a direct child of the root element, with no namespace.
            var x = details.Element(element);
            if (x == null)
                throw new ArgumentException("The license file does not contain the required field: " + element);

            return x.Value;
        }

        /// <summary>
        /// Writes fields under the same element names TryParse reads, including MachineLimit for
        /// the target limit. The output has no Signature and does not include RawLicenseKeyText.
        /// </summary>
        public XDocument ToXml()
        {
            var xml = new XDocument(new XElement("License"));

            xml.Root!.Add(new XElement("LicensedTo", LicensedTo));
            xml.Root.Add(new XElement("LicenseKey", SerialNumber));
            xml.Root.Add(new XElement("Hosting", Hosting.ToString()));

            // Unknown kind is left out, so parsing the output again gives the hosting-dependent
            // default kind.
            if (Kind != LicenseKind.Unknown)
            {
                xml.Root.Add(new XElement("Kind", Kind.ToString()));
            }

            // Full and Restricted are written. Unspecified is left out, and TryParse would read a
            // missing value back as Full.
            if (Permissions != PermissionsMode.Unspecified)
            {
                xml.Root.Add(new XElement("Permissions", Permissions.ToString()));
            }

            // The comment node is written inside the Version element next to the version text.
            var schemaVersion = new XElement("Version", LicenseKeySchemaVersion);
            schemaVersion.Add(new XComment(" License Schema Version "));
            xml.Root.Add(schemaVersion);
            if (ValidFrom.HasValue)
                xml.Root.Add(new XElement("ValidFrom", ValidFrom.Value.ToShortFormat()));
            if (ValidTo.HasValue)
                xml.Root.Add(new XElement("ValidTo", ValidTo.Value.ToShortFormat()));

            if (MaintenanceExpires.HasValue)
                xml.Root.Add(new XElement("MaintenanceExpires", MaintenanceExpires.Value.ToShortFormat()));

            // Only values that came from the original license are written, so defaulted limits
            // stay absent and keep their defaults on re-parse.
            if (ProjectLimit.HasRawValueFromLicense) xml.Root.Add(new XElement("ProjectLimit", ProjectLimit.RawLimit));
            if (ProjectLimit.HasRawOverrunValueFromLicense) xml.Root.Add(new XElement("ProjectLimitOverrun", ProjectLimit.RawOverrun));

            if (TenantLimit.HasRawValueFromLicense) xml.Root.Add(new XElement("TenantLimit", TenantLimit.RawLimit));
            if (TenantLimit.HasRawOverrunValueFromLicense) xml.Root.Add(new XElement("TenantLimitOverrun", TenantLimit.RawOverrun));

            if (TargetLimit.HasRawValueFromLicense)
            {
                var node = new XElement("MachineLimit", TargetLimit.RawLimit);
                // Both the limit and the overrun elements carry the same comma-separated Types
                // attribute when target types exist.
                MaybeUpdateTargetTypes(node);
                xml.Root.Add(node);
            }

            if (TargetLimit.HasRawOverrunValueFromLicense)
            {
                var node = new XElement("MachineLimitOverrun", TargetLimit.RawOverrun);
                MaybeUpdateTargetTypes(node);
                xml.Root.Add(node);
            }

            if (UserLimit.HasRawValueFromLicense) xml.Root.Add(new XElement("UserLimit", UserLimit.RawLimit));
            if (UserLimit.HasRawOverrunValueFromLicense) xml.Root.Add(new XElement("UserLimitOverrun", UserLimit.RawOverrun));

            if (WorkerLimit.HasRawValueFromLicense) xml.Root.Add(new XElement("WorkerLimit", WorkerLimit.RawLimit));
            if (WorkerLimit.HasRawOverrunValueFromLicense) xml.Root.Add(new XElement("WorkerLimitOverrun", WorkerLimit.RawOverrun));

            if (SpaceLimit.HasRawValueFromLicense) xml.Root.Add(new XElement("SpaceLimit", SpaceLimit.RawLimit));
            if (SpaceLimit.HasRawOverrunValueFromLicense) xml.Root.Add(new XElement("SpaceLimitOverrun", SpaceLimit.RawOverrun));

            if (NodeLimit.HasRawValueFromLicense) xml.Root.Add(new XElement("NodeLimit", NodeLimit.RawLimit));
            if (NodeLimit.HasRawOverrunValueFromLicense) xml.Root.Add(new XElement("NodeLimitOverrun", NodeLimit.RawOverrun));

            if (TaskLimit.HasRawValueFromLicense) xml.Root.Add(new XElement("TaskCap", TaskLimit.RawLimit));
            if (TaskLimit.HasRawOverrunValueFromLicense) xml.Root.Add(new XElement("TaskCapOverrun", TaskLimit.RawOverrun));

            if (RetentionLimit.HasRawValueFromLicense) xml.Root.Add(new XElement("RetentionDays", RetentionLimit.RawLimit));
            if (RetentionLimit.HasRawOverrunValueFromLicense) xml.Root.Add(new XElement("RetentionDaysOverrun", RetentionLimit.RawOverrun));

            // Each feature serializes itself. The Features wrapper is added only when at least one
            // feature exists.
            if (features.Any())
            {
                xml.Root.Add(GetFeaturesXml());
            }

            if (ExcludedUserEmailDomains.Any())
            {
                // Joined with ';', the same separator TryParse splits on, so the domain list
                // survives a round trip.
                xml.Root.Add(new XElement("ExcludedUserEmailDomains", string.Join(";", ExcludedUserEmailDomains)));
            }

            return xml;
        }

        void MaybeUpdateTargetTypes(XElement node)
        {
            // With no target types the element gets no Types attribute at all, rather than an
            // empty one.
            if (TargetLimit.TargetTypes.Any())
            {
                node.SetAttributeValue("Types", string.Join(",", TargetLimit.TargetTypes));
            }
        }

        XElement GetFeaturesXml()
        {
            var xml = new XElement("Features");

            foreach (var k in features.Values)
            {
                var element = k.ToXml();

                xml.Add(element);
            }

            return xml;
        }

        public override string ToString()
        {
            // Builds the whole XML document each time. GuessProduct puts this text into its
            // unknown-license exception.
            return ToXml().ToString();
        }

        /// <summary>
        /// Keys without ValidTo never warn. Otherwise it checks expired, then the 10-day window,
        /// then the 20-day window. For example, 15 days left gives FirstWarning, exactly 10 days
        /// gives SecondWarning, and a ValidTo equal to utcNow gives Expired.
        /// </summary>
        public bool TryGetExpirationWarning(LocalDate utcNow, out ExpirationWarning expirationWarning)
        {
            expirationWarning = ExpirationWarning.None;
            if (!ValidTo.HasValue)
            {
                return false;
            }

            // If the license has expired, return true so a warning will be shown
            if (ValidTo.Value <= utcNow)
            {
                expirationWarning = ExpirationWarning.Expired;
                return true;
            }

            // Because the expired case already returned, this branch covers 1 to 10 days ahead
            // inclusive.
            if (ValidTo!.Value <= utcNow.PlusDays(int.Parse(SecondWarningDaysText)))
            {
                expirationWarning = ExpirationWarning.SecondWarning;
                return true;
            }

            // Reached only with more than 10 days left, so this covers 11 to 20 days ahead
            // inclusive.
            if (ValidTo!.Value <= utcNow.PlusDays(int.Parse(FirstWarningDaysText)))
            {
                expirationWarning = ExpirationWarning.FirstWarning;
                return true;
            }

            return false;
        }

        public enum HostEnvironment
        {
            /// <summary>
            /// As the first member this is the default value, which makes keys built in code
            /// self-hosted unless Hosting is set.
            /// </summary>
            SelfHosted,
            OctopusCloud
        }
        
        public enum LicenseKind
        {
            /// <summary>
            /// The default for keys built in code. TryParse never produces it unless the license
            /// names it explicitly, since a missing Kind defaults to Perpetual or Subscription.
            /// </summary>
            Unknown,
            Perpetual,
            Subscription,
            Starter,
            Trial
        }

        public enum PermissionsMode
        {
            /// <summary>
            /// When no value is provided in the license this mode should be used.
            /// </summary>
            Unspecified,
            /// <summary>
            /// When the license has restricted set this mode should be used.
            /// </summary>
            Restricted,
            /// <summary>
            /// When the license has full set this mode should be used.
            /// </summary>
            Full
        }
    }
}
