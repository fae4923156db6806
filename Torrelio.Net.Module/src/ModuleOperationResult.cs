namespace Torrelio.Net.Module
{
    /// <summary>
    /// The result of an operation on a module.
    /// </summary>
    public enum ModuleOperationResult
    {
        Success,
        Timeout,
        AuthenticationRequired,
        Rejected,
        AuthenticationRejected,
        Failed,
        InternalError,
        ChecksumError,
        Unknown,
        UnknownResult,
    }
}
