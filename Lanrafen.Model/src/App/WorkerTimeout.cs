/*
 * Tracks an idle deadline: Handle polls once a second until the deadline passes and then clears
 * IsRunning, while each Run call invokes the action and pushes the deadline delay seconds further.
 */
namespace Lanrafen.Model.App
{
    public class WorkerTimeout<T>
    {
        public bool IsRunning { get; private set; } = true;
        private readonly int _delay;
        private System.DateTime TimeOut = System.DateTime.MinValue;
        private readonly Action<T> _action;
        public WorkerTimeout(int delay, Action<T> action)
        {
            _delay = delay;
            _action = action;

            TimeOut = DateTime.UtcNow.AddSeconds(delay);
        }

        public async Task Handle()
        {
            while (DateTime.UtcNow < TimeOut)
                await Task.Delay(millisecondsDelay: 1000);

            IsRunning = false;
        }

        public void Run(T data)
        {
            _action(data);
            // With a delay of 30, a Run at second 20 moves the deadline to second 50.
            TimeOut = DateTime.UtcNow.AddSeconds(_delay);
        }
    }
}
