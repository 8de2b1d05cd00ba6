// Stand-in for the Windows Runtime Bluetooth API with a simulated radio: Windows.Foundation's
// event delegate; asynchronous members are plain Tasks, so AsTask hands the task on.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this Task<TResult> source) => source;
    }
}
