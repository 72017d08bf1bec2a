namespace Shared.Base.Types
{
    /// <summary>
    /// A span of seconds on the program's clock.
    /// </summary>
    public readonly struct TimePassed
    {
        public TimePassed(double seconds)
        {
            Seconds = seconds;
        }

        public double Seconds { get; }

        public static implicit operator TimePassed(double seconds) => new(seconds);

        public override string ToString() => $"{Seconds:0.###}s";
    }
}
