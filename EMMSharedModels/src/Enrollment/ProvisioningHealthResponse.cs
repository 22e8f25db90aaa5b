/*
 * Carries the result of a provisioning health check for enrollment. It includes the package and
 * admin receiver identifiers, the configured API and APK URLs, and whether the APK file exists
 * with its size and checksum. It also holds the configured and resolved signature checksums, an
 * EndpointHealth probe result for each of the API and APK endpoints, and any warnings collected.
 */
namespace EMM.Shared.Models.Enrollment;

public class ProvisioningHealthResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public DateTime CheckedAtUtc { get; set; }
    public string PackageName { get; set; } = "";
    public string AdminReceiverClassName { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "";
    public string ApkDownloadUrl { get; set; } = "";
    public string ApkPhysicalPath { get; set; } = "";
    public bool ApkExists { get; set; }
    public long? ApkSizeBytes { get; set; }
    public string ApkChecksum { get; set; } = "";
    public string ConfiguredSignatureChecksum { get; set; } = "";
    public string ResolvedSignatureChecksum { get; set; } = "";
    public bool HasSignatureChecksum { get; set; }
    public EndpointHealth ApiEndpoint { get; set; } = new();
    public EndpointHealth ApkEndpoint { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

public class EndpointHealth
{
    public string Url { get; set; } = "";
    public bool IsConfigured { get; set; }
    public bool IsReachable { get; set; }
    /// <summary>
    /// StatusCode and ContentLength are nullable so that a missing response or header stays
    /// distinct from a zero value.
    /// </summary>
    public int? StatusCode { get; set; }
    public long? ContentLength { get; set; }
    public string ContentType { get; set; } = "";
    public TimeSpan Elapsed { get; set; }
    public string Message { get; set; } = "";
}
