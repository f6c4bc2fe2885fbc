using IBusinessLogic.Entities.Progress;
using IBusinessLogic.Entities.Speed;
using Sentry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExecutionLogic.Process
{
    /// <summary>
    /// Speed related objects, collects the size of the data (in bytes) at a certain date and time, and use this to calculate the mean speed over a rolling five seconds period and the expected time remaining.
    /// </summary>
    public class Speed : ISpeed
    {
        /// <summary>
        /// Length of the rolling window, in seconds, used for Currentspeed.
        /// </summary>
        private const int SPEEDINTERVAL = 5;
        private long _totalBytesToProcess;
        private int _indexOfRollingInterval;

        /// <summary>
        /// Speed in Bytes per second, over the last five seconds.
        /// </summary>
        public long Currentspeed { get; private set; }

        /// <summary>
        /// Average speed in Bytes per second
        /// </summary>
        public long AverageSpeed { get; private set; }

        /// <summary>
        /// Expected time remaining before processing is completed
        /// </summary>
        public TimeSpan ExpectedTimeRemaining { get; private set; }

        /// <summary>
        /// DataPoints collected at a frequency of every 200 milliseconds of the current and total bytes processed
        /// </summary>
        public List<ByteProgress> DataPoints { get; private set; }

        /// <summary>
        /// Initializes Speed class
        /// </summary>
        /// <param name="totalBytesToProcess">total amount of source bytes as a baseline</param>
        public Speed(long totalBytesToProcess)
        {
            _totalBytesToProcess = totalBytesToProcess;
            DataPoints = new List<ByteProgress>();
            _indexOfRollingInterval = 0;
            // -1 second stands for "not yet known" until a positive speed has been measured.
            ExpectedTimeRemaining = new TimeSpan(0, 0, -1);
        }

        /// <summary>
        /// Adds the current information as a new Datapoint of the IProgressTracker and recalculates the speed
        /// </summary>
        /// <param name="byteProgress">current progress of the amount of bytes processed at a certain moment</param>
        public void UpdateSpeed(ByteProgress byteProgress)
        {
            // Errors are reported to Sentry and ignored, so a failed speed update never stops the
            // transfer.
            try
            {
                DataPoints.Add(byteProgress);
                // The window start must be moved before the speed is calculated, because
                // CalculateSpeed reads from that index.
                DetermineRollingIntervalIndex(SPEEDINTERVAL, byteProgress.ElapsedMilliseconds);
                CalculateSpeed();
            }
            catch(Exception exception)
            {
                SentrySdk.CaptureException(exception);
            }
        }

        /// <summary>
        /// Calculates the speed per second, average speed per second and the expected time remaining
        /// </summary>
        private void CalculateSpeed()
        {
            int index = _indexOfRollingInterval;
            // The window runs from the data point at the rolling index to the newest one. With a
            // single data point both ends are the same and the interval is 0.
            long totalMillisecondsInterval = DataPoints.Last().ElapsedMilliseconds - DataPoints[index].ElapsedMilliseconds;
            long bytesProcessedInterval = DataPoints.Last().BytesProcessed - DataPoints[index].BytesProcessed;
            // When the interval is zero, Currentspeed keeps its previous value.
            if (totalMillisecondsInterval > 0)
            {
                // Bytes per millisecond are scaled to bytes per second: 5,000,000 bytes in 2,500
                // ms gives 2,000,000 B/s.
                Currentspeed = bytesProcessedInterval * 1000 / totalMillisecondsInterval;
            }

            // Integer division leaves 0 for anything under one second, so AverageSpeed is only
            // computed after the first full second.
            if (DataPoints.Last().ElapsedMilliseconds / 1000 > 0)
            {
                AverageSpeed = (DataPoints.Last().BytesProcessed / (DataPoints.Last().ElapsedMilliseconds / 1000));
            }

            if (Currentspeed > 0)
            {
                // The remaining seconds are truncated to whole seconds: 9,000,000 bytes left at
                // 2,000,000 B/s gives 4 s.
                ExpectedTimeRemaining = TimeSpan.FromSeconds((_totalBytesToProcess - DataPoints.Last().BytesProcessed) / Currentspeed);
            }

            // When every byte has been processed, the estimate is forced to zero whatever the
            // speed.
            if (DataPoints.Last().BytesProcessed == _totalBytesToProcess)
            { ExpectedTimeRemaining = TimeSpan.FromSeconds(0); }
        }

        /// <summary>
        /// Determines the start of the rolling interval index, so to keep the DataPoints List to a minimum of Datapoints, based on the most recent timestamp from the datapoints
        /// </summary>
        /// <param name="intervalInSeconds">intervals in seconds that the speed is calculated on, preferred value is 5 (seconds)</param>
        /// <param name="totalMilliseconds">Current progress timing from progress timer</param>
        private void DetermineRollingIntervalIndex(int intervalInSeconds, double totalMilliseconds)
        {
            int indexOfRollingInterval = _indexOfRollingInterval;

            if (DataPoints.Count > 0)
            {
                // The scan starts at the current window start, so the index only moves forward.
                // The newest data point is left out of the scan.
                for (int i = _indexOfRollingInterval; i < (DataPoints.Count - 1); i++)
                {
                    if (totalMilliseconds - DataPoints[i].ElapsedMilliseconds > intervalInSeconds * 1000)
                    {
                        // The window start becomes the last data point older than the interval.
                        indexOfRollingInterval = i;
                    }

                    if (totalMilliseconds - DataPoints[i].ElapsedMilliseconds < intervalInSeconds * 1000)
                    {
                        // The scan stops at the first data point inside the interval, since all
                        // later points are newer.
                        i = DataPoints.Count + 1;
                    }
                }

                _indexOfRollingInterval = indexOfRollingInterval;
            }
        }

        /// <summary>
        /// Calculates the expected time remaining based on the total bytes and the average speed and returns the value.
        /// </summary>
        /// <param name="averageSpeed">Average speed in bytes per second</param>
        public TimeSpan ExpectedTimeRemainingBasedOnAverageSpeed(long averageSpeed)
        {
            if (averageSpeed > 0)
            {
                // This estimate is for the whole transfer, not for the remaining bytes. A speed of
                // 0 or less returns zero.
                return TimeSpan.FromSeconds(_totalBytesToProcess / averageSpeed);
            }
            return new TimeSpan(0);
        }
    }
}
