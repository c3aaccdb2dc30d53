/*
 * Wraps another progress sink so a sub-task's reports appear as one slice of a larger run: the
 * step count is shifted by a fixed offset, the total is replaced and the message can be prefixed.
 */
using System;

namespace WebHost
{
    internal sealed class PrefixedProgress : IProgress<TaskModels.ProgressReport>
    {
        private readonly IProgress<TaskModels.ProgressReport> inner;
        private readonly int offset;
        private readonly int total;
        private readonly string prefix;

        public PrefixedProgress(IProgress<TaskModels.ProgressReport> inner, int offset, int total, string prefix = null)
        {
            this.inner = inner;
            this.offset = offset;
            this.total = total;
            this.prefix = prefix;
        }

        /// <summary>
        /// A null sink or report is dropped. With offset 2 and total 4, an inner Current of 1 is
        /// forwarded as 3 of 4; without a prefix, a null message falls back to s().
        /// </summary>
        public void Report(TaskModels.ProgressReport value)
        {
            if (this.inner == null || value == null)
                return;

            var report = new TaskModels.ProgressReport();
            report.Current = offset + value.Current;
            report.Total = this.total;
            report.Message = string.IsNullOrEmpty(prefix) ? (value.Message ?? Resources.Messages.s()) : prefix + Resources.Messages.aZz() + value.Message;
            report.Detail = value.Detail;
            this.inner.Report(report);
        }
    }
}
