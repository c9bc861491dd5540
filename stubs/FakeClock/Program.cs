namespace FakeClock
{
    // Placeholder: the [discovery] work replaces this file.
    class ClockSettings
    {
    }

    partial class Clock
    {
        static void Main(string[] args)
        {
        }
    }
}
