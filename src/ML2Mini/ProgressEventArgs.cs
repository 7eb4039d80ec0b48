/*
 * Event payload pairing a task kind with a float progress value.
 */
using System;

namespace ML2Mini
{
    public class ProgressEventArgs : EventArgs
    {
        public enum TaskType
        {
            GenerateSequence, // Sequence generation for write operation
        }

        /// <summary>
        /// Both properties are set only by the constructor, so handlers cannot change an instance
        /// once raised.
        /// </summary>
        public ProgressEventArgs.TaskType taskType { get; private set; }
        public float progress { get; private set; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ProgressEventArgs(ProgressEventArgs.TaskType taskType, float progress)
        {
            this.taskType = taskType;
            this.progress = progress;
        }
    }
}
