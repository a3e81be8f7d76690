// Stands in for packages the game's scripts import but use nothing from (a tweening package, a road
// builder, an outline effect, a supersampling effect, a platform entity library): each namespace
// only has to exist, so each holds one internal placeholder.
namespace DG.Tweening
{
    internal static class Placeholder { }
}

namespace EasyRoads3D
{
    internal static class Placeholder { }
}

namespace cakeslice
{
    internal static class Placeholder { }
}

namespace SSAA
{
    internal static class Placeholder { }
}

namespace XBase.Entity
{
    internal static class Placeholder { }
}
