/*
 * Carries two size limits, one per file and one per scan task, stored as given with no validation
 * or ordering check.
 */
namespace SecGateConnector.dratalinApi
{
    public class FileLimitsConfig
    {
        public FileLimitsConfig(long maximumAllowedFileSize, long maximumAllowedScanTaskSize)
        {
            MaximumAllowedFileSize = maximumAllowedFileSize;
            MaximumAllowedScanTaskSize = maximumAllowedScanTaskSize;
        }

        public long MaximumAllowedFileSize { get; set; }

        public long MaximumAllowedScanTaskSize { get; set; }
    }
}
