namespace Alveren.Feanor.Biz
{
    /// <summary>
    /// Specifies the different possible states of a project.
    /// </summary>
    public enum ProjectStatus
    {
        /// <summary>
        /// Specifies that the project is still in progress.
        /// </summary>
        InProgress,

        /// <summary>
        /// Specifies that the project has been finished.
        /// </summary>
        Finished,

        /// <summary>
        /// Specifies that the project was finished within the last month.
        /// </summary>
        FinishedLastMonth,

        /// <summary>
        /// Specifies that the project was finished within the last week.
        /// </summary>
        FinishedLastWeek,

        /// <summary>
        /// Specifies that no project status applies.
        /// </summary>
        None
    }
}
