namespace TSentinelVault.Services;

/// <summary>
/// An error the licensing API answered with its own code (for example activation_limit).
/// It is an InvalidOperationException so that callers that do not look at the code, such as
/// PurchaseWindow's poll and MainWindow's background refresh, treat it like any refused request.
/// </summary>
public sealed class LicensingApiException(string errorCode, string message) : InvalidOperationException(message)
{
    public string ErrorCode { get; } = errorCode;
}
