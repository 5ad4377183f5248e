/*
 * Session kinds for virtual file system calls, with explicit numeric values.
 */
namespace SecGateConnector.dratalinApi
{
    public enum VfsSessionTypes
    {
        PrivateFiles = 10,
        UserFiles = 11,
        GroupShareFiles = 12
    }
}
