/*
 * Carries one firing of FrameTimer: Difference is the overshoot in milliseconds, ErrorRate that
 * overshoot as a percent, and Interval the time actually measured.
 */
namespace RefuelingNozzle
{
    class FrameTimerEventArgs
    {
        public double Difference;
        public double ErrorRate;
        public double Interval = 0;
        public FrameTimerEventArgs(double Difference, double ErrorRate, double Interval)
        {
            this.Difference = Difference;
            this.ErrorRate = ErrorRate;
            this.Interval = Interval;
        }
        public FrameTimerEventArgs()
        {
            Difference = 0;
            ErrorRate = 0;
            Interval = 0;
        }
    }
}
