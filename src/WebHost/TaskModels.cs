/*
 * What a bridge job reports while it runs and what it hands back when it ends.
 */
namespace WebHost
{
    public static class TaskModels
    {
        public sealed class ProgressReport
        {
            public int Current { get; set; }
            public int Total { get; set; }
            public string Message { get; set; }
            public string Detail { get; set; }
        }

        public sealed class TaskResult
        {
            public bool IsCancelled { get; set; }
            public bool IsCompleted { get; set; }
            public object Value { get; set; }
            public string ErrorMessage { get; set; }

            // A job that threw is neither completed nor cancelled.
            public bool HasFailed => !IsCompleted && !IsCancelled;
        }
    }
}
