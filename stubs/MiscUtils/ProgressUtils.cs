// Replacement for the maker's MiscUtils progress display: prints the current progress as one console line.
using System;

namespace MiscUtils.Progress
{
    public class ProgressInfo
    {
        public int TotalTasks { get; set; }
        public int FinishedTasks { get; set; }
        public int ProgressValue { get; set; }
        public string Operation { get; set; }
        public string SecondaryOperation { get; set; }
    }

    public static class ProgressUtils
    {
        public static ProgressInfo ProgressInfo { get; set; }

        public static void DisplayProgress()
        {
            Console.WriteLine("[{0}/{1}] {2}% {3} {4}", ProgressInfo.FinishedTasks, ProgressInfo.TotalTasks,
                ProgressInfo.ProgressValue, ProgressInfo.Operation, ProgressInfo.SecondaryOperation);
        }
    }
}
