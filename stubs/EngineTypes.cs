// Stand-in for two engine library types that the plugin names.
namespace Elements.Core
{
    public struct dummy { }
}

namespace NYoutubeDL.Options
{
    public enum CookiesBrowser { None, Chrome, Edge, Firefox }
}
