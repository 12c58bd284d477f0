using NAudio.Wave;

namespace ZalreDor.Audio.Engine
{
    /// <summary>
    /// A sample provider whose tempo can be changed; Reset clears its internal state.
    /// </summary>
    internal interface ITempoSampleProvider : ISampleProvider
    {
        /// <summary>
        /// Playback speed as a ratio to normal speed.
        /// </summary>
        double SpeedRatio { get; set; }
        /// <summary>
        /// Clears internal state held by the tempo processing.
        /// </summary>
        void Reset();
    }
}
