/*
 * Polls the game clock to run a repeating interval timer. The caller invokes Update once per
 * frame. When at least Interval milliseconds have passed since the reset point, Elapsed fires with
 * the overshoot and the reset point moves to the current time. Start and Renew set the reset point
 * and switch the timer on, while Stop only switches it off. The time queries also call Update, so
 * reading them can raise Elapsed.
 */
using System;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using static CitizenFX.Core.Native.API;

namespace RefuelingNozzle
{
    class FrameTimer : IDisposable
    {
        public int CurrentTime = GetGameTimer();
        public int TimeElapsed
        {
            get
            {
                return GetTimeElapsed();
            }
        }
        public double TimeLeft
        {
            get
            {
                return GetTimeLeft();
            }
        }
        public event EventHandler<FrameTimerEventArgs> Elapsed;
        /// <summary>
        /// Reset point in game-timer milliseconds; it is set at construction, so a timer created
        /// with start true counts from its creation.
        /// </summary>
        private int OldTime = GetGameTimer(); 

        public int Interval = 0;
        public bool IsRunning = false;

        public FrameTimer(int Interval, bool start = false)
        {
            this.Interval = Interval;
            IsRunning = start;
        }
        public void Start()
        {
            OldTime = GetGameTimer();
            CurrentTime = GetGameTimer();
            IsRunning = true;
        }
        public void Update()
        {
            if (IsRunning)
            {
                CurrentTime = GetGameTimer();
                int diff = CurrentTime - OldTime;
                if (diff > Interval)
                {
                    double overshoot = diff - Interval;
                    // Overshoot as a percent of Interval: with Interval 1000 and diff 1050,
                    // overshoot is 50 and percent is 5. An Interval of 0 gives infinity through
                    // double division rather than an exception.
                    double percent = (overshoot * 100) / Interval;
                    Elapsed?.Invoke(this, new FrameTimerEventArgs(overshoot,
                        percent, diff));
                    OldTime = CurrentTime;
                }
                else if(diff == Interval)
                {

                    Elapsed?.Invoke(this, new FrameTimerEventArgs(0,0,Interval));
                    OldTime = CurrentTime;
                }
            }
        }
        public int GetTimeElapsed()
        {
            Update();
            if (IsRunning)
            {
                CurrentTime = GetGameTimer();
                return CurrentTime - OldTime;
            }
            return -1;
        }
        public double GetTimeLeft()
        {
            Update();
            if (IsRunning)
            {
                
                // Converts milliseconds to seconds, and reading TimeElapsed runs Update again;
                // with Interval 3000 and 1200 ms elapsed this returns 1.8.
                return (double)(Interval - TimeElapsed) / 1000f;
            }
            return -1;
        }
        public void Stop()
        {
            IsRunning = false;
        }
        public void Renew()
        {
            IsRunning = false;
            OldTime = GetGameTimer();
            CurrentTime = GetGameTimer();
            IsRunning = true;
        }
        public bool disposed = false;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
            }

            disposed = true;
        }
    }
}
