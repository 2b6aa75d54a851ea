using System;

namespace CloudMounter.Utils
{
    public class Tracer
    {
        public static void trace(string log)
        {
#if DEBUG
            Console.WriteLine("  " + log);
#endif
        }
    }
}
