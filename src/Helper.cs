/*
 * Wraps System.Timers.Timer as one-shot and repeating timers, and wraps Newtonsoft.Json for
 * indented serialization. Each returned timer is already started, so callers stop or dispose it to
 * cancel. With no synchronizing object set, callbacks run on a thread-pool thread rather than the
 * caller's thread.
 */
using System;
using Newtonsoft.Json;

namespace ZALDENEX.Libiray
{
    public static class Helper
    {
        /// <summary>
        /// AutoReset false makes Elapsed fire once. Seconds are scaled to milliseconds, so 1.5
        /// becomes an Interval of 1500.
        /// </summary>
        public static System.Timers.Timer setTimeout(Action CallBack, double seconds)
        {
            var Timer = new System.Timers.Timer
            {
                AutoReset = false,
                Interval = seconds * 1000
            };
            Timer.Elapsed += (sender, args) =>
            {
                CallBack();
            };
            Timer.Start();
            return Timer;
        }

        /// <summary>
        /// AutoReset keeps its default of true, so CallBack repeats every interval until the
        /// returned timer is stopped.
        /// </summary>
        public static System.Timers.Timer setInterval(Action CallBack, double seconds)
        {
            var Timer = new System.Timers.Timer
            {
                Interval = seconds * 1000
            };
            Timer.Elapsed += (sender, args) =>
            {
                CallBack();
            };
            Timer.Start();
            return Timer;
        }

        public class Json
        {
            public static string Encode<T>(T value)
            {
                return JsonConvert.SerializeObject(value, Formatting.Indented);
            }

            public static T Decode<T>(string value)
            {
                return JsonConvert.DeserializeObject<T>(value);
            }
        }
    }
}
