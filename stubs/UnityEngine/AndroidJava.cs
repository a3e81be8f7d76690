// Stands in for the engine's bridge to Android classes: there is no Android here; calls do nothing and return defaults.
namespace UnityEngine
{
    public class AndroidJavaObject : System.IDisposable
    {
        public void Dispose() { }
        public T GetStatic<T>(string fieldName) { return default(T); }
        public T Call<T>(string methodName, params object[] args) { return default(T); }
        public void Call(string methodName, params object[] args) { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) { }
    }
}
