namespace CalvaDor.Extensibility.Sashimi.Server.Contracts;

/// <summary>
/// The kind of document that a target, an account detail or a variable type refers to.
/// </summary>
public enum DocumentType
{
    Account,
    Certificate,
    Certificates,
    Proxy,
    WorkerPool,
    Worker,
    ServerCertificate,
    Projects
}
