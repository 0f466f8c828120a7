/*
 * States of a countdown's lifecycle, and whether it runs for a fixed duration or to a deadline.
 */
namespace MelraNo.Services
{
    /// <summary>计时状态</summary>
    public enum CountdownState
    {
        Idle,
        Running,
        Paused,
        Finished
    }

    /// <summary>计时模式</summary>
    public enum CountdownMode
    {
        Duration,
        Deadline
    }
}
