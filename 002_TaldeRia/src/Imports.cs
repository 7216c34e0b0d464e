// Namespaces and a type that the code imports but uses nothing from.
namespace TaldeRia.Tools { }
namespace TaldeRia.Core.Extensions { }

namespace TaldeRia.Models
{
    internal static class StaticStates { }
}
