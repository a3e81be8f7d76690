// Stands in for the engine's internal namespace, which two scripts import but do not use; a namespace needs a type.
namespace UnityEngineInternal
{
    public static class Placeholder { }
}
