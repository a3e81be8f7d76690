// Stands in for the engine's AsyncOperation: a scene load that is done once the scene has been opened.
namespace UnityEngine
{
    public class AsyncOperation : IYieldDone
    {
        public bool isDone { get; internal set; }
    }
}
