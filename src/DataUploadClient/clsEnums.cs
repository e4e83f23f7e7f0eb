/*
 * Three enums for a resource's scope, type and display type; members count up from the previous
 * value, except Connected, which starts at 1, and Reserved, which is fixed at 8.
 */
namespace DataUploadClient
{
    public enum ResourceScope
    {
        Connected = 1,
        GlobalNetwork,
        Remembered,
        Recent,
        Context
    }

    public enum ResourceType
    {
        Any,
        Disk,
        Print,
        Reserved = 8
    }

    public enum ResourceDisplaytype
    {
        Generic,
        Domain,
        Server,
        Share,
        File,
        Group,
        Network,
        Root,
        Shareadmin,
        Directory,
        Tree,
        Ndscontainer
    }
}
