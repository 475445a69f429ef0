/*
 * Counts down once per second, raising SecondElapsed with the remaining seconds and TimeoutElapsed
 * when zero is reached. Start reports the first value at once on the calling thread; later ticks
 * come from System.Timers.Timer on thread-pool threads.
 */
using System.Timers;

namespace OpenProcessHandler
{
    internal class TimeoutHandler
    {
        public delegate void SecondElapsedEventHandler(object sender, int remainingSeconds);

        public delegate void TimeoutElapsedEventHandler(object sender);

        private Timer timer;

        private int remainingSeconds;

        public event SecondElapsedEventHandler SecondElapsed;

        public event TimeoutElapsedEventHandler TimeoutElapsed;

        public TimeoutHandler(int timeoutInSeconds)
        {
            // One extra second because Start decrements immediately. Example: 3 gives 4, Start
            // reports 3, ticks report 2, 1, then 0, which stops the timer and raises
            // TimeoutElapsed.
            remainingSeconds = timeoutInSeconds + 1;
            timer = new Timer(1000);
            timer.Elapsed += timer_Elapsed;
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Execute();
        }

        public void Start()
        {
            Execute();
            timer.Start();
        }

        private void Execute()
        {
            remainingSeconds--;
            OnSecondElapsed(remainingSeconds);

            if (remainingSeconds == 0)
            {
                timer.Stop();
                OnTimeoutElapsed();
            }
        }

        protected void OnSecondElapsed(int remainingSeconds)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot cause a null invocation.
            SecondElapsedEventHandler handler = SecondElapsed;
            if (handler != null)
                handler(this, remainingSeconds);
        }

        protected void OnTimeoutElapsed()
        {
            TimeoutElapsedEventHandler handler = TimeoutElapsed;
            if (handler != null)
                handler(this);
        }
    }
}
