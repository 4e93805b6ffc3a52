/*
 * Pairs a file name with a text payload in an immutable record compared by value.
 */
namespace Ixvotix.Frontend.Shared.Services;

public record CertificateDownload(string FileName, string Pem);
