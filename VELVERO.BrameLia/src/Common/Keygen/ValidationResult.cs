namespace VELVERO.BrameLia.Common.Keygen
{
    /// <summary>
    /// The validation constant of a license key validation response ("meta.constant", underscores removed).
    /// </summary>
    public enum ValidationResult
    {
        Unknown,
        Valid,
        NotFound,
        Suspended,
        Expired,
        Overdue,
        NoMachine,
        NoMachines,
        TooManyMachines,
        FingerprintScopeMismatch,
        ProductScopeMismatch,
        Banned
    }
}
