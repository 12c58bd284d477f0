using NAudio.Wave;

namespace ZalreDor.Audio.Engine
{
    /// <summary>
    /// テンポ調整可能。Reset で内部状態クリア。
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
