/*
 * Declares a speed tracker that is fed ByteProgress data points and exposes current and average
 * speed and an expected remaining time.
 */
using System;
using System.Collections.Generic;
using IBusinessLogic.Entities.Progress;

namespace IBusinessLogic.Entities.Speed
{
    public interface ISpeed
    {
        long Currentspeed { get; }
        long AverageSpeed { get; }
        TimeSpan ExpectedTimeRemaining { get; }
        List<ByteProgress> DataPoints { get; }

        void UpdateSpeed(ByteProgress byteProgress);

        /// <summary>
        /// Takes an average speed as input, so a caller can estimate the remaining time from a
        /// speed other than the tracked one.
        /// </summary>
        TimeSpan ExpectedTimeRemainingBasedOnAverageSpeed(long averageSpeed);
    }
}
