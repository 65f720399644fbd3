/*
 * Records for the outcome of a vault relocation and for progress snapshots during it.
 */
namespace TSentinelVault.Services;

public sealed record VaultRelocationResult(
	string SourcePath,
	string DestinationPath,
	int FileCount,
	long TotalBytes);

public sealed record VaultRelocationProgress(
	string Stage,
	int CompletedFiles,
	int TotalFiles,
	long ProcessedBytes,
	long TotalBytes,
	double Percentage);
