using System;

namespace PatchManager.Core
{
    /// <summary>
    /// Аргументы события применения патча
    /// </summary>
    public class UpdateAppliedEventArgs : EventArgs
    {
        /// <param name="totalUpdatesCount">Общее количество патчей для применения</param>
        /// <param name="appliedUpdatesCount">Количество уже применённых патчей</param>
        /// <param name="updateName">Имя текущего патча</param>
        public UpdateAppliedEventArgs(int totalUpdatesCount, int appliedUpdatesCount, string updateName)
        {
            // Values are stored as given; no check ties the applied count to the total, so
            // consumers should not assume it never exceeds the total.
            TotalUpdatesCount = totalUpdatesCount;
            AppliedUpdatesCount = appliedUpdatesCount;
            // The name identifies the patch being reported, such as a template file name, so a UI
            // can show it next to the counts.
            UpdateName = updateName;
        }

        /// <summary>
        /// Общее количество патчей для применения
        /// </summary>
        public int TotalUpdatesCount { get; private set; }

        /// <summary>
        /// Количество уже применённых патчей
        /// </summary>
        public int AppliedUpdatesCount { get; private set; }

        /// <summary>
        /// Имя текущего патча
        /// </summary>
        public string UpdateName { get; private set; }
    }
}
