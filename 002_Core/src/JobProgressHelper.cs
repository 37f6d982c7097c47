namespace Core
{
    /// <summary>
    /// Progress of a job made of several equal tasks (e.g. one per datasource).
    /// </summary>
    public static class JobProgressHelper
    {
        /// <summary>
        /// Percent complete once currentTask of totalTasks are done, between 0 and 100.
        /// </summary>
        public static int CalculatePercentCompleteForCurrentTask(int totalTasks, int currentTask)
        {
            if (totalTasks <= 0)
            {
                return 0;
            }

            var percent = currentTask * 100 / totalTasks;
            return percent < 0 ? 0 : (percent > 100 ? 100 : percent);
        }
    }
}
