// Part of the engine stand-in: what a coroutine may yield and wait on until it reports done (WWW, AsyncOperation).
namespace UnityEngine
{
    internal interface IYieldDone
    {
        bool isDone { get; }
    }
}
