/*
 * Base for the Java-related precondition checks, holding values the bash and PowerShell scripts
 * share: the minimum Java version passed to the test jar, the service message written when Java is
 * unsuitable, and the jar itself as base64. Subclasses supply the script fragment, the failure
 * text and the resolution. FailedServiceMessage returns the same name the scripts write inside
 * ##octopus[...], so the scripts and whatever scans their service messages match on one constant.
 * The fixed resolution messages report Java upgrade outcomes.
 */
namespace CalvaDor.Orchestration.Targets.Precondition
{
    public abstract class JavaRuntimeTargetPreconditionCheck : Common.ITargetPreconditionCheck
    {
        public const string JavaCalamariPath = "Java";
        /// <summary>
        /// Passed to the test jar as its only command-line argument by both the bash and PowerShell
        /// fragments; the jar's exit code, zero or not, decides whether the precondition fails.
        /// </summary>
        public const string MinimumJavaVersion = "1.8";
        /// <summary>
        /// Interpolated into the scripts' ##octopus[...] line and returned by FailedServiceMessage,
        /// so one change here updates both sides.
        /// </summary>
        protected const string JavaServiceMessage = "java-upgrade-required";
        /// <summary>
        /// Decoded by base64 -d in bash, or by Convert.FromBase64String in PowerShell, into
        /// javatest.jar in the script's working directory; it must stay valid base64 of a runnable
        /// jar.
        /// </summary>
        protected const string TestJarBase64 = "UEsDBAoACAgIAN2gMUt2PDHnewAAAIwAAAAUAAAATUVUQS1JTkYvTUFOSUZFU1QuTUY1jEEKwjAQRfeBuUMukKGhCJKd7U7I1q0MyYjRNgmdtODtbQW377//POX0YGnmxoukkp222IEa1jQ1M3ycngNJ3beSQY0LU+P445dK4cna08ZZ93j6v6K5xvdROWN3t70F5SllM04k4nQoM5bQSl0FX7TtNWl4CKBAfQFQSwcIdjwx53sAAACMAAAAUEsDBAoAAAgAAN2gMUsAAAAAAAAAAAAAAAAJAAAATUVUQS1JTkYvUEsDBAoAAAgAANugMUsAAAAAAAAAAAAAAAAEAAAAY29tL1BLAwQKAAAIAADboDFLAAAAAAAAAAAAAAAADAAAAGNvbS9vY3RvcHVzL1BLAwQKAAAIAADboDFLAAAAAAAAAAAAAAAAFQAAAGNvbS9vY3RvcHVzL2phdmF0ZXN0L1BLAwQKAAAIAADdoDFLAAAAAAAAAAAAAAAADwAAAE1FVEEtSU5GL21hdmVuL1BLAwQKAAAIAADdoDFLAAAAAAAAAAAAAAAAGwAAAE1FVEEtSU5GL21hdmVuL2NvbS5vY3RvcHVzL1BLAwQKAAAIAADdoDFLAAAAAAAAAAAAAAAAJAAAAE1FVEEtSU5GL21hdmVuL2NvbS5vY3RvcHVzL2phdmF0ZXN0L1BLAwQKAAgICADboDFLMDBvauwEAADzCAAAHwAAAGNvbS9vY3RvcHVzL2phdmF0ZXN0L01haW4uY2xhc3ONVetTE1cU/12yZJdlxRB5FAVfFQyhEsQ+NAiCJNqU8DBBfOBrCZewdLObbjYIfWnfz+n0W784U+044xe/+CUydWo/dqZ/VKfnbqJEZzuVDPfec87vnnPu75x79+9/fn8K4Ch+VNGDKRlpFdOYUTAr5jkVDTgnIyMjq0LBlIJ5FeexIIYLKi7iUnD8ELy/4LhSXai4jEUBuCKGq2K4puC6jBsqOoULXcxLYsgpWJbBhaMVgcsrWFVgiOWasL8vw2TYmcxkZjPXkxdT89cnZxNJBpZi2DFpWyVXt9wF3SzzAAVmDK3Z85OTyWx2GywMYFCnz6fnU3PpVDIjNCqDPDeRSKRmzgoxwBA8aViGO8YQiPQvMEiT9jKn0GnD4jPlwhJ35vUlkzThtJ3TzQXdMYRcU0ruqlFi2JPO2YWYnXPtYrkUW9PXdZeX3Ni0blgjBCrQzNARWUwLU8zUrXws6zqGlR8RIVtyZcfhdB7ulAybkC0FSqlQLjxXNPANhva63cmNHC+6ZBPudSdPOezy8U7Hz/Ntv+0RnwSI0dCK7RR01+XLz6FhP2cH6pRVbs54G+uzkdefuWitrS4Y7qpddmeLLnFctClV2eIb7pxYtddhpvU125k2LNth0Gr6bNE0aJuatctOjp8xBOdNgtZBkYmGGIYYuv6TfBkFDRZscij0gzWvGor4QMMYThFtPqQyHNzWpkyT53VzwsmXC1SkOpC8eG3oyInBqzIcDSW4GspYl3FTwwZOydjU8CE+EsqPNXyCTzXcwm2q5ZVBhs6X2T1dNsxlTieHhs/wuRi+ILp6jxFJoW3w7NIaz1GgL/GVhq/xDd2I/fQ/pOFbfKfhe/zAsO9/ivSCw+xmyeUFaiK+IYiWIinRkc3UNXOOXeSOu8nQ59c2fv0RelnH0FiqVvCwnw/fjpUNa5lvzK5Uk6HubK2rheXyvGBJKepOiZNIl2XbPK27q16P3aTAkUSiPyHmlOclaHIr75kjQmwqlZdKtRw7BMQvlaBeLHJrmeHIKzFQqyFt7I74ONw2y+vi5RJH7HgRWDufCF29kgwnfELX81btCP96qA4vmnqOT5j0mB73cfSKdVVc+1k92yI+CBygr0UPPacSdqMXffTsHiapARGS++vkKMkDdfIbJB+pkwcRoDVdahqPkiZGM10JNEYfgz3yIMPii+MpZRyDuC4eAG/iLZqb8DbeqW2+S2jxxg9Fn0q/Qpa2EAjT0LhFT340MEzT6J7ue5ADDyAJ4wMoaTE/8jwepmTlWrw+8gvspLgh+sjtol8bJd5BmB5CddKRuinVvV4+USJB2I97x9qNHThBqwbCSIhjxPM9hJMYpVkRT1A1W3aRosmkexj9C81PoFx6jKY/o2G1gubAcHogNFiBNtrdcBcdA1vYEVJX29DShtAWwj+tPiRzt3Sjgl1jA4EewqgDFbTRsXoqaI9LXVK4g9zEG5+gk9y+Fu6qYHdXo6BAOKpgT7hb+gM9lwJdjVJNuYW92S3sC+8PH6jgIOEreD0e7AqS9WE8+Cw/yn0R9/AbDtWYiqOFxl46ax9Vph/tHjdHqUGGvQqNESJDZ17Eu7iNFO5ginancR9zHnsZ4uQO8TyOCRrvkxTHaVoRL5gkHcjjL0jQii4ZfkbS43aM3vgztArQ/ss4S1aJIpyjGKPUGYziiM55719QSwcIMDBvauwEAADzCAAAUEsDBAoACAgIAAex8UoHjEH81gEAAEgFAAArAAAATUVUQS1JTkYvbWF2ZW4vY29tLm9jdG9wdXMvamF2YXRlc3QvcG9tLnhtbIVUTY+bMBS851e43LHDbg9V5HjVVqrUaqOu+qVeHeMQR2BbtiH039exYwJ0STnBvHl+84YB/NQ3Nei4sULJbVbAdQa4ZKoUstpmP398yt9lT2SFtVEnzhzwbGk3vRXb7Oic3iB0Pp/h+REqU6GH9bpAv3fP39mRNzQX0joqGc9i19DR0I5LSDX1tND38nWH3sK1n70C6fIjNjac86wYdUHdf/vBEqO3ZQTzwIP+OSNhGG5Uyetf0QASqhhNsEirjGr155Iw1UDFnNKtxSiBkUKNEwfKnAdOtKOOW4fRCIysq9ekuAxKD6tYK7nmsvT+C27J4MUN/nMDJ6JOrRRuJmcgjWVF3lzTQO0GG4piJG7CsUxpTuJy8f4mFM2VjpCwUgT3rahHo7Gu28qHZTYoolMwFN7kOfhwOQJQCXjPWevovubgy/tvIM9faUi++CSkUMSEXAcvODd3LwboRE0e+5aNnJj56DP1sOBmIDIlD6JqTUj5v/WrDHYUHX+9GhgNleLg38oyJR5Ulh9raq2m7kicabnfYgzd72aJ92L4QfSkFnuE0Ry9f0ZDhQzzxt8STF8M3NGLszfS8sbo/sqX17Ngmpe87DlG8+QlxKZQXwPs8fhbJKu/UEsHCAeMQfzWAQAASAUAAFBLAwQKAAgICADdoDFLH/vCaVEAAABTAAAAMgAAAE1FVEEtSU5GL21hdmVuL2NvbS5vY3RvcHVzL2phdmF0ZXN0L3BvbS5wcm9wZXJ0aWVzU3YuSk0sSU1RSKpUcCxITM5IVfBNLEvNUzDWM9Uz4CpLLSrOzM+zNQSy04vySws8U2yT83P18pNL8gtKi7kSi0oy0xKTS4DCWYllQIOKS7gAUEsHCB/7wmlRAAAAUwAAAFBLAQIUAxQACAgIAN2gMUt2PDHnewAAAIwAAAAUAAAAAAAAAAAAAACkgQAAAABNRVRBLUlORi9NQU5JRkVTVC5NRlBLAQIUAwoAAAgAAN2gMUsAAAAAAAAAAAAAAAAJAAAAAAAAAAAAEADtQb0AAABNRVRBLUlORi9QSwECFAMKAAAIAADboDFLAAAAAAAAAAAAAAAABAAAAAAAAAAAABAA/0HkAAAAY29tL1BLAQIUAwoAAAgAANugMUsAAAAAAAAAAAAAAAAMAAAAAAAAAAAAEAD/QQYBAABjb20vb2N0b3B1cy9QSwECFAMKAAAIAADboDFLAAAAAAAAAAAAAAAAFQAAAAAAAAAAABAA/0EwAQAAY29tL29jdG9wdXMvamF2YXRlc3QvUEsBAhQDCgAACAAA3aAxSwAAAAAAAAAAAAAAAA8AAAAAAAAAAAAQAO1BYwEAAE1FVEEtSU5GL21hdmVuL1BLAQIUAwoAAAgAAN2gMUsAAAAAAAAAAAAAAAAbAAAAAAAAAAAAEADtQZABAABNRVRBLUlORi9tYXZlbi9jb20ub2N0b3B1cy9QSwECFAMKAAAIAADdoDFLAAAAAAAAAAAAAAAAJAAAAAAAAAAAABAA7UHJAQAATUVUQS1JTkYvbWF2ZW4vY29tLm9jdG9wdXMvamF2YXRlc3QvUEsBAhQDFAAICAgA26AxSzAwb2rsBAAA8wgAAB8AAAAAAAAAAAAAAP+BCwIAAGNvbS9vY3RvcHVzL2phdmF0ZXN0L01haW4uY2xhc3NQSwECFAMUAAgICAAHsfFKB4xB/NYBAABIBQAAKwAAAAAAAAAAAAAA/4FEBwAATUVUQS1JTkYvbWF2ZW4vY29tLm9jdG9wdXMvamF2YXRlc3QvcG9tLnhtbFBLAQIUAxQACAgIAN2gMUsf+8JpUQAAAFMAAAAyAAAAAAAAAAAAAAD/gXMJAABNRVRBLUlORi9tYXZlbi9jb20ub2N0b3B1cy9qYXZhdGVzdC9wb20ucHJvcGVydGllc1BLBQYAAAAACwALAAYDAAAkCgAAAAA=";
        
        protected const int MaxUpgradeRetries = 3;

        /// <summary>
        /// Script text run on the target; a failed check sets PreconditionFailed=1 in that script.
        /// </summary>
        public abstract string ScriptFragment { get; }
        public abstract string FailedMessage { get; }
        public abstract Scripting.ScriptResult ResolvePreconditionFailure();
        public string FailedServiceMessage => JavaServiceMessage;
        /// <summary>
        /// Null, so no message is given on success.
        /// </summary>
        public string SucceededMessage => null;
        public string ResolutionFailedMessage => "Java upgrade failed";
        public string ResolutionSuccededMessage => "Java upgrade successful";
    }
}
