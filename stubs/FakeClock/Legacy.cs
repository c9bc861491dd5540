namespace FakeClock
{
    // Placeholder: the [legacy] work replaces this file with the legacy, scrambled, TFTP and loader personas.
    static class LegacyClock
    {
        public static void Start(ClockSettings settings)
        {
        }
    }
}
