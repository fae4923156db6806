namespace Torrelio.Net.Module
{
    /// <summary>
    /// The result of an operation on a module.
    /// </summary>
    public enum ModuleOperationResult
    {
        Success,
        Completed = Success,
        Timeout,
        AuthenticationRequired,
        Rejected,
        OperationError = Rejected,
        AuthenticationRejected,
        AuthenticationError = AuthenticationRejected,
        Failed,
        OtherError = Failed,
        InternalError,
        ChecksumError,
        Unknown,
        UnknownResult,
    }
}
