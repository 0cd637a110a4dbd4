// Polyfill for Task.IsCompletedSuccessfully (.NET Core 2.0+), as an extension property.
namespace System.Threading.Tasks;

public static class TaskIsCompletedSuccessfullyPolyfill
{
    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}
