using System;

namespace Welvavex.Base.Time
{
    /// <summary>
    /// Reads the system time once a frame; SysDeltaTime is the milliseconds between the last two
    /// Update calls.
    /// </summary>
    public class Clock
    {
        private static Clock instance = null;
        private long lastTime = Environment.TickCount64;
        private long sysDeltaTime;

        public static Clock GetInstance()
        {
            if (instance == null)
            {
                instance = new Clock();
            }

            return instance;
        }

        public long SysDeltaTime { get { return sysDeltaTime; } }

        public void Update()
        {
            long now = Environment.TickCount64;
            sysDeltaTime = now - lastTime;
            lastTime = now;
        }
    }
}
