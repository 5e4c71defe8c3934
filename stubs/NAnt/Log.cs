// Stand-in for NAnt's NAnt.Core.Logging, written for this project (the real NAnt host is not available).
using System;

namespace NAnt.Core.Logging
{
    public static class Log
    {
        /// <summary>Writes a line to the console; the format is used as is when there are no args.</summary>
        public static void WriteLine(string format, params object[] args)
        {
            if (args == null || args.Length == 0)
                Console.WriteLine(format);
            else
                Console.WriteLine(format, args);
        }
    }
}
