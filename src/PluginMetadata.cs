/*
 * Constant plugin identity; the tests name the config file after GUID.
 */
namespace VideoReloader;

public static class PluginMetadata
{
    public const string GUID = "quanerex.VideoReloader";
    public const string NAME = "VideoReloader";
    public const string VERSION = "1.0.0";
}
