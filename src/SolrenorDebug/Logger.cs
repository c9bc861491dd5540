using System;

namespace SolrenorDebug
{
    public class Logger
    {
        public static Logger debug = new Logger();

        public void dprint(string format, params object[] args)
        {
            System.Diagnostics.Debug.WriteLine(String.Format(format, args));
        }
    }
}
