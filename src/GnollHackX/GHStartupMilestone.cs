namespace GnollHackX
{
    /// <summary>
    /// The startup milestones that GHStartupTimeline marks, in the order a start passes them. Each
    /// value is also its bit in the reached mask; GHExitStateSummary reads bit 10 (MainMenu) as
    /// startup done, and the names are GHStartupTimeline.Name's table.
    /// </summary>
    public enum GHStartupMilestone
    {
        None = 0,
        AppCreate = 1,
        AppInit = 2,
        Credentials = 3,
        CredentialsDone = 4,
        AppReady = 5,
        Activity = 6,
        Focused = 7,
        MainPage = 8,
        StartupTasks = 9,
        MainMenu = 10,
    }
}
