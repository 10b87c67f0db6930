/*
 * Holds process-wide flags that coordinate the update prompt across app launches. NotifyNewLaunch
 * increases LaunchId, clears the dismissal and startup-check flags and raises NewLaunch.
 * TryClaimPrompt and ReleasePrompt let one caller hold the prompt at a time.
 */
namespace IxveRo.Services.Updates
{
    public static class AppUpdateSession
    {
        public static event Action? NewLaunch;

        public static bool DismissedThisForeground { get; private set; }

        public static bool StartupCheckFinished { get; private set; }

        public static bool PromptVisible { get; private set; }

        public static int LaunchId { get; private set; }

        public static void NotifyNewLaunch()
        {
            LaunchId++;
            DismissedThisForeground = false;
            StartupCheckFinished = false;
            // PromptVisible is not reset here, so a prompt claimed before the new launch stays
            // claimed until ReleasePrompt is called.
            NewLaunch?.Invoke();
        }

        public static void MarkStartupCheckFinished()
        {
            StartupCheckFinished = true;
        }

        public static void DismissForThisForeground()
        {
            DismissedThisForeground = true;
        }

        public static bool TryClaimPrompt()
        {
            // After one caller gets true, every later call returns false until ReleasePrompt is
            // called.
            if (PromptVisible)
            {
                return false;
            }

            PromptVisible = true;
            return true;
        }

        public static void ReleasePrompt()
        {
            PromptVisible = false;
        }
    }
}
